/*
 * Drives a DDR memory-test instrument through an injected provider. It runs an interconnect test,
 * optionally after fetching and interpreting the board's calibration results. It also runs a
 * margin test whose per-bit pass/fail samples are recentred per byte group and can be rendered as
 * a PNG eye diagram. Each test entry point first turns the location string into a host and an
 * instrument index using base-class helpers, then calls provider methods in a fixed order.
 * Calibration results are kept in LastCalibrationInfo between calls. The margin test reads its
 * drawing and iteration settings from properties, so these must be set before MarginTest is
 * called.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace Lansavex
{
    /// <summary>
    /// An instance holds its settings and the last calibration result across calls, so the same
    /// object can run several tests in sequence against different locations.
    /// </summary>
    public class MemTester : LansavexSiInstrument
    {
        /// <summary>
        /// Calibration information. Instance of this class is available
        /// after InterconnectTest() call is performed.
        /// </summary>
        public class CalibrationInfo
        {
            /// <summary>
            /// FetchCalibrationInfo fills this from the single stage letter returned by the native
            /// result call: 'D', 'W', 'R', 'S' and 'U' map to named stages, and any other letter
            /// becomes OTHER.
            /// </summary>
            public enum CalibStage
            {
                UNKNOWN,
                SUCCESS,
                OTHER,
                DQS_GATE,
                WRITE_LEVELING,
                READ_LEVELING
            };

            /// <summary>
            /// DDR memory initialization with calibration is supported for Cougar and
            /// Hunter v3.01 target boards. This property shows if calibration results
            /// are available.
            /// </summary>
            public bool IsAvailable()
            {
                // IsSuccess is null from construction until FetchCalibrationInfo receives a
                // positive answer from the retrieve call, so this reports false when retrieval was
                // refused.
                return IsSuccess != null;
            }

            /// <summary>
            /// True if DDR memory calibration was successful. True, false or null
            /// if calibration info is not available.
            /// </summary>
            public Boolean? IsSuccess { get; internal set; }

            /// <summary>
            /// Failed calibration internal stage. Has value only when IsSuccess is false.
            /// </summary>
            public CalibStage? FailedCalibStage { internal set; get; }

            /// <summary>
            /// Bitset of suspected Data pins. If a bit is set, the corresponding
            /// data pin is suspected of having a calibration error.
            /// This information is available when IsSuccess is false.
            /// </summary>
            public ulong SuspectedDataPins { internal set; get; }

            /// <summary>
            /// Bitset of suspected DQS pins. If a bit is set, the corresponding
            /// DQS pin is suspected of having a calibration error.
            /// This information is available when IsSuccess is false.
            /// </summary>
            public UInt32 SuspectedDqsPins { internal set; get; }

            /// <summary>
            /// If true, addres pins are suspected of having a calibration error.
            /// This information is available when IsSuccess is false.
            /// </summary>
            public bool SuspectedAddressPins { internal set; get; }

            /// <summary>
            /// If true, control (RAS, CAS, etc) pins are suspected of
            /// having a calibration error.
            /// This information is available when IsSuccess is false.
            /// </summary>
            public bool SuspectedCtrlPins { internal set; get; }

            /// <summary>
            /// Informational text field containing the on information found above.
            /// </summary>
            public String TextInfo { internal set; get; }

            /// <summary>
            /// Only code in this assembly creates instances; starting IsSuccess at null keeps
            /// IsAvailable false until the fetch succeeds.
            /// </summary>
            internal CalibrationInfo()
            {
                IsSuccess = null;
            }

            /// <summary>
            /// True when any of the four suspect fields is set; FetchCalibrationInfo uses it to
            /// decide whether to append the suspected-pins section to TextInfo.
            /// </summary>
            internal bool HasSuspectedPins()
            {
                return SuspectedCtrlPins || SuspectedAddressPins || SuspectedDataPins != 0 || SuspectedDqsPins != 0;
            }

        };

        /// <summary>
        /// Every native operation goes through this interface; the internal constructors let a
        /// different implementation be supplied.
        /// </summary>
        readonly IMemTesterProvider _provider;

        /// <summary>
        /// Used as the iteration count passed to the margin run unless MarginTestIterationsCount is
        /// changed afterwards.
        /// </summary>
        const int DefaultMarginTestIterationsCount = 512;

        /// <summary>
        /// Builds the default provider from testbus.lc and delegates to the internal constructor,
        /// which also sets the drawing defaults.
        /// </summary>
        public MemTester(Testbus testbus) : this(new MemTesterProvider(testbus.lc), testbus) { }

        /// <summary>
        /// All constructors set DrawAxes to true and the default iteration count; ScaleFactorX and
        /// ScaleFactorY stay 0, which tells CreateEyeBitmap to derive them.
        /// </summary>
        internal MemTester(IMemTesterProvider provider, Testbus testbus)
            : base(testbus)
        {
            _provider = provider;

            DrawAxes = true;
            MarginTestIterationsCount = DefaultMarginTestIterationsCount;
        }

        /// <summary>
        /// Same defaults as above; only the way the base instrument is built differs, here with a
        /// report handler around testbus.Reporter.
        /// </summary>
        internal MemTester(IMemTesterProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider)
            : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;

            DrawAxes = true;
            MarginTestIterationsCount = DefaultMarginTestIterationsCount;
        }

        /// <summary>
        /// Variant that also passes a reporter provider into the report handler; provider and
        /// defaults are set exactly as in the other constructors.
        /// </summary>
        internal MemTester(IMemTesterProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider,
            IReporterProvider reporterProvider)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;

            DrawAxes = true;
            MarginTestIterationsCount = DefaultMarginTestIterationsCount;
        }

        /// <summary>
        /// Sequence: resolve the instrument, set dump options, optionally fetch calibration and
        /// stop early on a failed calibration, report the test speed, then run the interconnect
        /// algorithm. testResult comes from the instrument unless calibration already failed.
        /// </summary>
        public void InterconnectTest(string location, out bool testResult)
        {
            LansavexInstrument.LansavexHost _lansavexHost = GetLansavexHostByFullLocation(location);
            Testbus.InstrumentLocator iloc = Testbus.GetInstrumentLocator(location);

            // Initialisation must happen before resolution and both use the same instrument type
            // name, otherwise the index lookup below has no resolved location to read.
            InitializeLansavexSiInstrument("MEMTEST", iloc);
            try
            {
                ResolveInstrumentLocation("MEMTEST", iloc);
            }
            catch (LansavexException)
            {
                // The original exception is replaced, not wrapped, so only the location appears in
                // the error.
                throw new LansavexException("Can't find memtest instrument for the locaiton: " + location);
            }
            // This index identifies the instrument in every provider call that follows.
            Int32 _instrumentIndex = GetInstrumentIndexByResolvedLocation(iloc);

            // Set pattern dump options
            _provider.InvokeMemTestSetDumpPatternsOptions(_lansavexHost, _instrumentIndex, DumpInterconnectPatterns,
                DumpMappedInterconnectPatterns);

            // Check and fetch CalibrationInfo if not disabled
            if (!DisableCalibrationInfoFetch)
            {
                // Replaces LastCalibrationInfo with a fresh object; when fetching is disabled the
                // property keeps whatever an earlier call left there, or null if none.
                FetchCalibrationInfo(_lansavexHost, _instrumentIndex);
                // If the retrieve call refused, IsAvailable is false and the test runs anyway.
                if (!IgnoreCalibrationStatus && LastCalibrationInfo.IsAvailable())
                {
                    // A false result here ends the method without running the interconnect
                    // algorithm and without reporting anything.
                    if (LastCalibrationInfo.IsSuccess == false)
                    {
                        testResult = false;//returning false since calibration fail w/o ignore param
                        return;
                    }
                }
            }

            // testSpeedPs is a clock period in picoseconds; 1000000 divided by it gives MHz and
            // the transfer rate is twice that. Example: 2500 ps gives 400 MHz and 800 MT/s; 1875
            // ps truncates to 533 MHz and 1066 MT/s.
            int testSpeedPs = 0;
            String freqStr = "";
            _provider.InvokeMemTestQueryMemoryTestInfo(_lansavexHost, _instrumentIndex, out testSpeedPs);

            // A zero or negative period leaves the message without a rate and avoids dividing by
            // zero.
            if (testSpeedPs > 0)
            {
                int testSpeedMhz = 1000000 / testSpeedPs;
                freqStr = " at rate " + (testSpeedMhz * 2).ToString()
                    + " MT/s (" + testSpeedMhz.ToString() + " MHz)";
            }

            ReportInfo("Running DDR memory interconnection test" + freqStr);

            // Algorithm type 0 is passed; the provider throws if the native call returns a
            // non-zero status, so reaching the end means testResult was written by the instrument.
            _provider.InvokeMemTestRunInterconnect(_lansavexHost, _instrumentIndex, 0, out testResult);
        }

        /// <summary>
        /// Dump flylby and mapped interconnect patterns to directory \dumps\&lt;target board serial number&gt;
        /// Patterns will be stored only if mapping data is present in the target EEPROM
        /// </summary>
        public bool DumpInterconnectPatterns { get; set; }

        /// <summary>
        /// Passed as the second flag to the dump-options call, next to DumpInterconnectPatterns.
        /// </summary>
        public bool DumpMappedInterconnectPatterns { get; set; }

        /// <summary>
        /// Disables automatic calibration results retrieval. False by default.
        /// Calibration info is supported for Cougar and Hunter v3.01 boards.
        /// (see LastCalibrationInfo property).
        /// </summary>
        public bool DisableCalibrationInfoFetch { get; set; }

        /// <summary>
        /// Controls if main calibration stage diagnostic
        /// result is returned if calibration fails. Calibration results 
        /// are obtained from target's EEPROM. False by default.
        /// </summary>
        public bool CalibrationInfoSignalMargins { get; set; }

        /// <summary>
        /// Last calibration info returned when the InterconnectTest is called
        /// and calibration info retrieving is enabled (DisableCalibrationInfoFetch==false).
        /// </summary>
        public CalibrationInfo LastCalibrationInfo { get; private set; }

        /// <summary>
        /// When true, a failed calibration no longer stops InterconnectTest; the calibration is
        /// still fetched and stored unless DisableCalibrationInfoFetch is set.
        /// </summary>
        public bool IgnoreCalibrationStatus { get; set; }

        /// <summary>
        /// points receives the recentred sample array, dataBusWidth rows of phase samples, where
        /// zero means pass. errorsCount stays -1 unless filepath is given; in that case it is the
        /// number of data bits whose pass window fails to cover the margin mask. margin only
        /// affects that mask.
        /// </summary>
        public void MarginTest(string location, out int[] points, out int errorsCount, double margin, string filepath = null)
        {
            Int32[] _points;
            int _dataBusWidth = 0;
            int _addressBusWidth = 0;
            int _addressBusWidthFull = 0;
            int _phaseOffsetPoints = 0;
            int _voltageOffsetPoints = 0;
            LansavexInstrument.LansavexHost _lansavexHost = GetLansavexHostByFullLocation(location);
            Testbus.InstrumentLocator iloc = Testbus.GetInstrumentLocator(location);
            
            InitializeLansavexSiInstrument("MEMTEST_MARGIN", iloc);
            try
            {
                ResolveInstrumentLocation("MEMTEST_MARGIN", iloc);
            }
            catch (LansavexException)
            {
                throw new LansavexException("Can't find memtest instrument for the locaiton: " + location);
            }
            Int32 _instrumentIndex = GetInstrumentIndexByResolvedLocation(iloc);

            // Get current databus width
            _provider.InvokeMemTestQueryMemoryInfo(
                _lansavexHost, _instrumentIndex,
                out _dataBusWidth, out _addressBusWidth, out _addressBusWidthFull
            );

            // Get/check intrument margin test capabilities
            _provider.InvokeMemTestQueryMarginTestInfo(_lansavexHost, _instrumentIndex, out _phaseOffsetPoints, out _voltageOffsetPoints);
            // Only phase sweeps at a single voltage point are handled; this makes the array below
            // dataBusWidth rows of phase samples each.
            if ((_phaseOffsetPoints == 0) || (_voltageOffsetPoints != 1))
                throw new LansavexException("MarginTest is not suppored by MemoryTest instrument at: " + location);

            // Run margin test and obtain result
            _points = new Int32[_dataBusWidth * _phaseOffsetPoints * _voltageOffsetPoints];
            // The provider fills _points in place, so its length must match what the instrument
            // writes: data bits times phase points times voltage points.
            _provider.InvokeMemTestRunMarginTest(_lansavexHost, _instrumentIndex, _points, MarginTestIterationsCount);

            // Bits are handled in groups of eight; BalanceValues and CreateEyeBitmap both step
            // over the bus in these groups, and the eye image draws one band per group.
            int groupSize = 8; // use byte by grouping

            // Returns a new rotated array, so both the returned points and the bitmap use
            // recentred data rather than the raw samples.
            _points = BalanceValues(_phaseOffsetPoints, _dataBusWidth, groupSize, _points);

            points = _points;
            // -1 marks that no mask check was done because no image was requested.
            errorsCount = -1;

            // Save to bitmap: if parameter is set
            if (filepath != null)
            {
                // The mask check happens only here, so errorsCount is only computed when an image
                // is saved.
                CreateEyeBitmap(
                    _phaseOffsetPoints, _dataBusWidth, groupSize,
                    _points, filepath, margin, out errorsCount,
                    DrawAxes,
                    ScaleFactorX, ScaleFactorY
                );
            }
        }

        /// <summary>
        /// When true, the eye is placed on a larger background with group labels and axis marks.
        /// </summary>
        public bool DrawAxes { get; set; }

        /// <summary>
        /// Pixels per sample horizontally and per bit row vertically; 0 lets CreateEyeBitmap choose
        /// 256 divided by the number of phase points, e.g. 4 for 64 points.
        /// </summary>
        public int ScaleFactorX { get; set; }
        public int ScaleFactorY { get; set; }

        /// <summary>
        /// Handed unchanged to the native margin run as its iteration count.
        /// </summary>
        public int MarginTestIterationsCount { get; set; }

        /// <summary>
        /// Resets LastCalibrationInfo, asks the instrument to retrieve calibration data, and reads
        /// both the raw and the decoded results only when retrieval succeeded. It then builds
        /// TextInfo from them, adding detail only for a failed calibration.
        /// </summary>
        private void FetchCalibrationInfo(LansavexInstrument.LansavexHost lansavexHost, Int32 instrumentIndex)
        {
            // invoke the core method that retrieves calibration status
            LastCalibrationInfo = new CalibrationInfo();

            // The result getters are only called after this returns true; on false IsSuccess stays
            // null and only TextInfo is set.
            bool retrieved = _provider.InvokeMemTestRetrieveCalibrationInfo(lansavexHost, instrumentIndex, CalibrationInfoSignalMargins);

            if (!retrieved)
            {
                LastCalibrationInfo.TextInfo = "DDR calibration information is not available for this instrument";
                return;
            }

            UInt64 statusMsb, statusLsb, stageMsb, stageLsb, bytegroupMsb, bytegroupLsb;
            bool calibSuccess, diagAvail;
            char failedStage;
            bool suspectedCtrlPins;
            UInt32 suspectedAddressPins, suspectedDqsPins;
            UInt64 suspectedDataPins;

            // The raw 128-bit values, each split into two 64-bit halves, are used only for the hex
            // text below.
            _provider.InvokeMemTestGetCalibrationResultsRaw(lansavexHost, instrumentIndex,
                                            out statusMsb, out statusLsb,
                                            out stageMsb, out stageLsb,
                                            out bytegroupMsb, out bytegroupLsb);

            _provider.InvokeMemTestGetCalibrationResults(lansavexHost, instrumentIndex,
                out calibSuccess, out diagAvail, out failedStage,
                out suspectedCtrlPins, out suspectedAddressPins, out suspectedDataPins, out suspectedDqsPins);

            // Set for both outcomes; on success the method returns with FailedCalibStage null and
            // no suspect pins recorded.
            LastCalibrationInfo.IsSuccess = calibSuccess;
            if (calibSuccess == true)
            {
                LastCalibrationInfo.TextInfo = "DDR calibration succeeded";
                return;
            }

            // Set basic info
            switch (failedStage)
            {
                // Even with calibSuccess false, the letters 'S' and 'U' are stored as SUCCESS and
                // UNKNOWN as given.
                case 'D':
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.DQS_GATE;
                    break;
                case 'W':
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.WRITE_LEVELING;
                    break;
                case 'R':
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.READ_LEVELING;
                    break;
                case 'S':
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.SUCCESS;
                    break;
                case 'U':
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.UNKNOWN;
                    break;
                default:
                    LastCalibrationInfo.FailedCalibStage = CalibrationInfo.CalibStage.OTHER;
                    break;
            }
            LastCalibrationInfo.SuspectedCtrlPins = suspectedCtrlPins;
            // The address mask is reduced to a single flag, so which address bits were suspected
            // is not kept.
            LastCalibrationInfo.SuspectedAddressPins = (suspectedAddressPins != 0);
            LastCalibrationInfo.SuspectedDataPins = suspectedDataPins;
            LastCalibrationInfo.SuspectedDqsPins = suspectedDqsPins;

            //Set text info
            LastCalibrationInfo.TextInfo = "";
            // X16 prints each half as 16 zero-padded hex digits, high half first, so each 128-bit
            // value reads as one 32-digit number split by a space.
            LastCalibrationInfo.TextInfo += String.Format("Calibration failed... (raw status value: {0:X16} {1:X16}h)\n",
                statusMsb, statusLsb);
            
            LastCalibrationInfo.TextInfo += String.Format("\tFailed stage: {0} (raw value: {1:X16} {2:X16}h)\n",
                LastCalibrationInfo.FailedCalibStage, stageMsb, stageLsb);

            LastCalibrationInfo.TextInfo += String.Format("\tRaw diagnostic value: {0:X16} {1:X16}h\n",
                bytegroupMsb, bytegroupLsb);

            // With no suspect pins the text ends after the raw diagnostic line.
            if (!LastCalibrationInfo.HasSuspectedPins())
                return;

            LastCalibrationInfo.TextInfo += "\tSuspected pins: \n";
            if (LastCalibrationInfo.SuspectedCtrlPins)
                LastCalibrationInfo.TextInfo += "\t\t<All memory control pins/nets>\n";
            if (LastCalibrationInfo.SuspectedAddressPins)
                LastCalibrationInfo.TextInfo += "\t\t<All memory address pins/nets>\n";
            // Bit positions in the masks become names such as DQ5, listed from the lowest bit up.
            if (LastCalibrationInfo.SuspectedDataPins != 0)
                LastCalibrationInfo.TextInfo += "\t\tData pins: " + 
                    BitsToString("DQ", LastCalibrationInfo.SuspectedDataPins) + "\n";
            if (LastCalibrationInfo.SuspectedDqsPins != 0)
                LastCalibrationInfo.TextInfo += "\t\tDQS pins: " +
                    BitsToString("DQS", LastCalibrationInfo.SuspectedDqsPins) + "\n";
        }

        /// <summary>
        /// Lists the index of each set bit, lowest first, joined by commas and prefixed with the
        /// given name. Example: prefix "DQ" and bits 0b1010 give "DQ1, DQ3". Zero gives an empty
        /// string, and 32-bit DQS masks are widened to 64 bits by the call.
        /// </summary>
        private string BitsToString(string prefix, UInt64 bits)
        {
            int i = 0;
            String s = "";
            while (bits != 0)
            {
                if ((bits & 1) == 1)
                {
                    if (s.Length != 0)
                        s += ", ";
                    s += prefix;
                    s += String.Format("{0}", i);
                }
                bits >>= 1;
                i++;
            }
            return s;
        }

        /// <summary>
        /// width is the number of phase samples per bit and height the number of data bits. For
        /// each group, the midpoint of every bit's longest pass run is averaged, then every row in
        /// the group is rotated by the same amount so that this average lands at width/2. berPoints
        /// is left unchanged.
        /// </summary>
        private Int32[] BalanceValues(Int32 width, Int32 height, Int32 byteGroupSize, Int32[] berPoints)
        {
            int[] dataAdjusted = new int[berPoints.Length];
            int numLanes = height; 

            // Iterate through byte lanes (8 bits each for x64 implementation)
            for (int lane = 0; lane < numLanes; lane += byteGroupSize)
            {
                int sum = 0;

                // Iterate through bits in a byte
                for (int column = 0; column < byteGroupSize; column++)
                {
                    // previousSample acts as a flag: 1 while inside a run of passing (zero)
                    // samples, 0 otherwise.
                    int previousSample = 0;
                    int lastSample = 0;
                    int passStart = 0;
                    int passFinish = 0;
                    int passLength = 0;
                    int longestPassStart = 0;
                    int longestPassFinish = 0;
                    int longestPass = 0;

                    for (int laneSampleIndex = 0; laneSampleIndex < width; laneSampleIndex++)
                    {
                        // Row for bit lane+column starts at (lane+column)*width in the flat array.
                        lastSample = berPoints[((lane + column) * width) + laneSampleIndex];
                        if (previousSample != 0)
                        {
                            // A run is closed at the first failing sample or at the last sample of
                            // the row, and passFinish is that closing index. Example: row
                            // 1,0,0,0,1,1 closes at index 4, giving start 1, finish 4, length 4.
                            if ((lastSample != 0) || (laneSampleIndex == (width - 1)))
                            {
                                passFinish = laneSampleIndex;
                                previousSample = 0;
                                passLength = passFinish - passStart + 1;
                                if (passLength > longestPass)
                                {
                                    longestPass = passLength;
                                    longestPassStart = passStart;
                                    longestPassFinish = passFinish;
                                }
                            }
                        }
                        else if (lastSample == 0)
                        {
                            passStart = laneSampleIndex;
                            previousSample = 1;
                        }
                    }

                    // Integer midpoint of the longest run; for the example above (1+4)/2 = 2. A
                    // bit with no closed run adds 0.
                    sum = sum + ((longestPassStart + longestPassFinish) / 2);
                }

                // The group centre is the truncated mean of the midpoints, and offset is how far
                // it sits from the row middle.
                int average = sum / byteGroupSize;
                int offset = average - (width / 2);
                for (int column = 0; column < byteGroupSize; column++)
                {
                    if (offset > 0)
                    {
                        // Positive offset rotates each row left. Example: width 64, average 40,
                        // offset 8; samples 8..63 move to 0..55 and 0..7 wrap to 56..63, so the
                        // centre moves from 40 to 32.
                        int rightShift = offset;
                        int leftShift = width - rightShift;
                        // BlockCopy works in bytes, so every element index and count is multiplied
                        // by sizeof(int).
                        Buffer.BlockCopy(berPoints, (((lane + column) * width) + rightShift) * sizeof(int),
                                         dataAdjusted, (((lane + column) * width)) * sizeof(int),
                                          (leftShift * sizeof(int)));
                        Buffer.BlockCopy(berPoints, (((lane + column) * width)) * sizeof(int),
                                         dataAdjusted, (((lane + column) * width) + leftShift) * sizeof(int),
                                         (rightShift * sizeof(int)));
                    }
                    else
                    {
                        // Zero or negative offset rotates each row right. Example: offset -4 moves
                        // samples 0..59 to 4..63 and 60..63 to 0..3. With offset 0 the row is
                        // copied unchanged and the second copy has length 0.
                        int rightShift = Math.Abs(offset);
                        int leftShift = width - rightShift;
                        Buffer.BlockCopy(berPoints, (((lane + column) * width)) * sizeof(int),
                                         dataAdjusted, (((lane + column) * width) + rightShift) * sizeof(int),
                                         (leftShift * sizeof(int)));
                        Buffer.BlockCopy(berPoints, (((lane + column) * width) + leftShift) * sizeof(int),
                                         dataAdjusted, (((lane + column) * width)) * sizeof(int),
                                         (rightShift * sizeof(int)));
                    }
                }

            }

            return dataAdjusted;
        }

        /// <summary>
        /// Two passes: first, for each byte group, the group window runs from the latest start to
        /// just before the earliest end of its bits' longest pass runs. A mask of margin*samples/2
        /// on each side of the window centre is then checked against every bit. Second, every
        /// sample is painted as a block of scale-sized pixels. The image is optionally framed and
        /// always saved as PNG.
        /// </summary>
        static void CreateEyeBitmap(Int32 samplingPointsNo, Int32 databusWidth, Int32 groupSize, Int32[] points, string path, double margin,
            out int errorsCount, bool drawAxes = true, int xScaleFactor = 0, int yScaleFactor = 0)
        {
            errorsCount = 0;
            // An explicit X scale with a zero Y scale copies X; with both zero, X becomes
            // 256/samplingPointsNo and Y matches it.
            if (xScaleFactor == 0)
            {
                xScaleFactor = 256 / samplingPointsNo;
                if (yScaleFactor == 0)
                    yScaleFactor = xScaleFactor;
            }
            else if (yScaleFactor == 0)
                yScaleFactor = xScaleFactor;

            // One entry per byte group, e.g. 8 for a 64-bit bus with groups of 8.
            int numLanes = databusWidth / groupSize; // for normal cases it is 8
            int[] passEndList = new int[numLanes];
            int[] passStartList = new int[numLanes];
            int[] testMaskStart = new int[numLanes];
            int[] testMaskEnd = new int[numLanes];
            bool[] lanesMarginErrors = new bool[numLanes];

            for (int lane = 0; lane < databusWidth; lane += groupSize)
            {
                int passStart = 0;
                // Starting at the last index lets the end be pulled in by any bit whose run ends
                // earlier.
                int passEnd = samplingPointsNo - 1;
                int[] innerPassStarts = new int[groupSize];
                int[] innerPassEnds = new int[groupSize];
                for (int column = 0; column < groupSize; column++)
                {
                    // Find pass/fail flags pattern for the current lane and data bit

                    int previousSample = 0;
                    int lastSample = 0;
                    int offset = 0;
                    int offsetTemp = 0;
                    int passStartTemp = 0;
                    int passEndTemp = 0;
                    int passLength = 0;
                    int longestPass = 0;
                    // Per bit, offsetTemp ends up as the start and offset as the closing index of
                    // the longest pass run, found the same way as in BalanceValues.
                    innerPassEnds[column] = samplingPointsNo - 1;

                    for (int laneSampleIndex = 0; laneSampleIndex < samplingPointsNo; laneSampleIndex++)
                    {
                        lastSample = points[((lane + column) * samplingPointsNo) + laneSampleIndex];
                        if (previousSample != 0)
                        {
                            if ((lastSample != 0) || (laneSampleIndex == (samplingPointsNo - 1)))
                            {
                                passEndTemp = laneSampleIndex;
                                previousSample = 0;
                                passLength = passEndTemp - passStartTemp + 1;
                                if (passLength > longestPass)
                                {
                                    longestPass = passLength;
                                    offsetTemp = passStartTemp;
                                    offset = passEndTemp;
                                }
                            }
                        }
                        else if (lastSample == 0)
                        {
                            passStartTemp = laneSampleIndex;
                            previousSample = 1;
                        }

                    }
                    innerPassStarts[column] = offsetTemp;
                    // The group start is the latest start among its bits.
                    if (offsetTemp > passStart)
                        passStart = offsetTemp;
                    innerPassEnds[column] = offset;
                    // The group end becomes one before the smallest closing index seen below the
                    // current end. Example: a run closed by a failing sample at 40 sets passEnd to
                    // 39.
                    if (offset < passEnd)
                        passEnd = offset - 1;
                }

                // Find the grid pass/fail pattern the for the current lane

                passStartList[lane / groupSize] = passStart;
                passEndList[lane / groupSize] = passEnd;
                // Example: margin 0.25 with 64 samples gives aux 8. With window 10..50 (both even)
                // the centre is 30 and the mask 22..38. With 11..50 the centre is 30.5 and the
                // mask ceil(22.5)..floor(38.5) = 23..38.
                double point = (double)(passStart + passEnd) / 2;
                int aux = (Int32)((double)margin * samplingPointsNo / 2);
                Int32 testMaskStartVar;
                Int32 testMaskEndVar;
                if (passStart % 2 == 0 && passEnd % 2 == 0)
                {
                    testMaskStartVar = (Int32)point - aux;
                    testMaskEndVar = (Int32)point + aux;
                }
                else
                {
                    testMaskStartVar = (Int32)Math.Ceiling(point - aux);
                    testMaskEndVar = (Int32)Math.Floor(point + aux);
                }
                testMaskStart[lane / groupSize] = testMaskStartVar;
                testMaskEnd[lane / groupSize] = testMaskEndVar;
                for (int column = 0; column < groupSize; column++)
                {
                    // A bit fails when its own run starts after the mask start or closes before
                    // the mask end. errorsCount counts such bits, while the group flag only
                    // switches the mask colour for the whole group.
                    if (innerPassStarts[column] > testMaskStartVar || innerPassEnds[column] < testMaskEndVar)
                    {
                        lanesMarginErrors[lane / groupSize] = true;
                        errorsCount++;
                    }
                }
            }

            // Create and populate eye image bitmap

            Bitmap eye = new Bitmap(
                (samplingPointsNo + 2) * xScaleFactor,
                databusWidth * yScaleFactor + (numLanes - 1) * yScaleFactor);

            // Pre-fills the whole image with the background colour. The spacer row between groups
            // is never painted and keeps it. The width has two extra sample columns for the two
            // edge markers; the height adds one spacer row per group boundary.
            using (Graphics fakeG = Graphics.FromImage(eye))
            {
                using (SolidBrush fakeB = new SolidBrush(EyeImage.EyeBackground))
                {
                    Rectangle fakeR = new Rectangle(0, 0, eye.Width, eye.Height);
                    fakeG.FillRectangle(fakeB, fakeR);
                }
            }

            for (int lane = 0; lane < databusWidth; lane += groupSize)
            {
                int laneIndex = lane / groupSize;
                int passStart = passStartList[laneIndex];
                int passEnd = passEndList[laneIndex];
                int testMaskStartVar = testMaskStart[laneIndex];
                int testMaskEndVar = testMaskEnd[laneIndex];
                for (int column = 0; column < groupSize; column++)
                {
                    int offset = 0;
                    for (int laneSampleIndex = 0; laneSampleIndex < samplingPointsNo; laneSampleIndex++)
                    {
                        // Edge-marker columns are inserted before sample passStart and before
                        // sample passEnd+1; each one bumps offset, so later samples in the row
                        // shift right by one column.
                        if (laneSampleIndex == passStart || laneSampleIndex == passEnd + 1)
                        {
                            for (int sampleWidth = 0; sampleWidth < xScaleFactor; sampleWidth++)
                            {
                                for (int sampleHeight = 0; sampleHeight < yScaleFactor; sampleHeight++)
                                {
                                    // Bit row plus one spacer row for each preceding group, scaled
                                    // to pixels.
                                    int yPos = (lane + column) * yScaleFactor + (lane / groupSize) * yScaleFactor + sampleHeight;
                                    eye.SetPixel((laneSampleIndex + offset) * xScaleFactor + sampleWidth, yPos, EyeImage.MemEyeMeasuredMaskEdgeColor);
                                }
                            }
                            offset++;
                        }
                        // Failing samples use the fail colour. Passing samples inside the mask use
                        // the mask colour, fail or pass depending on the group flag. Other passing
                        // samples use the plain pass colour.
                        Color sampleColor = EyeImage.MemEyeFailColor;
                        if (Convert.ToInt32(points[((lane + column) * samplingPointsNo) + laneSampleIndex]) == 0)
                        {
                            if (laneSampleIndex >= testMaskStartVar && laneSampleIndex <= testMaskEndVar)
                            {
                                if (lanesMarginErrors[laneIndex])
                                    sampleColor = EyeImage.MemEyeMaskFailColor;
                                else
                                    sampleColor = EyeImage.MemEyeMaskPassColor;
                            }
                            else
                                sampleColor = EyeImage.MemEyePassColor;
                        }
                        for (int sampleWidth = 0; sampleWidth < xScaleFactor; sampleWidth++)
                        {
                            for (int sampleHeight = 0; sampleHeight < yScaleFactor; sampleHeight++)
                            {
                                int yPos = (lane + column) * yScaleFactor + (lane / groupSize) * yScaleFactor + sampleHeight;
                                eye.SetPixel((laneSampleIndex + offset) * xScaleFactor + sampleWidth, yPos, sampleColor);
                            }
                        }
                    }
                }
            }

            // Decorate and save eye image

            if (drawAxes)
            {
                // CreateBackground returns a new bitmap containing a copy, so the unframed one is
                // disposed right after.
                Bitmap eyeOnly = eye;
                // The left border is twice the right one, leaving room for the group labels.
                eye = CreateBackground(eye, EyeImage.MarginX * 2, EyeImage.MarginY,
                    EyeImage.MarginX, EyeImage.MarginY);
                eyeOnly.Dispose();

                Font fnt = EyeImage.TextFont;
                Brush brush = EyeImage.TextBrush;

                using (Graphics g = Graphics.FromImage(eye))
                {
                    g.DrawString("Operational margin", fnt, brush, new Point((Int32)(20 + (samplingPointsNo + 2) * xScaleFactor / 2), 25));

                    for (int i = 0; i < databusWidth / groupSize; i++)
                    {
                        int startBit = i * groupSize;
                        int endBit = ((i + 1) * groupSize) - 1;
                        String label = "DQ" + startBit.ToString() + "-" + endBit.ToString();
                        // Each group band is groupSize+1 rows tall (bits plus spacer), so labels
                        // step by that many scaled rows.
                        g.DrawString(label, fnt, brush, new Point(30, 45 + yScaleFactor + (groupSize + 1) * i * yScaleFactor));
                    }

                    int xMeasureNegative = 90;
                    // Axis marks sit just below the last group band; -0.5, 0 and 0.5 go at the
                    // left edge, middle and right edge of the eye width.
                    int yMeasureNegative = 55 + ((groupSize + 1) * yScaleFactor * numLanes) - yScaleFactor;
                    g.DrawString("-0.5", fnt, brush, new Point(xMeasureNegative, yMeasureNegative));

                    int xMeasureZero = xMeasureNegative + ((samplingPointsNo + 2) * xScaleFactor) / 2;
                    int yMeasureZero = yMeasureNegative;
                    g.DrawString("0", fnt, brush, new Point(xMeasureZero, yMeasureZero));

                    int xMeasurePositive = xMeasureNegative + 2 * ((samplingPointsNo + 2) * xScaleFactor) / 2;
                    int yMeasurePositive = yMeasureNegative;
                    g.DrawString("0.5", fnt, brush, new Point(xMeasurePositive, yMeasurePositive));

                    g.DrawString(EyeImage.AxisUnitY, fnt, brush, new Point(xMeasureNegative + 2 * ((samplingPointsNo + 2) * xScaleFactor) / 2, yMeasurePositive + 15));
                }
            }

            try
            {
                // The check ignores case: "eye.PNG" is kept as is and "eye" becomes "eye.png".
                if (!path.ToLower().EndsWith(".png"))
                {
                    path = path + ".png";
                }
                eye.Save(path, ImageFormat.Png);
            }
            catch (Exception e)
            {
                // Any save failure is wrapped with the original as inner exception, and the
                // finally block disposes the image in both cases.
                throw new LansavexException("Unable to save eye image. Check path.", e);
            }
            finally
            {
                eye.Dispose();
            }
        }

        /// <summary>
        /// Returns a new bitmap enlarged by the four margins and filled with the background colour,
        /// with the eye copied at (marginLeft, marginTop). The caller owns both images and must
        /// dispose them.
        /// </summary>
        private static Bitmap CreateBackground(Image eye, int marginLeft, int marginTop, int marginRight, int marginBottom)
        {
            Bitmap background = new Bitmap(eye.Width + marginLeft + marginRight, eye.Height + marginTop + marginBottom);

            Color eyeBackground = EyeImage.EyeBackground;

            using (Graphics g = Graphics.FromImage(background))
            {
                using (SolidBrush brush = new SolidBrush(eyeBackground))
                {
                    Rectangle filler = new Rectangle(0, 0, background.Width, background.Height);
                    g.FillRectangle(brush, filler);
                    // SourceCopy makes the eye pixels replace the background instead of blending
                    // with it.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(eye, marginLeft, marginTop);
                }
            }
            return background;
        }
    }
}
