/*
 * Drives and samples device pins through boundary-scan cells. Each pin is named by a location
 * string that the testbus resolves to a scan chain, a device, and control, output and input cell
 * indexes. Every public write or read ends in WriteReadMultipleInternal, which turns locations
 * into parallel lists of cell addresses and per-cell values and sends them to the instrument
 * provider as one burst on one scan chain. WriteReadMultiple normally sends that burst twice, a
 * non-consecutive priming pass and then a consecutive one, with a pause between them.
 * TestConnection uses the same path, driving one pin low and then high and checking that another
 * pin follows, while private helpers lay out multi-step cell sequences for one-way and two-way
 * connection checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lansavex
{
    /// <summary>
    /// The testbus and scan chain handler come from the base Instrument; the pause and the init
    /// flag below apply to every call made through one instance.
    /// </summary>
    public class PinTouch : Instrument
    {
        #region Members
        bool _noInitOnStart;
        /// <summary>
        /// Classifies a pin by which of its cells exist; GetDirection does the mapping.
        /// </summary>
        enum Direction { None, WriteRead, Write, Read };
        Dictionary<int, bool> scanchainInitDone;
        /// <summary>
        /// Milliseconds slept between a drive and the following measurement, 5 by default, and
        /// exposed through PauseBetweenMeasurement.
        /// </summary>
        int _pauseBetweenMeasurement = 5;
        #endregion

        #region Constructor
        public PinTouch(Testbus testbus) : base(testbus) { }
        /// <summary>
        /// Lets the caller supply the instrument and reporter providers; reports go through a
        /// ReportHandler that wraps the given reporter provider together with the testbus reporter.
        /// </summary>
        internal PinTouch(Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter)) { }
        #endregion

        #region Methods

        public void Write(string location, bool value)
        {
            WriteMultiple(new[] { location }, new[] { value });
        }

        public void WriteMultiple(string[] locations, bool[] values)
        {
            bool[] rv;
            // The read list is empty, so the returned array is empty and is discarded.
            WriteReadMultiple(locations, new string[0], values, out rv);
        }

        public void Read(string location, out bool value)
        {
            bool[] rv;
            ReadMultiple(new[] { location }, out rv);
            // rv always has one element here, because the internal call sizes its result by the
            // number of read locations.
            value = rv[0];
        }

        public void ReadMultiple(string[] locations, out bool[] values)
        {
            // With no write locations the burst holds only input cells, so no pin is driven.
            WriteReadMultiple(new string[0], locations, new bool[0], out values);
        }

        public void WriteRead(string locationWrite, string locationRead, bool valueWrite, out bool valueRead)
        {
            bool[] rv;
            WriteReadMultiple(new[] { locationWrite }, new[] { locationRead }, new[] { valueWrite }, out rv);

            // A single read location always gives a one-element array, so the else branch is not
            // reached through the current path.
            if (rv != null && rv.Length > 0)
            {
                valueRead = rv[0];
            }
            else
            {
                throw new LansavexException("Read value error");
            }
        }

        public void WriteReadMultiple(string[] locationsWrite, string[] locationsRead, bool[] valuesWrite, out bool[] valuesRead)
        {
            // When NoInitOnStart is false, the same burst is sent first with consecutive false and
            // then with consecutive true. The first pass's read values are overwritten, so callers
            // see only the second pass.
            if (!NoInitOnStart)
            {
                // init
                WriteReadMultipleInternal(locationsWrite, locationsRead, valuesWrite, out valuesRead, false);
                // Thread.Sleep rejects negative values other than -1, and -1 waits forever, so
                // PauseBetweenMeasurement must be zero or more.
                Thread.Sleep(_pauseBetweenMeasurement);
            }

            WriteReadMultipleInternal(locationsWrite, locationsRead, valuesWrite, out valuesRead, true);
        }

        public bool TestConnection(string locA, string locB, bool biDirectional = false)
        {
            bool status = true;

            // Verify connection from A to B is good
            bool statusT = TestConnectionSingle(locA, locB);
            // Each failing direction is reported here, on top of the step-level messages that
            // TestConnectionSingle writes.
            if (!statusT)
            {
                ReportInfo("Test connection \"" + locA + "->" + locB + "\" FAIL");
            }

            if (biDirectional)
            {
                // Verify connection from B back to A is as well
                bool status2 = TestConnectionSingle(locB, locA);
                if (!status2)
                {
                    ReportInfo("Test connection \"" + locB + "->" + locA + "\" FAIL");
                }

                // A bidirectional test passes only if both directions pass; a one-way test returns
                // just the A-to-B result.
                statusT &= status2;
            }

            return statusT;
        }

        bool TestConnectionSingle(string output, string input)
        {
            bool ret = true;
            Testbus.CellLocation cellLocOut = Testbus.GetCellLocation(output);
            Testbus.CellLocation cellLocIn = Testbus.GetCellLocation(input);
            // WriteReadMultipleInternal sends its whole burst to the scan chain of its first
            // location. Pins on different chains must therefore be written and read in separate
            // calls, not in one combined burst.
            if (cellLocOut.ScanchainIndex != cellLocIn.ScanchainIndex)
            {
                // Use driver OE to test connection to prevent high loading
                bool[] readVal;
                WriteReadMultipleInternal(new[] { output }, new string[0], new[] { false }, out readVal, false);
                Thread.Sleep(_pauseBetweenMeasurement);
                // Verify
                WriteReadMultipleInternal(new string[0], new[] { input }, new bool[0], out readVal, false);
                // readVal has exactly one element, because exactly one input location was passed.
                if (readVal[0] != false)
                {
                    ret = false;
                    ReportInfo("STEP 0 FAIL:: Driver: " + output + " Input: " + input + " - Expected LOW, Measured HIGH");
                }

                // Drive high through OE pin and begin to ready back to verify its +'ve
                WriteReadMultipleInternal(new[] { output }, new string[0], new[] { true }, out readVal, true);
                Thread.Sleep(_pauseBetweenMeasurement);
                // Read
                WriteReadMultipleInternal(new string[0], new[] { input }, new bool[0], out readVal, true);
                // The second half of this sequence uses consecutive bursts, like the second pass
                // of WriteReadMultiple.
                if (readVal[0] != true)
                {
                    ret = false;
                    ReportInfo("STEP 1 FAIL:: Driver: " + output + " Input: " + input + " - Expected HIGH, Measured LOW");
                }
            }
            else
            {
                // Safety drive low on both pins to prevent setting loading in both cells
                bool[] readVal;
                // The output and input cells go in one burst here; the value read in this first
                // step is not checked.
                WriteReadMultipleInternal(new[] { output }, new[] { input }, new[] { false }, out readVal, false);
                Thread.Sleep(_pauseBetweenMeasurement);
                // Drive high on input, and attempt a single read w/o toggle to prevent 
                // setting a backdrive in the input reciever driver -- this is an OR so we should see it right away! 
                WriteReadMultipleInternal(new[] { output }, new[] { input }, new[] { true }, out readVal, true);
                // The burst that first drives the output high must still read low, so a high value
                // fails step 0. The repeated burst below must then read high.
                if (readVal[0] != false)
                {
                    ret = false;
                    ReportInfo("STEP 0 FAIL:: Driver: " + output + " Input: " + input + " - Expected LOW, Measured HIGH");
                }
                Thread.Sleep(_pauseBetweenMeasurement);
                // Toggle output to see toggle in return, proving a connection
                WriteReadMultipleInternal(new[] { output }, new[] { input }, new[] { true }, out readVal, true);
                if (readVal[0] != true)
                {
                    ret = false;
                    ReportInfo("STEP 1 FAIL:: Driver: " + output + " Input: " + input + " - Expected HIGH, Measured LOW");
                }
            }
            // ret is false if any step failed, and the step messages say which one.
            return ret;
        }

        public void Stop()
        {
            // Delegates entirely to the provider's scan chain reset for this instrument's handler.
            InstrumentProvider.InvokeDirectScanchainReset(ScanChainHandler);
        }

        internal void WriteReadMultipleInternal(string[] locationsWrite, string[] locationsRead, bool[] valuesWrite, out bool[] valuesRead, bool consecutive = false)
        {
            int writeLocationsLength = locationsWrite.Length;
            // This is an upper bound on the burst length, since each write adds one or two cells
            // (control plus output) and each read adds one input cell. For example, one write on a
            // pin with a control cell plus one read gives 1 + 2 = 3, exactly the cells added;
            // without the control cell only 2 are added.
            int locationsLength = locationsRead.Length + (writeLocationsLength * 2);

            // This holds only when both location arrays are empty, and it returns before
            // locationsRead[0] could be indexed below.
            if (writeLocationsLength == 0 && locationsLength == 0)
            {
                valuesRead = new bool[0];
                return;
            }

            bool[] readValues = new bool[locationsRead.Length];

            // Checked before the lists are built, because GetWriteList indexes valuesWrite by
            // write position.
            if (valuesWrite.Length != writeLocationsLength)
            {
                throw new LansavexException("Write values size mismatch");
            }

            List<ScanCellAddress> cellList = new List<ScanCellAddress>();
            List<int> writeList = new List<int>();

            ValidateLink(locationsWrite);
            // GetWriteList appends write cells first and read cells last, which lets the read
            // values be taken from the tail of the burst below.
            GetWriteList(locationsWrite, locationsRead, valuesWrite, cellList, writeList);

            // Choose the first link as the one to command
            Boolean isWrite = locationsWrite.Length != 0;
            // The scan chain of the first write location, or of the first read location when there
            // are no writes, receives every cell of the burst.
            Testbus.CellLocation cellLoc = isWrite ? Testbus.GetCellLocation(locationsWrite[0]) : Testbus.GetCellLocation(locationsRead[0]);
            int deviceIndex = cellLoc.ScanchainIndex;

            // No read buffer is passed when there are no reads. Otherwise it is sized by
            // locationsLength, which can exceed cellList.Count when some written pins have no
            // control cell.
            int[] readBackValues = locationsRead.Length == 0 ? null : new int[locationsLength];

            // The cell and value arrays are parallel, with one write value per cell address.
            InstrumentProvider.InvokeDirectScanchainReadWriteBurst(ScanChainHandler, deviceIndex, 1, cellList.Count, cellList.ToArray(), writeList.ToArray(), readBackValues, consecutive);

            if (readBackValues != null)
            {
                for (int i = 0; i < locationsRead.Length; i++)
                {
                    // Read cells sit at the end of cellList, so read i is at cellList.Count -
                    // reads + i; with three cells and one read, that is index 2. A raw 1 maps to
                    // true and any other value to false.
                    readValues[i] = readBackValues[cellList.Count - locationsRead.Length + i] == 1;
                }
            }
            valuesRead = readValues;
        }

        /// <summary>
        /// Builds entries only for locations that have a control cell and skips the others, so the
        /// lists can end up shorter than locations.
        /// </summary>
        void GetControlList(string[] locations, bool[] values, List<ScanCellAddress> cellList, List<int> controlList)
        {
            int length = locations.Length; ;
            if (length != values.Length)
            {
                throw new LansavexException("array size mismatch");
            }

            for (int i = 0; i < length; i++)
            {
                Testbus.CellLocation cellLoc = Testbus.GetCellLocation(locations[i]);

                bool cellLocDisableValue = cellLoc.DisableValue;

                var cellLocValue = values[i];
                if (cellLoc.ControlCellIndex >= 0)
                {
                    cellList.Add(new ScanCellAddress
                    {
                        CellIndex = cellLoc.ControlCellIndex,
                        DeviceIndex = cellLoc.DeviceIndex,
                    });
                    // Disable polarity
                    bool inputVal = cellLocDisableValue ? !cellLocValue : cellLocValue;
                    // When DisableValue is true the requested value is inverted before it is
                    // stored; for example, true becomes 0.
                    controlList.Add(inputVal ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// locA is the output cell, locB is the input cell value flagged, one direction is exclusive
        /// Returns length of cells to romp through for reading
        /// </summary>
        /// <param name="locA">A output cell (bidirectional or not)</param>
        /// <param name="locB">B input cell (bidirectional or not)</param>
        /// <param name="cellList">List of toggled cells to drive one or two-way test</param>
        /// <param name="writeList">List of write values </param>
        /// <param name="readValIdxs"></param>
        /// <param name="length">Total steps for the driver toggles</param>
        /// <param name="biDirectional">Single direction or bi-directional requested</param>
        void GetConnectionCells(string locA, string locB, List<ScanCellAddress> cellList, List<int> writeList, Dictionary<int, int> readValIdxs, out int length, bool biDirectional)
        {
            Testbus.CellLocation cellLocA = Testbus.GetCellLocation(locA);
            Testbus.CellLocation cellLocB = Testbus.GetCellLocation(locB);
            Direction driverA = GetDirection(cellLocA);
            Direction driverB = GetDirection(cellLocB);

            // The two-way sequence needs control, output and input cells on both pins, which
            // WriteRead guarantees, and it takes five steps.
            if (biDirectional && driverA == Direction.WriteRead &&
                             driverB == Direction.WriteRead)
            {
                AddTwoWayCells(cellLocA, cellLocB, cellList, writeList, readValIdxs);
                length = 5;
            }
            else
            {
                // Simple one way test, one or more must be unidirectional
                if (!biDirectional)
                {
                    // One-way needs A able to drive and B able to be read, and it takes three
                    // steps.
                    if ((driverA == Direction.WriteRead && driverB == Direction.Read) ||
                        (driverA == Direction.Write && driverB == Direction.WriteRead) ||
                        (driverA == Direction.Write && driverB == Direction.Read) ||
                        (driverA == Direction.WriteRead && driverB == Direction.WriteRead))
                    {
                        AddOneWayCells(cellLocA, cellLocB, cellList, writeList, readValIdxs);
                        length = 3;
                    }
                    else
                    {
                        length = 0;
                    }
                }
                else
                {
                    // A bidirectional request where the pins are not both WriteRead gets length 0,
                    // and no cells are added.
                    length = 0;
                }
            }
        }

        void AddOneWayCells(Testbus.CellLocation source, Testbus.CellLocation dest, List<ScanCellAddress> cellList, List<int> writeList, Dictionary<int, int> readValIdxs)
        {
            // The driving output cell and the receiving input cell are required; control cells are
            // optional and add columns only when present.
            if (source.OutputCellIndex < 0 || dest.InputCellIndex < 0)
            {
                throw new LansavexException("Input cell unspecified");
            }

            bool sourceHasOE = source.ControlCellIndex >= 0;
            bool destHasOE = dest.ControlCellIndex >= 0;

            // sourceOe_B is the enabling control value (the opposite of DisableValue) and
            // sourceOe_A the disabling one. destOe keeps the destination driver disabled in every
            // step, so only the source drives the net.
            int sourceOe_A = source.DisableValue ? 1 : 0;
            int sourceOe_B = source.DisableValue ? 0 : 1;
            int destOe = dest.DisableValue ? 1 : 0;

            // Output Enable - A - Source driver
            if (sourceHasOE) { cellList.Add(new ScanCellAddress { CellIndex = source.ControlCellIndex, DeviceIndex = source.DeviceIndex }); }
            // Each step below writes one value per cell in this order, so a row is two to four
            // entries wide and writeList grows by that width per step.
            cellList.Add(new ScanCellAddress { CellIndex = source.OutputCellIndex, DeviceIndex = source.DeviceIndex });

            // Output Enable - B - Dest driver
            if (destHasOE) { cellList.Add(new ScanCellAddress { CellIndex = dest.ControlCellIndex, DeviceIndex = dest.DeviceIndex }); }
            cellList.Add(new ScanCellAddress { CellIndex = dest.InputCellIndex, DeviceIndex = dest.DeviceIndex });

            // Fix state value to 0
            if (sourceHasOE) { writeList.Add(sourceOe_B); }
            writeList.Add(0);
            if (destHasOE) { writeList.Add(destOe); }
            // -1 fills every position that is given no value to drive, including the read-back
            // slots.
            writeList.Add(-1);
            
            // Toggle state
            if (sourceHasOE) { writeList.Add(sourceOe_B); }
            writeList.Add(1);
            if (destHasOE) { writeList.Add(destOe); }
            // The key is writeList.Count taken before the Add, which is the index of the -1 that
            // follows. With both control cells the keys are 7 and 11; without them they are 3 and
            // 5.
            readValIdxs.Add(writeList.Count, 0);
            writeList.Add(-1); // Read back index 0

            // Disable the source driver through OE pin and read back
            if (sourceHasOE) { writeList.Add(sourceOe_A); }
            // The source output is left at -1 while its control cell disables it, so the last read
            // samples the destination after the driver is released.
            writeList.Add(-1);
            if (destHasOE) { writeList.Add(destOe); }
            readValIdxs.Add(writeList.Count, 1);
            writeList.Add(-1); // Read back index 1
        }

        void AddTwoWayCells(Testbus.CellLocation source, Testbus.CellLocation dest, List<ScanCellAddress> cellList, List<int> writeList, Dictionary<int, int> readValIdxs)
        {
            // The High values enable a pin's driver and the Low values disable it, each derived
            // from that pin's DisableValue. No index is checked here, so callers must pass pins
            // that have all three cells, as GetConnectionCells does.
            int cellALowValue = source.DisableValue ? 1 : 0;
            int cellAHighValue = source.DisableValue ? 0 : 1;
            int cellBLowValue = dest.DisableValue ? 1 : 0;
            int cellBHighValue = dest.DisableValue ? 0 : 1;

            // Every step writes six entries in this cell order, giving 30 entries for the five
            // steps.
            cellList.Add(new ScanCellAddress { CellIndex = source.ControlCellIndex, DeviceIndex = source.DeviceIndex });
            cellList.Add(new ScanCellAddress { CellIndex = source.OutputCellIndex, DeviceIndex = source.DeviceIndex });
            cellList.Add(new ScanCellAddress { CellIndex = source.InputCellIndex, DeviceIndex = source.DeviceIndex });
            cellList.Add(new ScanCellAddress { CellIndex = dest.ControlCellIndex, DeviceIndex = dest.DeviceIndex });
            cellList.Add(new ScanCellAddress { CellIndex = dest.OutputCellIndex, DeviceIndex = dest.DeviceIndex });
            cellList.Add(new ScanCellAddress { CellIndex = dest.InputCellIndex, DeviceIndex = dest.DeviceIndex });

            // Step 1: Drive A low
            writeList.Add(cellAHighValue);
            writeList.Add(0);
            writeList.Add(-1);
            writeList.Add(cellBLowValue);
            writeList.Add(-1);
            writeList.Add(-1);

            // Step 2 : Drive A high to see if we read it
            writeList.Add(cellAHighValue);
            writeList.Add(1);
            writeList.Add(-1);
            writeList.Add(cellBLowValue);
            writeList.Add(-1);
            // Read slots fall on input-cell columns; counting six entries per step, the recorded
            // keys are 11, 17, 20 and 26.
            readValIdxs.Add(writeList.Count, 0);
            writeList.Add(-1);

            // Step 3: Disable A, drive B low and read it back on B
            writeList.Add(cellALowValue);
            writeList.Add(-1);
            writeList.Add(-1);
            writeList.Add(cellBHighValue);
            writeList.Add(0);
            readValIdxs.Add(writeList.Count, 1);
            writeList.Add(-1);

            // Step 4: Drive B high and read it back on A
            writeList.Add(cellALowValue);
            writeList.Add(-1);
            readValIdxs.Add(writeList.Count, 0);
            writeList.Add(-1);
            writeList.Add(cellBHighValue);
            writeList.Add(1);
            writeList.Add(-1);

            // Step 5: Disable the B driver and read back on A
            writeList.Add(cellALowValue);
            writeList.Add(-1);
            readValIdxs.Add(writeList.Count, 1);
            writeList.Add(-1);
            // B is disabled again in the last step while A's input is sampled.
            writeList.Add(cellBLowValue);
            writeList.Add(-1);
            writeList.Add(-1);
        }

        static Direction GetDirection(Testbus.CellLocation cellLoc)
        {
            // A control cell plus an output cell means a driven pin, which is WriteRead if an
            // input cell also exists.
            if (cellLoc.ControlCellIndex >= 0 && cellLoc.OutputCellIndex >= 0)
            {
                return cellLoc.InputCellIndex >= 0 ? Direction.WriteRead : Direction.Write;
            }

            // An output cell without a control cell is a plain driver, whatever its input cell.
            if (cellLoc.ControlCellIndex < 0 && cellLoc.OutputCellIndex >= 0)
            {
                return Direction.Write;
            }

            // Only a lone input cell counts as Read; a control cell without an output cell falls
            // through to None.
            if (cellLoc.ControlCellIndex < 0 && cellLoc.OutputCellIndex < 0 && cellLoc.InputCellIndex >= 0)
            {
                return Direction.Read;
            }

            return Direction.None;
        }

        void GetWriteList(string[] locationsWrite, string[] locationsRead, bool[] valuesWrite, List<ScanCellAddress> cellList, List<int> writeList)
        {
            int writeLocationsLength = locationsWrite.Length;
            int readLocationsLength = locationsRead.Length;
            for (int i = 0; i < writeLocationsLength; i++)
            {
                Testbus.CellLocation cellLoc = Testbus.GetCellLocation(locationsWrite[i]);

                // The control cell gets the opposite of DisableValue, the value that enables the
                // driver, so every written pin is actively driven.
                int disableValue = cellLoc.DisableValue == false ? 1 : 0;

                int value = valuesWrite[i] ? 1 : 0;


                // A pin without a control cell adds just its output cell, and a pin with one adds
                // the control cell and then the output cell, so one write adds one or two entries.
                if (cellLoc.ControlCellIndex < 0)
                {
                    cellList.Add(new ScanCellAddress
                    {
                        CellIndex = cellLoc.OutputCellIndex,
                        DeviceIndex = cellLoc.DeviceIndex,
                    });
                    writeList.Add(value);
                }
                else
                {
                    cellList.Add(new ScanCellAddress
                    {
                        CellIndex = cellLoc.ControlCellIndex,
                        DeviceIndex = cellLoc.DeviceIndex,
                    });
                    cellList.Add(new ScanCellAddress
                    {
                        CellIndex = cellLoc.OutputCellIndex,
                        DeviceIndex = cellLoc.DeviceIndex,
                    });
                    writeList.Add(disableValue);
                    writeList.Add(value);
                }

            }
            for (int i = 0; i < readLocationsLength; i++)
            {
                Testbus.CellLocation cellLoc = Testbus.GetCellLocation(locationsRead[i]);
                // Each read location adds its input cell with -1 after all writes, which keeps the
                // reads at the tail of the burst.
                cellList.Add(new ScanCellAddress
                {
                    CellIndex = cellLoc.InputCellIndex,
                    DeviceIndex = cellLoc.DeviceIndex,
                });
                writeList.Add(-1);
            }
        }

        bool ValidateLink(string[] locations)
        {
            return locations.Length >= 0;
        }

        #endregion Methods

        #region Properties
        /// <summary>
        /// When true, WriteReadMultiple skips its non-consecutive priming pass and its pause, and
        /// sends only the consecutive burst.
        /// </summary>
        public bool NoInitOnStart
        {
            get { return _noInitOnStart; }
            set { _noInitOnStart = value; }
        }

        /// <summary>
        /// Passed to Thread.Sleep in milliseconds, and read afresh on every call, so a change
        /// applies from the next measurement.
        /// </summary>
        public int PauseBetweenMeasurement { get => _pauseBetweenMeasurement; set => _pauseBetweenMeasurement = value; }
        #endregion
    }
}
