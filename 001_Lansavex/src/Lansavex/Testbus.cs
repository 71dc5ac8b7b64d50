/*
 * Builds JTAG scanchains through an ITestbusProvider and resolves text locations into scanchain,
 * device and cell indexes on them. The constructor turns each string array of device names or IR
 * lengths, each optionally carrying an alias, into a native scanchain handle. It then registers
 * every controller TAP with a JTAG manager and creates one checker per scanchain.
 * GetDeviceLocation, GetCellLocation and GetInstrumentLocator turn location strings into the
 * nested DeviceLocation types, which DefineHoldValue and callers outside this class use. The
 * instance owns the native scanchain, checker and JTAG manager handles, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Lansavex.Properties;


namespace Lansavex
{
    /// <summary>
    /// Holds the scanchains in two parallel forms: readable names in _scanchains and native handles
    /// in Scanchains. Both use the same scanchain and device indexes, and checkers are kept in a
    /// third list with the same scanchain index.
    /// </summary>
    public class Testbus : IDisposable
    {
        /// <summary>
        /// Source id given to Reporter when CreateScanchains reports a device name that the device
        /// library does not know.
        /// </summary>
        private static readonly String REPORTER_SRC_ID = "TESTBUS";

        /// <summary>
        /// Maps an upper-cased alias to the device it names. CreateScanchains fills it through
        /// AddDeviceAlias, which rejects a duplicate alias, and GetDeviceLocation checks it before
        /// the index syntax.
        /// </summary>
        private readonly Dictionary<String, DeviceLocation> _aliases;
        private readonly ITestbusProvider _provider;
        private IntPtr _jtagManager;
        private readonly TestbusController _testbusController;
        /// <summary>
        /// One checker per scanchain, in scanchain order. CheckInternal reports a checker's
        /// position in this list as the failing scanchain index, so the order must match
        /// Scanchains.
        /// </summary>
        private readonly List<IntPtr> _testbusCheckerPtrList;
        /// <summary>
        /// Readable device names, indexed [scanchain][device]. For an SoC device it holds every TAP
        /// name the provider reports, so its device indexes match the native positions.
        /// GetScanchainCount, GetDeviceCount and GetDeviceName read it.
        /// </summary>
        private readonly String[][] _scanchains;
        /// <summary>
        /// Native scanchain handles with the same indexes as _scanchains. Dispose sets an entry to
        /// IntPtr.Zero after releasing it.
        /// </summary>
        private readonly List<IntPtr> Scanchains;
        /// <summary>
        /// The key is the SoC location that carries the requested name. The value is every location
        /// added for that SoC, or an empty list when the provider added a single entry. Any entry
        /// here makes ParseDeviceLocation refuse the scanchain/device index syntax.
        /// </summary>
        private readonly IDictionary<DeviceLocation, IList<DeviceLocation>> _socDevices;
        private readonly HashSet<DeviceLocation> _socTaps;

        /// <summary>
        /// Closes handle to underlying physical device. When device is closed
        /// you can plug it to another computer.
        /// </summary>
        public void Close()
        {
            // Native handles are released first and the controller is closed after that, so
            // IsClosed reports true from then on.
            Dispose(true);
            _testbusController.Close();
        }

        /// <summary>
        /// Disposes the testbus and internal unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases scanchains, then checkers, then the JTAG manager, and zeroes each handle after
        /// release so that a second call skips it. The native release happens whatever the flag is;
        /// the flag only decides whether finalization is suppressed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            for (var i = 0; i < Scanchains.Count; i++)
            {
                if (Scanchains[i] != IntPtr.Zero)
                {
                    _provider.InvokeDisposeScanchain(Scanchains[i]);
                    Scanchains[i] = IntPtr.Zero;
                }
            }
            for (var i = 0; i < _testbusCheckerPtrList.Count; i++)
            {
                if (_testbusCheckerPtrList[i] != IntPtr.Zero)
                {
                    _provider.InvokeDisposeTestbusChecker(_testbusCheckerPtrList[i]);
                    _testbusCheckerPtrList[i] = IntPtr.Zero;
                }
            }
            if (_jtagManager != IntPtr.Zero)
            {
                _provider.InvokeDisposeJtagManager(_jtagManager);
                _jtagManager = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #region Parameters
        internal A.A lc { get; }

        public Reporter Reporter { get; set; }

        public String IpLibrary { get; set; }

        public String SocLibrary { get; set; }

        /// <summary>
        /// Has no storage of its own: it converts between the level name and DebugInfoLevel through
        /// Instrument.
        /// </summary>
        public String InfoLevel { get { return Instrument.GetInfoLevelName(DebugInfoLevel); } set { DebugInfoLevel = Instrument.GetInfoLevel(value); } }

        public DebugInfoLevel DebugInfoLevel { get; set; }

        public Boolean TestbyteEnabled { get; set; }

        /// <summary>
        /// Passed to every checker on each pass of CheckInternal. The constructor sets the default
        /// value.
        /// </summary>
        public int TckFrequency { get; set; }

        #endregion

        /// <summary>
        /// Gets a value indicating whether this instance is closed.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is closed; otherwise, <c>false</c>.
        /// </returns>
        public Boolean IsClosed()
        {
            return _testbusController.IsClosed();
        }

        #region Operations

        /// <summary>
        /// Resolves the location to cell indexes, where -1 means absent, and writes static values
        /// to one scanchain. With an output cell and a control cell, the control cell gets the
        /// enable value and the output cell gets value. An output cell alone is allowed only when
        /// enable is true. With no output cell the custom cell gets value and enable is ignored.
        /// Any other combination throws.
        /// </summary>
        public void DefineHoldValue(String fullLocation, Boolean value, Boolean enable = true)
        {
            // Groups the values by scanchain index because that is the shape ApplyStaticValues
            // takes.
            var statics = new Dictionary<int, List<StaticValue>>();
            var cellLocation = GetCellLocation(fullLocation);
            int cellIndex = cellLocation.OutputCellIndex;
            int controlCellIndex = cellLocation.ControlCellIndex;
            int customCellIndex = cellLocation.CustomCellIndex;
            // Example: with DisableValue true, enable=true writes false to the control cell and
            // enable=false writes true.
            Boolean cellValue = enable ? !cellLocation.DisableValue : cellLocation.DisableValue;
            int scanchainIndex = cellLocation.ScanchainIndex;
            int deviceIndex = cellLocation.DeviceIndex;

            List<StaticValue> cellValues;
            if (cellIndex >= 0)
            {
                if (controlCellIndex >= 0)
                {
                    cellValues = new List<StaticValue> { new StaticValue(deviceIndex, controlCellIndex, cellValue), new StaticValue(deviceIndex, cellIndex, value) };
                }
                else
                {
                    if (enable)
                    {
                        cellValues = new List<StaticValue> { new StaticValue(deviceIndex, cellIndex, value) };
                    }
                    else
                    {
                        throw new LansavexException("Cannot parse cell");
                    }
                }
            }
            else
            {
                if (customCellIndex >= 0)
                {
                    cellValues = new List<StaticValue> { new StaticValue(deviceIndex, customCellIndex, value) };
                }
                else
                {
                    throw new LansavexException("Cannot parse cell");
                }
            }

            if (statics.ContainsKey(scanchainIndex))
            {
                statics[scanchainIndex].AddRange(cellValues);
            }
            else
            {
                statics.Add(scanchainIndex, cellValues);
            }

            ApplyStaticValues(statics);
        }

        /// <summary>
        /// Runs one pass over all checkers.
        /// </summary>
        public Boolean Check()
        {
            return Check(1);
        }

        /// <summary>
        /// Repeats the pass count times and returns false at the first failing checker.
        /// </summary>
        public Boolean Check(Int32 count)
        {
            int failedScanchainIdx;
            return CheckInternal(count, out failedScanchainIdx);
        }

        public Boolean Check(out String failureInfo)
        {
            return Check(1, out failureInfo);
        }

        /// <summary>
        /// failureInfo stays empty on success. On failure the text comes from the checker that
        /// failed, and it is prefixed with a 1-based scanchain number when there is more than one
        /// scanchain. Example: a failure at index 1 gives "Scanchain 2 failed\n" followed by the
        /// text.
        /// </summary>
        public Boolean Check(Int32 count, out String failureInfo)
        {
            failureInfo = "";
            int failedScanchainIdx;
            var result = CheckInternal(count, out failedScanchainIdx);
            if (result)
            {
                return true;
            }
            _provider.InvokeTestbusGetFailureInfoText(_testbusCheckerPtrList[failedScanchainIdx], out failureInfo);
            if (GetScanchainCount() > 1)
            {
                failureInfo = "Scanchain " + (failedScanchainIdx + 1) + " failed\n" + failureInfo;
            }
            return false;
        }

        /// <summary>
        /// Each pass calls the checkers in list order and stops at the first false result, leaving
        /// the index at that checker's position. On success the index is -1. A count of zero or
        /// less, or an empty checker list, returns true with -1.
        /// </summary>
        private Boolean CheckInternal(int count, out int failedScanchainIndex)
        {
            for (var i = 0; i < count; i++)
            {
                // Reset on each pass so that the counter always starts at the first checker.
                failedScanchainIndex = 0;
                foreach (var ptr in _testbusCheckerPtrList)
                {
                    var result = _provider.InvokeTestbusCheck(ptr, TckFrequency);
                    if (!result)
                    {
                        return false;
                    }
                    failedScanchainIndex++;
                }
            }
            failedScanchainIndex = -1;
            return true;
        }

        /// <summary>
        /// Static; it uses its own new TestbusProvider, so no Testbus instance is needed.
        /// CreateScanchains adds its result to the unknown-device report.
        /// </summary>
        public static void FindSimilarDevices(String deviceName, out String similarDevices)
        {
            var provider = new TestbusProvider();
            provider.InvokeDeviceLibraryFindSimilarDevices(deviceName, out similarDevices);
        }

        /// <summary>
        /// Each device name is followed by ", " and each scanchain ends with ";". Example:
        /// {{"A","B"},{"C"}} gives "A, B, ;C, ;".
        /// </summary>
        public override String ToString()
        {
            return ToString(_scanchains);
        }

        #endregion

        #region Internal API

        /// <summary>
        /// The device comes from the full location, and the form of the cell part picks the result.
        /// An instrument-index prefix gives a locator that is already resolved. A leading digit
        /// gives a type index. Anything else is a pin name: a port name is first converted to a pin
        /// through the provider unless the pin prefix is present, and that prefix is then trimmed.
        /// </summary>
        internal InstrumentLocator GetInstrumentLocator(String location)
        {
            var locationUpper = location.ToUpper();
            var deviceLocation = GetDeviceLocationByFullLocation(locationUpper);
            var cellLocation = ParseCellLocation(location);

            if (cellLocation.StartsWith(Prefixes.InstrumentIndex))
            {
                // TrimStart with a char array removes every leading character found in the prefix
                // set, not the prefix string once.
                return InstrumentLocator.ConstructResolvedInstrumentLocator(deviceLocation,
                    Int32.Parse(cellLocation.TrimStart(Prefixes.InstrumentIndex.ToCharArray()))
                );
            }

            if (cellLocation.Length > 0 && char.IsDigit(cellLocation[0]))
            {
                return new InstrumentLocator(deviceLocation, Int32.Parse(cellLocation));
            }

            var pinName = cellLocation;
            if (!cellLocation.StartsWith(Prefixes.PinNumber))
            {
                _provider.InvokeScanchainDeviceGetPinNameByPort(Scanchains[deviceLocation.ScanchainIndex], deviceLocation.DeviceIndex, cellLocation, out pinName);
            }
            return new InstrumentLocator(deviceLocation, pinName.TrimStart(Prefixes.PinNumber.ToCharArray()));
        }

        /// <summary>
        /// The device is taken from the first entry only. Every entry keeps just its cell part with
        /// pin-prefix characters trimmed, and no port-to-pin conversion is done here.
        /// </summary>
        internal InstrumentLocator GetInstrumentLocator(String[] locations)
        {
            var locationUpper = locations[0].ToUpper();
            var deviceLocation = GetDeviceLocationByFullLocation(locationUpper);

            var cellLocations = new string[locations.Length];
            for (var i = 0; i < locations.Length; i++)
            {
                cellLocations[i] = ParseCellLocation(locations[i])
                    .TrimStart(Prefixes.PinNumber.ToCharArray());
            }

            return new InstrumentLocator(deviceLocation, cellLocations);
        }

        /// <summary>
        /// Takes a device location only, without a cell part. After the rule check an alias match
        /// wins; otherwise the scanchain/device index syntax is parsed. Anything else throws.
        /// </summary>
        internal DeviceLocation GetDeviceLocation(String location)
        {
            var locationUpper = location.ToUpper();

            if (!Validate(locationUpper, Rules.DeviceLocation))
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
            }

            if (_aliases != null && _aliases.ContainsKey(locationUpper))
            {
                return GetDeviceByAlias(locationUpper);
            }
            
            if (locationUpper.Contains(Splitters.DeviceLocation))
            {
                return ParseDeviceLocation(locationUpper);
            }
            
            throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
        }

        /// <summary>
        /// The device part comes before the cell splitter. A location without the splitter is
        /// accepted only when the testbus has exactly one scanchain with one device, and it then
        /// resolves to DeviceLocation.Zero.
        /// </summary>
        internal DeviceLocation GetDeviceLocationByFullLocation(String location)
        {
            var locationUpper = location.ToUpper();

            if (!Validate(locationUpper, Rules.FullLocation))
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
            }

            DeviceLocation deviceLocation;
            if (locationUpper.Contains(Splitters.CellLocation))
            {
                // RemoveEmptyEntries drops empty pieces, so locations[0] is the first non-empty
                // piece even when the string starts with the splitter.
                var locations = locationUpper.Split(Splitters.CellLocation.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                deviceLocation = GetDeviceLocation(locations[0]);
            }
            else if (IsSingleDevice())
            {
                deviceLocation = DeviceLocation.Zero;
            }
            else
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
            }

            return deviceLocation;
        }

        /// <summary>
        /// Works like GetDeviceLocationByFullLocation but also returns the part after the splitter.
        /// In the single-device case the target is the whole location exactly as passed in, without
        /// upper-casing.
        /// </summary>
        internal void GetDeviceAndTargetByFullLocation(string location, out DeviceLocation deviceLocation, out string targetLocation)
        {
            var locationUpper = location.ToUpper();

            if (!Validate(locationUpper, Rules.FullLocation))
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
            }

            if (locationUpper.Contains(Splitters.CellLocation))
            {
                var locations = locationUpper.Split(Splitters.CellLocation.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                deviceLocation = GetDeviceLocation(locations[0]);
                targetLocation = locations[1];
            }
            else if (IsSingleDevice())
            {
                deviceLocation = DeviceLocation.Zero;
                targetLocation = location;
            }
            else
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + location + "\"");
            }
        }

        /// <summary>
        /// Validates the full location, resolves the device, and asks the provider for the cell
        /// indexes of the cell part. The result is a new CellLocation that carries those indexes.
        /// </summary>
        internal CellLocation GetCellLocation(String loc)
        {
            var locationUpper = loc.ToUpper();
            if (!Validate(locationUpper, Rules.FullLocation))
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + locationUpper + "\"");
            }

            var deviceLocation = GetDeviceLocationByFullLocation(locationUpper);
            var cell = GetCell(ParseCellLocation(locationUpper), deviceLocation);
            var scanchainIndex = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;
            
            return new CellLocation(new DeviceLocation(scanchainIndex, deviceIndex), cell);
        }

        /// <summary>
        /// The default device is used when the string has no cell splitter. The cell part is still
        /// validated inside GetCell.
        /// </summary>
        internal CellLocation GetCellLocation(String location, DeviceLocation defaultDeviceLocation)
        {
            DeviceLocation deviceLocation;
            if (CheckLocationContainsDevice(location))
            {
                deviceLocation = GetDeviceLocationByFullLocation(location);
            }
            else
            {
                deviceLocation = defaultDeviceLocation;
            }

            var cell = GetCell(ParseCellLocation(location), deviceLocation);

            return new CellLocation(deviceLocation, cell);
        }


        /// <summary>
        /// The native call fills the buffer and returns the size it needs. When that size exceeds
        /// the capacity, the buffer grows to that size and the call is repeated. Example: capacity
        /// 64 and a returned size of 100 leads to a second call with capacity 100.
        /// </summary>
        internal string GetPinNameByCell(string location, int cell)
        {
            var deviceLocation = GetDeviceLocation(location);
            var scanchain = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;
            
            var scanchainPtr = Scanchains[scanchain];
            var pinName = new StringBuilder(64);
            var size = _provider.InvokeScanchainDeviceGetPinNameByCell(scanchainPtr, deviceIndex, cell, pinName, (uint)pinName.Capacity);
            if (pinName.Capacity < size)
            {
                // The StringBuilder does not have enough capacity. The required size is returned.
                pinName.Capacity = size;
                _provider.InvokeScanchainDeviceGetPinNameByCell(scanchainPtr, deviceIndex, cell, pinName, (uint)pinName.Capacity);
            }
            return pinName.ToString();
        }

        /// <summary>
        /// Uses the same grow-and-retry buffer handling as GetPinNameByCell.
        /// </summary>
        internal string GetPortNameByCell(string location, int cell)
        {
            var deviceLocation = GetDeviceLocation(location);
            var scanchain = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;

            var scanchainPtr = Scanchains[scanchain];
            var portName = new StringBuilder(64);
            var size = _provider.InvokeScanchainDeviceGetPortNameByCell(scanchainPtr, deviceIndex, cell, portName, (uint)portName.Capacity);
            if (portName.Capacity < size)
            {
                // The StringBuilder does not have enough capacity. The required size is returned.
                portName.Capacity = size;
                _provider.InvokeScanchainDeviceGetPortNameByCell(scanchainPtr, deviceIndex, cell, portName, (uint)portName.Capacity);
            }
            return portName.ToString();
        }

        /// <summary>
        /// location is a device location (an alias or index syntax), not a full location with a
        /// cell part.
        /// </summary>
        internal string GetPinNameByPort(string location, string port)
        {
            var deviceLocation = GetDeviceLocation(location);
            var scanchain = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;

            var scanchainPtr = Scanchains[scanchain];
            string pinName;
            _provider.InvokeScanchainDeviceGetPinNameByPort(scanchainPtr, deviceIndex, port, out pinName);
            return pinName;
        }

        internal string GetPortNameByPin(string location, string pin)
        {
            var deviceLocation = GetDeviceLocation(location);
            var scanchain = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;

            var scanchainPtr = Scanchains[scanchain];
            string portName;
            _provider.InvokeScanchainDeviceGetPortNameByPin(scanchainPtr, deviceIndex, pin, out portName);
            return portName;
        }


        internal MgtLocation GetMgtLocation(String location)
        {
            return new MgtLocation(0, 0, "0:0");
        }

        internal int GetScanchainCount()
        {
            return _scanchains.Length;
        }

        /// <summary>
        /// Throws LansavexException when the index is not below the number of scanchains.
        /// </summary>
        internal int GetDeviceCount(int scanchainIndex)
        {
            if (scanchainIndex < _scanchains.Length)
            {
                return _scanchains[scanchainIndex].Length;
            }
            throw new LansavexException("scanchain index invalid");
        }

        internal IntPtr GetScanchain(int scanchainIndex)
        {
            if (scanchainIndex < Scanchains.Count)
            {
                return Scanchains[scanchainIndex];
            }
            throw new LansavexException("Incorrect scanchain index");
        }

        internal IntPtr GetJtagManager()
        {
            return _jtagManager;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Treats the array as a single scanchain.
        /// </summary>
        public Testbus(String[] devices, TestbusController testbusController)
            : this(new [] {devices}, testbusController)
        {
        }

        public Testbus(String[][] scanchains, TestbusController testbusController)
            :this(new TestbusProvider(), scanchains, testbusController)
        {
        }

        /// <summary>
        /// The order of steps matters. The alias and SoC collections must exist before
        /// CreateScanchains fills them. Reporter must be set before it, because unknown devices are
        /// reported there. The JTAG manager must exist before GetCheckers, which passes it to every
        /// checker. A controller with fewer TAPs than scanchains is rejected up front.
        /// </summary>
        internal Testbus(ITestbusProvider provider, String[][] scanchains, TestbusController testbusController)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("No testbus provider");
            }
            if (testbusController.IsClosed())
            {
                throw new LansavexException("Testbus controller is closed");
            }
            if (testbusController.TapCount < scanchains.Length)
            {
                throw new LansavexException("Number of scanchains exceeds TAP count");
            }
            
            // Messages logged during construction go to the console even if the caller later
            // assigns another Reporter.
            this.Reporter = new ConsoleReporter();
            var runtimeAssembly = Assembly.GetExecutingAssembly();

            Reporter.Report(Constants.ReporterSrcIdGlobal, 0, "QI Runtime [version: " + runtimeAssembly.GetName().Version + "]");
            Reporter.Report(Constants.ReporterSrcIdGlobal, 0, runtimeAssembly.Location + "\n");

            Boolean isEvaluationEdition = false;
            Boolean isStudentEdition = false;

            // Both values come back from the provider. The evaluation flag is then passed to the
            // lc object.
            provider.InvokeGetEditionInfo(out isEvaluationEdition, out isStudentEdition);


            //Handle to license and related components
            lc = new A.A((isError, msg) => Reporter.Report(A.A.fx, isError ? 512 : 0, msg), isEvaluationEdition);

            { lc.gb(dlbMask => provider.InvokeDeviceLibraryInit(dlbMask), (cpId, cpIds) => provider.InvokeSetLansavexHostGlobals(cpId, cpIds)); }
            
            _aliases = new Dictionary<String, DeviceLocation>();
            _provider = provider;
            _socDevices = new Dictionary<DeviceLocation, IList<DeviceLocation>>();
            _socTaps = new HashSet<DeviceLocation>(); // Set of TAPs in FPGA-SoC which are by default disabled and "invisible" (not present in the scanchain info)

            // Out parameters allow the readonly fields to be assigned here. On failure
            // CreateScanchains has already released the handles it created.
            CreateScanchains(scanchains, out _scanchains, out Scanchains);
        
            _testbusController = testbusController;
            _jtagManager = provider.InvokeCreateJtagManager();

            // Registers every TAP of the controller under its index, even when fewer scanchains
            // were given.
            for (var i = 0; i < testbusController.TapCount; i++)
            {
                provider.InvokeJtagManagerAddDriverTap(_jtagManager, testbusController.GetDriverObject(), i);
            }

            // Must run after CreateScanchains and the JTAG manager creation, because checker i is
            // built from scanchain i and the shared manager.
            _testbusCheckerPtrList = GetCheckers(Scanchains);

            SocLibrary = Names.SocLibrary;
            TestbyteEnabled = Constants.DefaultTestbyteState;
            DebugInfoLevel = Constants.DefaultInfoLevel;
            TckFrequency = Constants.DefaultTckFrequency;
        }

        /// <summary>
        /// GetScanchain throws for an index with no scanchain, so bad input stops before the
        /// provider is called.
        /// </summary>
        private void ApplyStaticValues(Dictionary<int, List<StaticValue>> staticValues)
        {
            foreach (var scanchainIndex in staticValues.Keys)
            {
                foreach (var staticValue in staticValues[scanchainIndex])
                {
                    _provider.InvokeScanchainDeviceSetStaticValue(GetScanchain(scanchainIndex), staticValue.DeviceIndex, staticValue.CellIndex, staticValue.Value);
                }
            }
        }

        /// <summary>
        /// Checker i is created with scanchain i, the shared JTAG manager and i itself. This keeps
        /// checker positions equal to scanchain indexes.
        /// </summary>
        private List<IntPtr> GetCheckers(ICollection<IntPtr> scanchainList)
        {
            var checkers = new List<IntPtr>();
            for (var i = 0; i < scanchainList.Count; i++)
            {
                checkers.Add(_provider.InvokeCreateTestbusChecker(GetScanchain(i), _jtagManager, i));
            }
            return checkers;
        }

        /// <summary>
        /// deviceIndex counts native positions within a scanchain, so an SoC that adds N TAPs takes
        /// N indexes, and the readable list grows by the same N. On any exception every handle
        /// created so far is released and the error is wrapped.
        /// </summary>
        private void CreateScanchains(IEnumerable<String[]> scanchainList, out String[][] targetScanchains, out List<IntPtr> scanchainPtrList)
        {
            var scanchainIndex = 0;
            var scanchains = new List<List<String>>();
            scanchainPtrList = new List<IntPtr>();
            try
            {
                foreach (var scanchain in scanchainList)
                {
                    var deviceIndex = 0;
                    var scanchainPtr = _provider.InvokeCreateScanchain();
                    scanchainPtrList.Add(scanchainPtr);
                    var scanchainHuman = new List<String>();
                    scanchains.Add(scanchainHuman);
                    foreach (var device in scanchain)
                    {
                        int irLength;
                        String deviceName, deviceAlias;
                        ParseDeviceNameAndAlias(device, out deviceName, out deviceAlias);
                        // A purely numeric entry such as "8" adds a device with IR length 8, and
                        // the readable name is "8".
                        if (Int32.TryParse(deviceName, out irLength))
                        {
                            _provider.InvokeScanchainAddDeviceByIrLength(scanchainPtr, irLength);
                            scanchainHuman.Add(deviceName);
                            AddDeviceAlias(deviceName, deviceAlias, new DeviceLocation(scanchainIndex, deviceIndex));
                            deviceIndex++;
                        }
                        else
                        {
                            Boolean deviceExists;
                            _provider.InvokeDeviceLibraryCheckDeviceExists(deviceName, out deviceExists);
                            if (!deviceExists)
                            {
                                String similarDeviceUnitsString;
                                FindSimilarDevices(deviceName, out similarDeviceUnitsString);
                                Reporter.Report(REPORTER_SRC_ID, 512, "Unable to find device in the library: " + deviceName.ToLower() + similarDeviceUnitsString);
                                // This exception is caught below and wrapped in "Cannot create
                                // testbus".
                                throw new LansavexException("Unknown device: '" + deviceName + "'. Try Testbus.FindSimilarDevices() function to search for the correct name of device");
                            }

                            Boolean isSoc;
                            _provider.InvokeDeviceLibraryCheckDeviceSoc(deviceName, out isSoc);

                            if (isSoc) 
                            {
                                int socIrLength; Boolean isSocMain;
                                _provider.InvokeScanchainAddSocDeviceByName(scanchainPtr, deviceName, out socIrLength, out isSocMain);
                                // The loop adds one location for each count the provider returns.
                                // The entry whose name matches the requested name, ignoring case,
                                // gets the alias and becomes the _socDevices key. All the others
                                // go into _socTaps. Every entry shares one list object, so the
                                // key's list ends up holding all of them.
                                if (socIrLength > 0)
                                {
                                    var multiLocations = new List<DeviceLocation>();
                                    for (var i = 0; i < socIrLength; i++)
                                    {
                                        String name;
                                        _provider.InvokeScanchainDeviceGetName(scanchainPtr, deviceIndex, out name);
                                        var deviceLocation = new DeviceLocation(scanchainIndex, deviceIndex);
                                        multiLocations.Add(deviceLocation);
                                        scanchainHuman.Add(name);

                                        if (deviceName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            AddDeviceAlias(deviceName, deviceAlias, new DeviceLocation(scanchainIndex, deviceIndex));
                                            _socDevices.Add(deviceLocation, multiLocations);
                                        }
                                        else
                                            _socTaps.Add(deviceLocation);

                                        deviceIndex++;
                                    }
                                }
                                else
                                {
                                    // The provider added a single entry. It is recorded with an
                                    // empty TAP list and is also marked in _socTaps only when
                                    // isSocMain is true.
                                    var deviceLocation = new DeviceLocation(scanchainIndex, deviceIndex);
                                    _socDevices.Add(deviceLocation, new List<DeviceLocation>());
                                    if (isSocMain)
                                        _socTaps.Add(deviceLocation);

                                    scanchainHuman.Add(deviceName);
                                    AddDeviceAlias(deviceName, deviceAlias, new DeviceLocation(scanchainIndex, deviceIndex));
                                    deviceIndex++;
                                }
                            }
                            else
                            {
                                _provider.InvokeScanchainAddDeviceByName(scanchainPtr, deviceName);
                                scanchainHuman.Add(deviceName);
                                AddDeviceAlias(deviceName, deviceAlias, new DeviceLocation(scanchainIndex, deviceIndex));
                                deviceIndex++;
                            }
                        }
                    }
                    scanchainIndex++;
                }

                targetScanchains = new String[scanchains.Count][];
                for (var i = 0; i < targetScanchains.Length; i++)
                {
                    targetScanchains[i] = scanchains[i].ToArray();
                }
            }
            catch (Exception ex)
            {
                // Releases every native scanchain created before the failure.
                scanchainPtrList.ForEach(_provider.InvokeDisposeScanchain);
                throw new LansavexException("Cannot create testbus", ex);
            }
        }

        /// <summary>
        /// "alias&lt;splitter&gt;name" is split on the splitter's characters and only the first two
        /// pieces are used; both are upper-cased. Without the splitter the alias is empty. An empty
        /// name, or an empty alias when the splitter is present, throws.
        /// </summary>
        private void ParseDeviceNameAndAlias(String device, out String name, out String alias)
        {
            if (!device.Contains(Splitters.DeviceAlias))
            {
                name = device.ToUpper();
                alias = "";
            }
            else
            {
                var splitter = Splitters.DeviceAlias; //To resolve cs0219 warning.
                var split = device.Split(splitter.ToCharArray());
                alias = split[0].ToUpper();
                name = split[1].ToUpper();

                if (alias == String.Empty)
                {
                    throw new LansavexException(Resources.LocationNameError);
                }
            }

            if (name == String.Empty)
            {
                throw new LansavexException(Resources.LocationNameError);
            }
        }

        /// <summary>
        /// An empty alias means none was given. A repeated alias throws, so every alias names
        /// exactly one device.
        /// </summary>
        private void AddDeviceAlias(String name, String alias, DeviceLocation deviceLocation)
        {
            if (alias.Length > 0)
            {
                if (_aliases.ContainsKey(alias))
                {
                    throw new LansavexException(Resources.DuplicateAliasError + " -> \"" + alias + "\"");
                }
                _aliases.Add(alias, deviceLocation);
            }
        }

        #endregion
        
        private Boolean CheckLocationContainsDevice(String location)
        {
            return location.Contains(Splitters.CellLocation);
        }

        internal Boolean Validate(String argument, String rule)
        {
            return Regex.IsMatch(argument, rule);
        }

        /// <summary>
        /// A single scanchain holding a single device is the only case where a location may leave
        /// out its device part.
        /// </summary>
        internal Boolean IsSingleDevice()
        {
            return (GetScanchainCount() == 1) && (GetDeviceCount(0) == 1);
        }

        private DeviceLocation GetDeviceByAlias(String alias)
        {
            var location = _aliases[alias.ToUpper()];
            return location;
        }

        internal String GetDeviceName(DeviceLocation location)
        {
            return _scanchains[location.ScanchainIndex][location.DeviceIndex];     
        }

        internal Boolean IsSocDevice(DeviceLocation location)
        {
            return _socDevices.ContainsKey(location); 
        }

        internal Boolean IsSocTap(DeviceLocation location)
        {
            return _socTaps.Contains(location);
        }

        internal Boolean HasEmbeddedTaps(DeviceLocation location)
        {
            return _socDevices.ContainsKey(location) && _socDevices[location].Count > 0;
        }

        internal IList<DeviceLocation> GetEmbeddedTaps(DeviceLocation location)
        {
            return _socDevices[location];
        }


        /// <summary>
        /// Without the splitter the whole string is the cell part. Otherwise the second non-empty
        /// piece is returned.
        /// </summary>
        private String ParseCellLocation(String location)
        {
            var splitter = Splitters.CellLocation;
            if (!location.Contains(splitter))
            {
                return location;
            }
            return location.Split(splitter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
        }

        /// <summary>
        /// An empty scanchain part means scanchain 0. The syntax is refused while any SoC device is
        /// registered, because device indexes then include the SoC's extra TAP entries.
        /// </summary>
        private DeviceLocation ParseDeviceLocation(String devLoc)
        {
            var splitter = Splitters.DeviceLocation;
            if (!devLoc.Contains(splitter))
            {
                throw new LansavexException("Unable to parse device location");
            }
            if (_socDevices.Count > 0)
            {
                throw new LansavexException("<scanchain>@<device> (" + devLoc + ") syntax cannot be used in testbus that contains FPGA-SoC devices. Use aliases! ");
            }

            var indexes = devLoc.Split(splitter.ToCharArray());
            var scanchainIndex = indexes[0] == String.Empty ? 0 : Int32.Parse(indexes[0]);
            var deviceIndex = Int32.Parse(indexes[1]);
         
            return new DeviceLocation(scanchainIndex, deviceIndex);
        }

        /// <summary>
        /// After validating the cell part and the scanchain index, the prefix decides the lookup. A
        /// pin prefix anywhere in the string means a pin (the prefix is trimmed first). Otherwise a
        /// cell prefix means a custom cell index. Anything else is looked up as a port name.
        /// </summary>
        private Cell GetCell(String cellLocation, DeviceLocation deviceLocation)
        {
            if (!Validate(cellLocation, Rules.CellLocation))
            {
                throw new LansavexException(Resources.LocationNameError + " -> \"" + cellLocation + "\"");
            }

            var scanchainIndex = deviceLocation.ScanchainIndex;
            var deviceIndex = deviceLocation.DeviceIndex;

            if (scanchainIndex >= Scanchains.Count)
            {
                throw new LansavexException("Scanchain Index is Out of Range");
            }
            var scanchainPtr = Scanchains[scanchainIndex];

            Cell cell;
            if (cellLocation.Contains(Prefixes.PinNumber))
            {
                cellLocation = cellLocation.TrimStart(Prefixes.PinNumber.ToCharArray());
                cell = GetCellByType(scanchainPtr, deviceIndex, cellLocation, CellType.Pin);
            }
            else if(cellLocation.Contains(Prefixes.CellNumber))
            {
                cell = GetCellByType(scanchainPtr, deviceIndex, cellLocation, CellType.Cell);
            }
            else
            {
                cell = GetCellByType(scanchainPtr, deviceIndex, cellLocation, CellType.Port);
            }

            return cell;
        }

        private enum CellType
        {
            Pin=0,
            Cell,
            Port,
            Tr
        }

        /// <summary>
        /// Pin and port lookups get the input, output and control indexes and the disable value
        /// from the provider, and the custom index is set to -1. A cell number sets only the custom
        /// index, and the other three are -1. DefineHoldValue relies on these -1 markers.
        /// </summary>
        private Cell GetCellByType(IntPtr scanchainPtr, int deviceIdx, String cellLocation, CellType type)
        {
            var cellDisabled = false;
            int inputCell, outputCell, controlCell, customCell;
            switch (type)
            {
                case CellType.Pin:
                    _provider.InvokeScanchainDeviceGetCellInfoByPin(scanchainPtr, deviceIdx, cellLocation, out inputCell, out outputCell, out controlCell, out cellDisabled);
                    customCell = -1; //Not supported for devicebus
                    break;
                case CellType.Port:
                    _provider.InvokeScanchainDeviceGetCellInfoByPort(scanchainPtr, deviceIdx, cellLocation, out inputCell, out outputCell, out controlCell, out cellDisabled);
                    customCell = -1; //Not supported for devicebus
                    break;
                case CellType.Cell:
                    var index = Int32.Parse(cellLocation.TrimStart(Prefixes.CellNumber.ToCharArray()));
                    inputCell = outputCell = controlCell = -1;
                    customCell = index;
                    break;
                case CellType.Tr:
                    throw new NotImplementedException("Cell by transceiver");
                default:
                    throw new NotImplementedException("Default value is not set");
            }
            return new Cell { InputCellIndex = inputCell, OutputCellIndex = outputCell, ControlCellIndex = controlCell, CustomCellIndex = customCell, DisableValue = cellDisabled};
        }

        /// <summary>
        /// -1 marks an index the location does not have.
        /// </summary>
        internal struct Cell
        {
            public int InputCellIndex { get; set; }
            public int OutputCellIndex { get; set; }
            public int ControlCellIndex { get; set; }

            // The custom cell index refers to a custom added instrument, e.g by hdltb, so No device index required
            public int CustomCellIndex { get; set; }
            public Boolean DisableValue { get; set; }
        }

        private String ToString(String[][] scanchains)
        {
            var sb = string.Empty;
            foreach (var t in scanchains)
            {
                foreach (var t1 in t)
                {
                    sb += t1 + ", ";
                }
                sb += ";";
            }
            return sb;
        }

        /// <summary>
        /// Value type for a scanchain/device pair with equality and hashing based on both indexes,
        /// so it can serve as a dictionary and set key. CompareTo orders by scanchain first, then
        /// by device.
        /// </summary>
        internal class DeviceLocation : IComparable<DeviceLocation>
        {
            /// <summary>
            /// Shared instance returned when a single-device testbus resolves a location without a
            /// device part.
            /// </summary>
            public static DeviceLocation Zero = new DeviceLocation(0, 0);

            public DeviceLocation(DeviceLocation location) : this(location.ScanchainIndex, location.DeviceIndex)
            {
            }
            public DeviceLocation(int scanchainIndex, int deviceIndex)
            {
                ScanchainIndex = scanchainIndex;
                DeviceIndex = deviceIndex;
            }

            public int ScanchainIndex { get; private set; }
            public int DeviceIndex { get; private set; }


            public int CompareTo(DeviceLocation other)
            {
                if (other.ScanchainIndex != ScanchainIndex)
                {
                    return ScanchainIndex.CompareTo(other.ScanchainIndex);
                }
                else
                {
                    return DeviceIndex.CompareTo(other.DeviceIndex);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }
                var location = (DeviceLocation)obj;

                return ScanchainIndex == location.ScanchainIndex
                    && DeviceIndex == location.DeviceIndex;
            }

            public override int GetHashCode()
            {
                // Example: scanchain 2, device 3 gives 2003. Equal locations always give equal
                // hashes.
                return ScanchainIndex*1000 + DeviceIndex;
            }


            public override String ToString()
            {
                return ScanchainIndex + ", " + DeviceIndex;
            }
        }

        /// <summary>
        /// Equality also requires the same runtime type and equal cell indexes and disable flag, so
        /// it never equals a plain DeviceLocation with the same indexes.
        /// </summary>
        internal class CellLocation : DeviceLocation
        {
            public CellLocation(DeviceLocation deviceLocation, Cell cell)
                : base(deviceLocation.ScanchainIndex, deviceLocation.DeviceIndex)
            {
                InitCell(cell);
            }
            public CellLocation(int scanchainIndex, int deviceIndex, Cell cell)
                : base(scanchainIndex, deviceIndex)
            {
                InitCell(cell);
            }

            public int InputCellIndex { get; private set; }
            public int OutputCellIndex { get; private set; }
            public int ControlCellIndex { get; private set; }
            public int CustomCellIndex { get; private set; }

            public Boolean DisableValue { get; private set; }

            private void InitCell(Cell cell)
            {
                InputCellIndex = cell.InputCellIndex;
                OutputCellIndex = cell.OutputCellIndex;
                ControlCellIndex = cell.ControlCellIndex;
                CustomCellIndex = cell.CustomCellIndex;
                DisableValue = cell.DisableValue;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                var location = (CellLocation)obj;

                return base.Equals(obj)
                    && InputCellIndex == location.InputCellIndex
                    && OutputCellIndex == location.OutputCellIndex
                    && ControlCellIndex == location.ControlCellIndex
                    && CustomCellIndex == location.CustomCellIndex
                    && DisableValue == location.DisableValue;
            }

            public override int GetHashCode()
            {
                // Example: location (0,1), input 2, output 3, control 4 gives 1*1000 + 200 + 30 +
                // 4 = 1234. The custom index and the disable flag do not take part.
                return base.GetHashCode() * 1000 + InputCellIndex * 100 + OutputCellIndex * 10 + ControlCellIndex;
            }

            public override String ToString()
            {
                // Lists control, output and input in that order. The custom index is not included.
                return ControlCellIndex + ", " + OutputCellIndex + ", " + InputCellIndex;
            }
        }

        internal class MgtLocation : DeviceLocation
        {
            public string MgtId;

            public MgtLocation(int scanchainIndex, int deviceIndex, string mgtId)
                : base(scanchainIndex, deviceIndex)
            {
                this.MgtId = mgtId;
            }

            /// <summary>
            /// Also compares the MgtId strings. String.Equals on two strings compares them
            /// ordinally.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                var location = (MgtLocation)obj;

                return base.Equals(obj) && String.Equals(this.MgtId, location.MgtId);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode() + MgtId.GetHashCode();
            }

            public override String ToString()
            {
                return this.MgtId;
            }
        }

        /// <summary>
        /// Each constructor sets one way of finding the instrument: a type index, ids or cell
        /// indices. The instrument index is set either at construction by
        /// ConstructResolvedInstrumentLocator or later by Resolve, and IsResolved reports whether
        /// it is set.
        /// </summary>
        internal class InstrumentLocator : DeviceLocation
        {
            public String[] ids;
            public int[] cells;
            public Dictionary<String, String[]> options;
            public int? typeIndex;
            private int? instrumentIndex;

            private InstrumentLocator(DeviceLocation deviceLocation)
                : base(deviceLocation)
            { }

            public InstrumentLocator(DeviceLocation deviceLocation, int typeIndex)
                : this(deviceLocation)
            { this.typeIndex = typeIndex; }

            public InstrumentLocator(DeviceLocation deviceLocation, String id)
                : this(deviceLocation, new[] { id })
            { }

            public InstrumentLocator(DeviceLocation deviceLocation, String[] ids)
                : this(deviceLocation)
            { this.ids = ids; }

            public InstrumentLocator(DeviceLocation deviceLocation, int[] cellIndices)
                : this(deviceLocation)
            { cells = cellIndices; }

            /// <summary>
            /// A factory is needed because both the base constructor and instrumentIndex are
            /// private.
            /// </summary>
            internal static InstrumentLocator ConstructResolvedInstrumentLocator(DeviceLocation deviceLocation, int instrumentIndex)
            {
                return new InstrumentLocator(deviceLocation) { instrumentIndex = instrumentIndex };
            }

            internal void Resolve(int instrumentIndex)
            {
                this.instrumentIndex = instrumentIndex;
            }

            public Boolean IsResolved()
            {
                return instrumentIndex.HasValue;
            }

            /// <summary>
            /// Compares only the two indexes and ignores the runtime type, unlike Equals.
            /// </summary>
            internal Boolean IsDeviceLocation(DeviceLocation deviceLocation)
            {
                return ScanchainIndex == deviceLocation.ScanchainIndex && DeviceIndex == deviceLocation.DeviceIndex;
            }

            public int? GetInstrumentIndex()
            {
                return instrumentIndex;
            }

            public bool HasTypeIndex()
            {
                return typeIndex.HasValue;
            }

            public int? GetTypeIndex()
            {
                return typeIndex;
            }

            /// <summary>
            /// A resolved locator prints "scanchain, device: index". An unresolved one prints its
            /// type index, ids and cells, with null arrays shown as empty.
            /// </summary>
            public override string ToString()
            {
                return base.ToString() + ": " +
                    (IsResolved() ? instrumentIndex.ToString() :
                        "typeIndex: " + typeIndex + ", id:" + String.Join(",", ids ?? new String[0]) + ", cells: " + String.Join(",", cells ?? new int[0]));
            }
        }
    }
}
