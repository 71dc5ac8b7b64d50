/*
 * Wraps a native scan-chain handler built over every scan chain of a test bus, and forwards its
 * settings (testbyte state, TCK frequency, debug and trace modes) to that handler through an
 * instrument provider. The constructor checks the bus, gathers one handle per chain, creates the
 * handler and registers it for reporting. Only then does it copy the bus settings, because each
 * property setter calls into the handler. Hold values are kept per chain and the chain's whole
 * list is sent again each time one is added. Dispose unregisters the handler and then releases it.
 */
using System;
using System.Collections.Generic;

namespace Lansavex
{
    public abstract class Instrument : IDisposable
    {
        /// <summary>
        /// One list per scan chain, indexed by scan chain index. Entries are only ever appended, so
        /// each call to ApplyStaticValues sends everything held so far for that chain.
        /// </summary>
        private readonly List<List<StaticValue>> _staticValues = new List<List<StaticValue>>();
        private protected Testbus Testbus;
        private protected IntPtr ScanChainHandler;
        private readonly ReportHandler _reportHandler;
        private protected readonly IInstrumentProvider InstrumentProvider;
        private protected readonly int ScanchainCount;
        private protected DebugInfoLevel _debugInfoLevel;
        private bool _testbyteEnabled;
        private int _tckFrequency;

        /// <summary>
        /// Builds the default provider and report handler from the bus's own fields, then defers to
        /// the full constructor.
        /// </summary>
        private protected Instrument(Testbus testbus)
            : this(new InstrumentProvider(testbus.lc), testbus, new ReportHandler(testbus.Reporter))
        {
        }

