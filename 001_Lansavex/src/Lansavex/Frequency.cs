using System;
using System.Collections.Generic;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Frequency counter instrument
    /// </summary>
    public class Frequency : LansavexInstrument
    {
        /// <summary>
        /// Native frequency calls go through this provider. The public constructor uses
        /// FrequencyProvider, and the internal constructors accept any IFrequencyProvider.
        /// </summary>
        private readonly IFrequencyProvider _provider;
        #region Public and internal API

        /// <summary>Frequency instrument constructor</summary>
        /// <param name="testbus">Initilaized testbus object</param>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\DevelopersGuide_FirstSteps.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Configuring and initializing dedicated instruments">
        /// // This sample configures Lansavex instruments with an IP library
        /// // using an already initialized TestBus object
        /// Frequency frq = new Frequency(testBus);
        /// PowerSupply psu = new PowerSupply(testBus);
        /// Spmu spmu = new Spmu(testBus);
        /// psu.Use("PSU1");
        /// spmu.Use("SPMU1");
        /// frq.Use("SITE1.DUT1.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\NetA.ipl";
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        public Frequency(Testbus testbus) : this(new FrequencyProvider(), testbus)
        {
        }

        /// <summary>
        /// Lets a caller supply the provider. The base Testbus constructor builds the instrument
        /// provider from testbus.lc and reports to testbus.Reporter.
        /// </summary>
        internal Frequency(IFrequencyProvider provider, Testbus testbus) : base(testbus)
        {
            _provider = provider;
        }

        /// <summary>
        /// Same as above, but with an injected instrument provider. Reports still go to
        /// testbus.Reporter.
        /// </summary>
        internal Frequency(IFrequencyProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider) : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;
        }

        /// <summary>
        /// Also takes a reporter provider, which is handed to the ReportHandler together with
        /// testbus.Reporter.
        /// </summary>
        internal Frequency(IFrequencyProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
        }

        /// <summary>Measures the frequency value at a specified location</summary>
        /// <param name="location">Dot-formatted location of the measure</param>
        /// <param name="measuredValue">The measured frequency value at the location</param>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\Frequency.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Measure Frequency">
        /// // This sample sets the IP library of a Frequency
        /// // and measures the frequency on a pad
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT1.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// long measuredFreq = -1;
        /// frq.Measure("SITE1.DUT1.CLOCK", out measuredFreq);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyDoc.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Measure Frequency at different locations">
        /// // This sample sets the IP library of a Frequency
        /// // and measures the frequency on a pad, a port and a pin
        /// // !!! locations are purely examples, each device has its own
        /// // different amount of pins/ports, and therefore possible locations
        /// // !!!
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT1.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// long measuredFreq = -1;
        /// 
        /// frq.Measure("SITE1.DUT1.CLOCK", out measuredFreq);
        /// frq.Measure("SITE1.DUT1.#D12", out measuredFreq);
        /// frq.Measure("SITE1.DUT1.P34", out measuredFreq);
        /// frq.Measure("SITE3.DUT4.#A1", out measuredFreq);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyExamplesEPS.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Measure Frequency">
        /// // This sample sets the IP library of a Frequency
        /// // and measures the frequency on a pad
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.EPS");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// long measuredFreq = -1;
        /// frq.Measure("SITE1.EPS.A1", out measuredFreq);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        /// <remarks>A measured ping needs to be set up in the attached IP library (IPL) file</remarks>
        public void Measure(string location, out long measuredValue) => MeasureFrequency(location, out measuredValue);

        /// <summary>Measures the frequency values at multiple specified locations</summary>
        /// <param name="locations">Array of dot-formatted locations where to measure the frequency</param>
        /// <param name="measuredValues">An array of measured frequency values at the locations</param>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\Frequency.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Measure multiple sites">
        /// // This sample sets the IP library of a Frequency
        /// // and measures the frequency on modules at different locations
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("LANSAVEX1.SITE1.DUT1.CLOCK");
        /// frq.Use("LANSAVEX1.SITE1.DUT2.CLOCK");
        /// frq.Use("LANSAVEX1.SITE1.DUT3.CLOCK");
        /// frq.Use("LANSAVEX1.SITE2.DUT4.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// string[] locations = new string[] {
        ///         "LANSAVEX1.SITE1.DUT1.CLOCK",
        ///         "LANSAVEX1.SITE1.DUT2.CLOCK",
        ///         "LANSAVEX1.SITE1.DUT3.CLOCK",
        ///         "LANSAVEX1.SITE2.DUT4.CLOCK"
        /// };
        /// long[] frqValue;
        /// frq.MeasureMultiple(locations, out frqValue);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyExamplesEPS.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Measure Frequency at different locations with EPS">
        /// // This sample sets the IP library of a Frequency
        /// // and measures the frequency on a EPS pin at different locations
        /// // In this sample, LANSAVEX is used on LANSAVEX1 and another instrument on LANSAVEX0
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("LANSAVEX1.SITE1.DUT1.EPS");
        /// frq.Use("LANSAVEX1.SITE1.DUT2.EPS");
        /// frq.Use("LANSAVEX1.SITE1.DUT3.EPS");
        /// frq.Use("LANSAVEX1.SITE2.DUT4.EPS");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// string[] locations = new string[] {
        ///         "LANSAVEX1.SITE1.DUT1.EPS",
        ///         "LANSAVEX1.SITE1.DUT2.EPS",
        ///         "LANSAVEX1.SITE1.DUT3.EPS",
        ///         "LANSAVEX1.SITE2.DUT4.EPS"
        /// };
        /// long[] frqValue = new long[locations.Length];
        /// frq.MeasureMultiple(locations, out frqValue);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        /// <remarks>A measured ping needs to be set up in the attached IP library (IPL) file</remarks>
        public void MeasureMultiple(string[] locations, out long[] measuredValues)
        {
            // A null array throws here. An empty array gives an empty result and measures nothing.
            var locationCount = locations.Length;
            measuredValues = new long[locationCount];

            // Each entry keeps the caller's index (Item1), the location, its device (Item3) and
            // the value slot (Item4). Measuring can then follow device order while results come
            // back in caller order.
            var tempFreqs = new List<Tuple4<int, string, Testbus.DeviceLocation, long>>();

            for (var i = 0; i < locationCount; i++)
            {
                var location = locations[i];
                // Item4 starts as 0, the default of the new array, and is replaced once the
                // location is measured.
                tempFreqs.Add(new Tuple4<int, string, Testbus.DeviceLocation, long>
                {
                    Item1 = i,
                    Item2 = location,
                    Item3 = Testbus.GetDeviceLocationByFullLocation(location),
                    Item4 = measuredValues[i]
                });
            }

            // Measurements run grouped by device. OrderBy needs the default comparer to order
            // DeviceLocation, and it is stable, so locations on the same device keep the caller's
            // order.
            var tempFreqsSorted = tempFreqs.OrderBy(l => l.Item3).ToList();

            foreach (var freqItem in tempFreqsSorted)
            {
                long currentValue;
                // A failing location throws, which stops the remaining measurements.
                MeasureFrequency(freqItem.Item2, out currentValue);

                //put the frequency value at the location (index)
                freqItem.Item4 = currentValue;
            }

            // Restores caller order, so measuredValues[i] is the frequency at locations[i]. For
            // example, locations on devices B then A are measured A then B, and the array is put
            // back to B, A.
            measuredValues = tempFreqsSorted.OrderBy(f => f.Item1).Select(f => f.Item4).ToArray();
        }

        /// <summary>Compares measured frequency at specified location and an expected frequency value with specified tolerance</summary>
        /// <param name="location">Dot-formatted location of the measure</param>
        /// <param name="expectedFrequency">The expected frequency value</param>
        /// <param name="tolerancePpm">Tolerance valua in PPM (part-per-million) unit</param>
        /// <returns>True if expected and measured values are in defined tolerance, false otherwise</returns>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\Frequency.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Expect Frequency">
        /// // This sample sets the IP library of a FrequencyCounter
        /// // and compares frequency on a pad with a defined tolerance
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT2.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// var success = frq.Expect("SITE1.DUT2.CLOCK", 100000000, 5);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyDoc.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Expecting Frequency at different locations">
        /// // This sample sets the IP library of a FrequencyCounter
        /// // and compares frequency on a pad, a port and a pin with a defined tolerance
        /// // !!! locations are purely examples, each device has its own
        /// // different amount of pins/ports, and therefore possible locations
        /// // !!!
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT2.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// var success = frq.Expect("SITE1.DUT2.CLOCK", 100000000, 5);
        /// success &= frq.Expect("SITE1.DUT2.#D12", 123456, 5);
        /// success &= frq.Expect("SITE1.DUT2.P1", 10000000, 5);
        /// success &= frq.Expect("SITE1.DUT3.#D2", 654321, 5);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyExamplesEPS.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Expecting Frequency at a EPS pin">
        /// // This sample sets the IP library of a FrequencyCounter
        /// // and compares frequency on a EPS pad with a defined tolerance
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.EPS");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// var success = frq.Expect("SITE1.EPS.A1", 100000000, 5);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        /// <remarks>A measured ping needs to be set up in the attached IP library (IPL) file</remarks>
        public bool Expect(string location, long expectedFrequency, int tolerancePpm)
        {
            // Measurement errors throw, so a false return always means a value was read but fell
            // outside the tolerance.
            MeasureFrequency(location, out var measuredFrequency);

            // Absolute difference in Hz between the expected and measured values.
            var difference = expectedFrequency > measuredFrequency ? expectedFrequency - measuredFrequency : measuredFrequency - expectedFrequency;
            // To pass, the difference must be strictly below the limit expectedFrequency *
            // tolerancePpm * Constants.Ppm, rounded up. A difference equal to the limit fails, and
            // a limit of 0 or below fails every time.
            var success = (long)Math.Ceiling(expectedFrequency * tolerancePpm * Constants.Ppm) > difference;
            var deviation = string.Empty;

            // Guards the division below. For an expected value of 0 or below, no ppm deviation is
            // printed and the report shows only Hz values.
            if (expectedFrequency > 0)
            {
                // The deviation uses the same Constants.Ppm factor as the limit and is rounded up
                // to a whole ppm.
                var deviationPpm = (long)Math.Ceiling(difference / (expectedFrequency * Constants.Ppm));
                deviation = $"({deviationPpm} ppm)";
            }

            var resultMessage = success ? "PASS" : "FAIL";

            // Every comparison is reported, pass or fail. The caller decides what a false result
            // means.
            ReportInfo($"Expecting frequency: {expectedFrequency}Hz ({tolerancePpm} ppm), measured: {measuredFrequency} {deviation} --> {resultMessage}");
            return success;
        }

        /// <summary>Compares multiple locations for expected frequency values with specified tolerance</summary>
        /// <param name="locations">An array of dot-formatted locations where to measure frequency</param>
        /// <param name="expectedFrequencies">An array of expected frequency values. Must correspond in size with the array of dot-formatted locations</param>
        /// <param name="tolerancePpm">Tolerance value in PPM (part-per-million) unit</param>
        /// <returns>True if all of the measured frequencies are within the tolerance, false otherwise</returns>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\Frequency.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Expect at multiple locations">
        /// // This sample sets the IP library of a Frequency
        /// // and compares measured frequency with expected values of modules at different locations
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("LANSAVEX1.SITE1.DUT1.CLOCK");
        /// frq.Use("LANSAVEX1.SITE1.DUT2.CLOCK");
        /// frq.Use("LANSAVEX1.SITE1.DUT3.CLOCK");
        /// frq.Use("LANSAVEX1.SITE2.DUT4.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// string[] locations = new string[] {
        ///         "LANSAVEX1.SITE1.DUT1.CLOCK",
        ///         "LANSAVEX1.SITE1.DUT2.CLOCK",
        ///         "LANSAVEX1.SITE1.DUT3.CLOCK",
        ///         "LANSAVEX1.SITE2.DUT4.CLOCK"
        /// };
        /// long[] expFrq = new long[] {10000000, 32000, 44100000, 200000};
        /// var success = frq.ExpectMultiple(locations, expFrq, 5);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyExamplesEPS.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Expect at EPS pins measured at different locations">
        /// // This sample sets the IP library of a Frequency
        /// // and compares measured frequency with expected values of a EPS pin at different locations
        /// // In this sample, LANSAVEX is used on LANSAVEX1 and another instrument on LANSAVEX0
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("LANSAVEX1.SITE1.DUT1.EPS");
        /// frq.Use("LANSAVEX1.SITE1.DUT2.EPS");
        /// frq.Use("LANSAVEX1.SITE1.DUT3.EPS");
        /// frq.Use("LANSAVEX1.SITE2.DUT4.EPS");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// string[] locations = new string[] {
        ///         "LANSAVEX1.SITE1.DUT1.EPS",
        ///         "LANSAVEX1.SITE1.DUT2.EPS",
        ///         "LANSAVEX1.SITE1.DUT3.EPS",
        ///         "LANSAVEX1.SITE2.DUT4.EPS"
        /// };
        /// long[] expFrq = new long[] {10000000, 32000, 44100000, 200000};
        /// var success = frq.ExpectMultiple(locations, expFrq, 5);
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        /// <remarks>A measured ping needs to be set up in the attached IP library (IPL) file</remarks>
        public bool ExpectMultiple(string[] locations, long[] expectedFrequencies, int tolerancePpm)
        {
            // Lengths are checked before anything is measured, so a mismatch throws and no
            // location is touched.
            if (locations.Length != expectedFrequencies.Length) throw new LansavexException("size mismatch");

            // Empty arrays return true, since no comparison fails.
            var result = true;
            var locationCount = locations.Length;

            var tempFreqs = new List<Tuple4<int, string, Testbus.DeviceLocation, long>>();

            for (var i = 0; i < locationCount; i++)
            {
                var location = locations[i];
                tempFreqs.Add(new Tuple4<int, string, Testbus.DeviceLocation, long>
                {
                    Item1 = i,
                    Item2 = location,
                    Item3 = Testbus.GetDeviceLocationByFullLocation(location),
                    Item4 = expectedFrequencies[i]
                });
            }

            // Comparisons run in device order, as in MeasureMultiple. Reports therefore follow
            // device order, not the order of the arrays.
            var tempFreqsSorted = tempFreqs.OrderBy(l => l.Item3).ToList();

            foreach (var freqItem in tempFreqsSorted)
            {
                // Expect comes before the non-short-circuit &, so every location is measured and
                // reported even after a failure. With && and result first, the remaining locations
                // would be skipped.
                result = Expect(freqItem.Item2, freqItem.Item4, tolerancePpm) & result;
            }

            return result;
        }

        /// <summary>Scans the IO pad for clocks inside the FPGA</summary>
        /// <param name="location">Dot-formatted location of the measure</param>
        /// <example>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\Frequency.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Scan for clocks">
        /// // This sample sets the IP library of a Frequency
        /// // and scans the pad for clocks inside the FPGA
        /// // and emits log messages (not failing the test)
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT2.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// frq.Scan("SITE1.DUT2.CLOCK");
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// <code language="cs" title="Folder C:\Users\Public\Documents\Quadra\Projects\Lansavex\FrequencyDoc.cs">
        /// <c><![CDATA[/// <example>
        /// <para>
        /// <code language="cs" title="Scan for clocks">
        /// // This sample sets the IP library of a Frequency
        /// // and scans the pad at different locations for clocks inside the FPGA
        /// // and emits log messages (not failing the test)
        /// // !!! locations are purely examples, each device has its own
        /// // different amount of pins/ports, and therefore possible locations
        /// // !!!
        /// Frequency frq = new Frequency(testBus);
        /// frq.Use("SITE1.DUT2.CLOCK");
        /// frq.IpLibrary = @"c:\testcase_data\FreqMeasurements.ipl";
        /// frq.Scan("SITE1.DUT2.CLOCK");
        /// frq.Scan("SITE1.D1");
        /// frq.Scan("SITE1.P2");
        /// frq.Scan("SITE7.DUT10.C3");
        /// </code>
        /// </para>
        /// </example>]]></c>
        /// </code>
        /// </example>
        /// <remarks>Scan has to be enabled in the attached IP library (IPL) file</remarks>
        public void Scan(string location)
        {
            // Checked before the host lookup, so a missing library throws before any host is
            // created.
            EnsureIpLibraryDefined();
            // Scan resolves a device location through GetDeviceLocation, while the measure methods
            // resolve a full location.
            var pHost = GetLansavexHost(location);

            // The same count sizes both buffers and is passed as their length, so the native scan
            // fills at most 50 entries.
            var framesToScan = 50;
            var cellCandidates = new int[framesToScan];
            var result = new double[framesToScan];

            _provider.InvokeFrequencyScan(pHost, cellCandidates, result, framesToScan);

            // Becomes true when any clock is found. It is checked after the loop to report that
            // none was.
            var noClockDetected = false;
            for (var i = 0; i < framesToScan; i++)
            {
                // A zero frequency marks a frame without a clock. Other entries name a cell in
                // cellCandidates at the same index.
                if (!result[i].Equals(0))
                {
                    noClockDetected = true;
                    // The provider returns null when the native lookup fails, and the cell is then
                    // mapped to a port through Testbus.
                    _provider.InvokeFrequencyGetVirtualCellPortNameByIndex(pHost, cellCandidates[i], out var portName);
                    if (portName == null)
                    {
                        portName = Testbus.GetPortNameByCell(location, cellCandidates[i]);
                    }
                    // result holds Hz, which is divided by 1000000 and rounded to 3 decimals. For
                    // example, 33333333 becomes 33.333 MHz.
                    ReportAlways($"Clock detected at Pin: #{Testbus.GetPinNameByPort(location, portName)} / Port: {portName}  - Detected frequency approx. : {Math.Round(result[i] / 1000000, 3)} MHz");
                }

            }
            // Scan never fails the test; finding no clock is only reported.
            if (!noClockDetected)
            {
                ReportAlways($"No clocks were detected!");
            }
        }

        #endregion

        #region Private implementation

        /// <summary>
        /// Resolves the location to one cell index and reads its frequency through the provider.
        /// Throws LansavexException when no cell is found or the measurement reports an error.
        /// </summary>
        private void MeasureFrequency(string location, out long measuredValue)
        {
            // Checked first, so no host is created without an IP library.
            EnsureIpLibraryDefined();
            var pHost = GetLansavexHostByFullLocation(location);

            var locationCells = Testbus.GetCellLocation(location);
            var inputCellIndex = locationCells.InputCellIndex;
            var outputCellIndex = locationCells.OutputCellIndex;
            var controlCellIndex = locationCells.ControlCellIndex;
            var customCellIndex = locationCells.CustomCellIndex;
            // -1 marks a missing cell. A custom cell wins, then input, then output, then control.
            var measureCellIndex = -1;

            //measured port must be input
            if (customCellIndex > -1) measureCellIndex = customCellIndex;
            else if (inputCellIndex > -1) measureCellIndex = inputCellIndex;
            else if (outputCellIndex > -1) measureCellIndex = outputCellIndex;
            else if (controlCellIndex > -1) measureCellIndex = controlCellIndex;

            // Some of them are invalid - means the location was probably defined by a port/pin, and cells
            // are not retrievable from testbus. Convert them from port then, where virtual port indexes
            // are the same as virtual cell indexes
            if ((inputCellIndex & outputCellIndex & customCellIndex) == -1)
            {
                // Reached only when the input, output and custom cells are all -1, since ANDing
                // them gives -1 only then. The control cell is not part of that test, so a
                // location with only a control cell gets its index replaced by the lookup below.
                // Index 1 is the text after the first splitter character, and a location without
                // one throws IndexOutOfRangeException.
                var lastSplit = location.Split(Splitters.CellLocation.ToCharArray())[1];
                string port;
                // Text containing the pin-number prefix is looked up as a pin name; anything else
                // is looked up as a port name.
                if (lastSplit.Contains(Prefixes.PinNumber))
                {
                    // TrimStart removes any leading run of the prefix's characters, not the prefix
                    // exactly once.
                    port = lastSplit.TrimStart(Prefixes.PinNumber.ToCharArray());
                    // Names are passed upper-case, whatever their case in the location.
                    _provider.InvokeFrequencyGetVirtualCellIndexByPinName(pHost,
                        port.ToUpper(), out measureCellIndex);
                }
                else
                {
                    port = lastSplit;
                    _provider.InvokeFrequencyGetVirtualCellIndexByPortName(pHost,
                        port.ToUpper(), out measureCellIndex);
                }
            }

            // A -1 left by the cell table or by the name lookup ends here.
            if (measureCellIndex == -1) throw new LansavexException($"Cannot measure at this location: [{location}]");
            // Status 0 means success, and measuredValue then holds the native result.
            // FrequencyProvider already throws on any other status.
            if (_provider.InvokeFrequencyMeasure(pHost, measureCellIndex, out measuredValue) == 0) return;

            //error occurred
            measuredValue = 0;
            throw new LansavexException("Cannot measure frequency");
        }
        #endregion
    }
}