        private protected Instrument(IInstrumentProvider provider, Testbus testbus, ReportHandler reportHandler)
        {
            // Runs before any other use of the bus, so a null or closed bus fails before a handler
            // is created.
            if (testbus == null || testbus.IsClosed()) throw new LansavexException("Invalid testbus");
            Testbus = testbus;
            _reportHandler = reportHandler;
            InstrumentProvider = provider;

            // Only the concrete InstrumentProvider is told the runtime type; other
            // IInstrumentProvider implementations skip this step.
            if (InstrumentProvider is InstrumentProvider instrumentProvider)
                instrumentProvider.MarkType(GetType());

            ScanchainCount = testbus.GetScanchainCount();
            for (var i = 0; i < ScanchainCount; i++)
                _staticValues.Add(new List<StaticValue>());
            // Handles are stored by chain index, so position i in the array passed to the handler
            // is scan chain i.
            var scanchainHandlers = new IntPtr[ScanchainCount];
            for (var i = 0; i < ScanchainCount; i++)
                scanchainHandlers[i] = testbus.GetScanchain(i);
            ScanChainHandler = InstrumentProvider.InvokeCreateScanchainHandler(
                testbus.GetJtagManager(), ScanchainCount, scanchainHandlers);

            _reportHandler.RegisterHost("[]", ScanChainHandler);
            Reporter = testbus.Reporter;

            // These go through the property setters, so each value is also pushed to the handler.
            // They must stay after the handler is created. A bus TCK frequency of zero or less is
            // ignored by the setter, leaving the field at 0.
            TestbyteEnabled = testbus.TestbyteEnabled;
            DebugInfoLevel = testbus.DebugInfoLevel;
            TckFrequency = testbus.TckFrequency;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The handler is unregistered and released on both paths. Only the disposing path
        /// suppresses finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _reportHandler.UnregisterHost(ScanChainHandler);
            InstrumentProvider.InvokeDisposeScanchainHandler(ScanChainHandler);
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Get/Set Testbyte enable status
        /// </summary>
        public bool TestbyteEnabled
        {
            get => _testbyteEnabled;
            set
            {
                _testbyteEnabled = value;
                InstrumentProvider.InvokeScanchainHandlerSetTestbyteState(ScanChainHandler, _testbyteEnabled);
            }
        }

        /// <summary>
        /// Get/Set TCK frequency value
        /// </summary>
        public int TckFrequency
        {
            get => _tckFrequency;
            set
            {
                // Non-positive values are dropped silently. Setting 0 after 1000 leaves 1000 both
                // stored and in the handler.
                if (value <= 0)
                    return;
                _tckFrequency = value;
                InstrumentProvider.InvokeScanchainHandlerSetTckFrequency(ScanChainHandler, _tckFrequency);
            }
        }

        /// <summary>
        /// Get/Set logger
        /// </summary>
        public Reporter Reporter
        {
            // The getter is private, so callers outside this class can replace the reporter but
            // not read it back.
            private get => _reportHandler.Reporter;
            set => _reportHandler.Reporter = value;
        }

        /// <summary>
        /// Set verbose mode. Verbose mode is default mode and can be changed by QAPI user if necessary.
        /// </summary>
        public virtual DebugInfoLevel DebugInfoLevel
        {
            get => _debugInfoLevel;
            set
            {
                _debugInfoLevel = value;
                // Debug mode is off for Error, Info and Debug, and on from Trace upward. Error
                // differs from Info and Debug only in the first trace flag. The Jtag levels clear
                // the second flag, and JtagDeep also sets the last two.
                switch (value)
                {
                    case DebugInfoLevel.Error:
                        InstrumentProvider.InvokeScanchainHandlerSetDebugMode(ScanChainHandler, false);
                        InstrumentProvider.InvokeScanchainHandlerSetTraceMode(ScanChainHandler, false, true, false, false);
                        break;
                    case DebugInfoLevel.Info:
                    case DebugInfoLevel.Debug:
                        InstrumentProvider.InvokeScanchainHandlerSetDebugMode(ScanChainHandler, false);
                        InstrumentProvider.InvokeScanchainHandlerSetTraceMode(ScanChainHandler, true, true, false, false);
                        break;
                    case DebugInfoLevel.Trace:
                        InstrumentProvider.InvokeScanchainHandlerSetDebugMode(ScanChainHandler, true);
                        InstrumentProvider.InvokeScanchainHandlerSetTraceMode(ScanChainHandler, true, true, false, false);
                        break;
                    case DebugInfoLevel.Jtag:
                        InstrumentProvider.InvokeScanchainHandlerSetDebugMode(ScanChainHandler, true);
                        InstrumentProvider.InvokeScanchainHandlerSetTraceMode(ScanChainHandler, true, false, false, false);
                        break;
                    case DebugInfoLevel.JtagDeep:
                        InstrumentProvider.InvokeScanchainHandlerSetDebugMode(ScanChainHandler, true);
                        InstrumentProvider.InvokeScanchainHandlerSetTraceMode(ScanChainHandler, true, false, true, true);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Set verbose mode. Verbose mode is default mode and can be changed by QAPI user if necessary.
        /// </summary>
        public string InfoLevel
        {
            get => GetInfoLevelName(DebugInfoLevel);
            // The name goes through GetInfoLevel, so a name that matches no level sets Error
            // rather than failing.
            set => DebugInfoLevel = GetInfoLevel(value);
        }

        /// <summary>
        /// Pins one cell, found from its full location, to a fixed value and applies the chain's
        /// static values at once. With a control cell, enable true drives it to the inverse of the
        /// cell's disable value. For example, a disable value of true gives false on the control
        /// cell, and then the output gets the value. With enable false the control cell gets the
        /// disable value itself, and the output still gets the value.
        /// </summary>
        public void DefineHoldValue(string fullLocation, bool value, bool enable = true)
        {
            var cell = Testbus.GetCellLocation(fullLocation);
            var outputCellIndex = cell.OutputCellIndex;
            var controlCellIndex = cell.ControlCellIndex;
            var customCellIndex = cell.CustomCellIndex;
            var disableValue = enable ? !cell.DisableValue : cell.DisableValue;
            var scanchainIndex = cell.ScanchainIndex;
            var deviceIndex = cell.DeviceIndex;
            List<StaticValue> values;

            // Cases in order: an output cell with a control cell gives two entries, control first.
            // An output cell alone works only when enabling, and disabling it throws. A cell with
            // no output but a custom cell gives one entry. Anything else throws.
            if (outputCellIndex >= 0)
                if (controlCellIndex >= 0)
                    values = new List<StaticValue>
                    {
                        new StaticValue(deviceIndex, controlCellIndex, disableValue),
                        new StaticValue(deviceIndex, outputCellIndex, value)
                    };
                else if (enable)
                    values = new List<StaticValue>
                    {
                        new StaticValue(deviceIndex, outputCellIndex, value)
                    };
                else throw new LansavexException("Cannot parse cell");
            else if (customCellIndex >= 0)
                values = new List<StaticValue>
                {
                    new StaticValue(deviceIndex, customCellIndex, value)
                };
            else throw new LansavexException("Cannot parse cell");

            // The new entries are appended after any earlier ones for the same cell, so the whole
            // list is sent again in insertion order.
            _staticValues[scanchainIndex].AddRange(values);
            ApplyStaticValues(scanchainIndex);
        }

        /// <summary>
        /// Compares using the current culture and ignores case. There is no branch for the Error
        /// name, because Error is the default for any string that matches no other name.
        /// </summary>
        internal static DebugInfoLevel GetInfoLevel(string value)
        {
            var result = DebugInfoLevel.Error;
            if (string.Equals(value, DebugLevelsNames.Info, StringComparison.CurrentCultureIgnoreCase))
                result = DebugInfoLevel.Info;
            else if (string.Equals(value, DebugLevelsNames.Debug, StringComparison.CurrentCultureIgnoreCase))
                result = DebugInfoLevel.Debug;
            else if (string.Equals(value, DebugLevelsNames.Trace, StringComparison.CurrentCultureIgnoreCase))
                result = DebugInfoLevel.Trace;
            else if (string.Equals(value, DebugLevelsNames.Jtag, StringComparison.CurrentCultureIgnoreCase))
                result = DebugInfoLevel.Jtag;
            else if (string.Equals(value, DebugLevelsNames.JtagDeep, StringComparison.CurrentCultureIgnoreCase))
                result = DebugInfoLevel.JtagDeep;
            return result;
        }

        internal static string GetInfoLevelName(DebugInfoLevel value)
        {
            string result;
            switch (value)
            {
                case DebugInfoLevel.Error:
                    result = DebugLevelsNames.Error;
                    break;
                case DebugInfoLevel.Info:
                    result = DebugLevelsNames.Info;
                    break;
                case DebugInfoLevel.Debug:
                    result = DebugLevelsNames.Debug;
                    break;
                case DebugInfoLevel.Trace:
                    result = DebugLevelsNames.Trace;
                    break;
                case DebugInfoLevel.Jtag:
                    result = DebugLevelsNames.Jtag;
                    break;
                case DebugInfoLevel.JtagDeep:
                    result = DebugLevelsNames.JtagDeep;
                    break;
                // Values outside the known cases report the Error name rather than throwing,
                // unlike the DebugInfoLevel setter.
                default:
                    result = DebugLevelsNames.Error;
                    break;
            }

            return result;
        }

        private protected void ReportInfo(string msg)
        {
            Report(DebugInfoLevel.Info, msg);
        }

        private protected void ReportError(string msg)
        {
            Report(DebugInfoLevel.Error, msg);
        }

        /// <summary>
        /// Skips the level check but still tags the message as Info.
        /// </summary>
        private protected void ReportAlways(string msg)
        {
            ReportInternal(DebugInfoLevel.Info, msg);
        }

        private protected void Report(DebugInfoLevel minLevel, string msg)
        {
            // A message is sent only when the configured level compares greater than or equal to
            // minLevel, so the order of the enum's values decides what passes.
            if (DebugInfoLevel >= minLevel)
            {
                ReportInternal(minLevel, msg);
            }
        }

        private void ReportInternal(DebugInfoLevel level, string msg)
        {
            // The runtime type name of the derived instrument is used as the source. Error
            // messages carry code 512 and all others 0.
            _reportHandler.Reporter.Report(this.GetType().Name, level == DebugInfoLevel.Error ? 512 : 0, msg);
        }

        private void ApplyStaticValues(int scanchainIdx)
        {
            // This stops only when there are no chains at all. A chain whose list is empty simply
            // sends nothing.
            if (_staticValues.Count == 0)
                return;

            foreach (StaticValue val in _staticValues[scanchainIdx])
            {
                InstrumentProvider.InvokeScanchainHandlerSetStaticValue(ScanChainHandler, scanchainIdx, val.DeviceIndex, val.CellIndex, val.Value);
            }
        }
    }

    /// <summary>
    /// Pairs a device index with a cell index within that device.
    /// </summary>
    internal struct ScanCellAddress
    {
        public int DeviceIndex { get; set; }
        public int CellIndex { get; set; }
    }

    /// <summary>
    /// An immutable hold value for one cell. Its scan chain is set by which list in _staticValues
    /// holds it, not by a field.
    /// </summary>
    class StaticValue
    {
        public int DeviceIndex { get; private set; }
        public int CellIndex { get; private set; }
        public bool Value { get; private set; }

        public StaticValue(int deviceIdx, int cellIdx, bool value)
        {
            DeviceIndex = deviceIdx;
            CellIndex = cellIdx;
            Value = value;
        }
    }
}
