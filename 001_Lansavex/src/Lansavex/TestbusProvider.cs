/*
 * Implements ITestbusProvider by forwarding each Invoke method to a matching cdecl import from the
 * native core library, passing native objects as IntPtr handles. ExternalException from a native
 * call, which includes COMException and SEHException, is rethrown as LansavexCoreException.
 * Handles returned by the Create methods belong to the caller, who passes them to the matching
 * Dispose method; TestbusDetector does this for the manager, scanchain and checkers. Text results
 * use a fill-and-retry buffer: the first call fills a StringBuilder of fixed initial capacity, a
 * negative return gives null, and a return above the capacity grows the builder and repeats the
 * call. The pin and port lookups also turn a null result into a LansavexException.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lansavex
{
    internal class TestbusProvider : ITestbusProvider
    {
        /// <summary>
        /// Sets a single boundary cell, addressed by device index and cell index, to a fixed value
        /// on the given scanchain.
        /// </summary>
        public void InvokeScanchainDeviceSetStaticValue(IntPtr scanchain, int deviceIdx, int cellIdx, bool value)
        {
            try
            {
                ScanchainDeviceSetStaticValue(scanchain, deviceIdx, cellIdx, value);
            }
            catch (ExternalException ex)
            {
                // Callers see only LansavexCoreException, so they catch that type and not
                // ExternalException.
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The returned handle must later be passed to InvokeDisposeScanchain.
        /// </summary>
        public IntPtr InvokeCreateScanchain()
        {
            try
            {
                return CreateScanchain();
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }
        /// <summary>
        /// The pattern string is handed to the native library unchanged.
        /// </summary>
        public void InvokeDeviceLibraryInit(string pattern)
        {
            try
            {
                DeviceLibraryInit(pattern);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

        }

        /// <summary>
        /// The out flag is filled by the native call as a single byte (see the import).
        /// </summary>
        public void InvokeDeviceLibraryCheckDeviceExists(string deviceName, out bool deviceExists)
        {
            try
            {
                DeviceLibraryCheckDeviceExists(deviceName, out deviceExists);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

        }

        public void InvokeDeviceLibraryCheckDeviceSoc(string deviceName, out bool isSoc)
        {
            try
            {
                DeviceLibraryCheckDeviceSoc(deviceName, out isSoc);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The native return is treated as the required length. A negative return gives null. A
        /// return at or below the capacity means the text already fits. A larger return, for
        /// example 700 against the initial 512, sets the capacity to 700 and calls again.
        /// </summary>
        public void InvokeDeviceLibraryFindSimilarDevices(string deviceName, out string similarNames)
        {
            try
            {
                StringBuilder sb = new StringBuilder(512);
                int retVal = DeviceLibraryFindSimilarDevices(deviceName, sb, sb.Capacity);
                if (retVal < 0)
                {
                    similarNames = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    similarNames = sb.ToString();
                }
                else
                {
                    // The second call writes into the enlarged builder, and its text is taken as
                    // the result.
                    sb.Capacity = retVal;
                    DeviceLibraryFindSimilarDevices(deviceName, sb, sb.Capacity);
                    similarNames = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                // The same translation applies to both native calls in this block.
                throw new LansavexCoreException();
            }
        }

        public void InvokeScanchainAddDeviceByIrLength(IntPtr scanchainPtr, int irLength)
        {
            ScanchainAddDeviceByIrLength(scanchainPtr, irLength);
        }

        public void InvokeScanchainAddDeviceByName(IntPtr scanchainPtr, string name)
        {
            try
            {
                ScanchainAddDeviceByName(scanchainPtr, name);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Besides adding the device, the native call returns how many embedded TAPs it has and
        /// whether it is an SoC TAP.
        /// </summary>
        public void InvokeScanchainAddSocDeviceByName(IntPtr scanchainPtr, string name, out int embeddedTapCount, out bool isSocTap)
        {
            try
            {
                ScanchainAddSocDeviceByName(scanchainPtr, name, out embeddedTapCount, out isSocTap);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The returned manager handle is paired with InvokeDisposeJtagManager. TestbusDetector
        /// creates one, registers its TAPs, and disposes it last.
        /// </summary>
        public IntPtr InvokeCreateJtagManager()
        {
            try
            {
                return CreateJtagManager();
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeDisposeJtagManager(IntPtr jtagManager)
        {
            try
            {
                DisposeJtagManager(jtagManager);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// hwDriver is a driver handle; TestbusDetector passes its controller's driver object once
        /// for each TAP index.
        /// </summary>
        public void InvokeJtagManagerAddDriverTap(IntPtr jtagManager, IntPtr hwDriver, int driverTapIndex)
        {
            try
            {
                JtagManagerAddDriverTap(jtagManager, hwDriver, driverTapIndex);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The returned link handle is paired with InvokeDisposeJtagLink.
        /// </summary>
        public IntPtr InvokeCreateJtagLink(IntPtr getDriverObject, int tapIndex)
        {
            try
            {
                return CreateJtagLink(getDriverObject, tapIndex);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Uses the same fill-and-retry buffer as the other text getters, starting at a capacity of
        /// 256.
        /// </summary>
        public void InvokeTestbusGetFailureInfoText(IntPtr testbusCheckerPtr, out string text)
        {
            try
            {
                StringBuilder sb = new StringBuilder(256);
                int retVal = TestbusGetFailureInfoText(testbusCheckerPtr, sb, sb.Capacity);
                if (retVal < 0)
                {
                    text = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    text = sb.ToString();
                }
                else
                {
                    sb.Capacity = retVal;
                    TestbusGetFailureInfoText(testbusCheckerPtr, sb, sb.Capacity);
                    text = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// TestbusDetector calls this only after InvokeTestbusAutodetect returned 0 or more. The
        /// count then sizes its result arrays.
        /// </summary>
        public void InvokeTestbusAutodetectGetDeviceCount(System.IntPtr testbusCheckerPtr, out int deviceCount)
        {
            try
            {
                TestbusAutodetectGetDeviceCount(testbusCheckerPtr, out deviceCount);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// detectedDeviceIndex runs from 0 to the device count minus one in TestbusDetector.Detect.
        /// </summary>
        public void InvokeTestbusAutodetectGetDeviceIdcode(System.IntPtr testbusCheckerPtr, int detectedDeviceIndex, out uint idcode)
        {
            try
            {
                TestbusAutodetectGetDeviceIdcode(testbusCheckerPtr, detectedDeviceIndex, out idcode);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// A negative return gives null, which TestbusDetector turns into an empty name array. The
        /// initial capacity is 256, and the buffer grows on demand.
        /// </summary>
        public void InvokeTestbusAutodetectGetGuessedDeviceNamesCsv(System.IntPtr testbusCheckerPtr, int detectedDeviceIndex, out string guessedNamesCsv)
        {
            try
            {
                StringBuilder sb = new StringBuilder(256);
                int retVal = TestbusAutodetectGetGuessedDevicesNames(testbusCheckerPtr, detectedDeviceIndex, sb, sb.Capacity);
                if (retVal < 0)
                {
                    guessedNamesCsv = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    guessedNamesCsv = sb.ToString();
                }
                else
                {
                    sb.Capacity = retVal;
                    TestbusAutodetectGetGuessedDevicesNames(testbusCheckerPtr, detectedDeviceIndex, sb, sb.Capacity);
                    guessedNamesCsv = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// After this call the handle is no longer used; TestbusDetector zeroes its copy.
        /// </summary>
        public void InvokeDisposeScanchain(System.IntPtr scanchainPtr)
        {
            try
            {
                DisposeScanchain(scanchainPtr);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// TestbusDetector calls this for every checker before it disposes the scanchain and
        /// manager the checkers were built from.
        /// </summary>
        public void InvokeDisposeTestbusChecker(IntPtr testbusCheckerPtr)
        {
            try
            {
                DisposeTestbusChecker(testbusCheckerPtr);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeDisposeJtagLink(IntPtr jtagLinkPtr)
        {
            try
            {
                DisposeJtagLink(jtagLinkPtr);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns the native single-byte boolean unchanged.
        /// </summary>
        public bool InvokeTestbusCheck(IntPtr testbusCheckerPtr, int tckFrequency)
        {
            try
            {
                return TestbusCheck(testbusCheckerPtr, tckFrequency);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns the native status unchanged; TestbusDetector treats a negative value as
        /// detection failure.
        /// </summary>
        public int InvokeTestbusAutodetect(IntPtr testbusCheckerPtr, int tckFrequency)
        {
            try
            {
                return TestbusAutodetect(testbusCheckerPtr, tckFrequency);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Starts with room for 32 characters and retries once with the size the native call
        /// reports.
        /// </summary>
        public void InvokeScanchainDeviceGetName(IntPtr scanchainPtr, int deviceIdx, out string name)
        {
            try
            {
                StringBuilder sb = new StringBuilder(32);
                int retVal = ScanchainDeviceGetName(scanchainPtr, deviceIdx, sb, sb.Capacity);
                if (retVal < 0)
                {
                    name = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    name = sb.ToString();
                }
                else
                {
                    sb.Capacity = retVal;
                    ScanchainDeviceGetName(scanchainPtr, deviceIdx, sb, sb.Capacity);
                    name = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// All four results come back through out parameters. The device is chosen by index and the
        /// cell is looked up by pin name; the next method does the same by port name.
        /// </summary>
        public void InvokeScanchainDeviceGetCellInfoByPin(IntPtr scanchainPtr, int deviceIdx, string pinName, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, out bool disableValue)
        {
            try
            {
                ScanchainDeviceGetCellInfoByPin(scanchainPtr, deviceIdx, pinName, out inputCellIdx, out outputCellIdx, out controlCellIdx, out disableValue);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeScanchainDeviceGetCellInfoByPort(IntPtr scanchainPtr, int deviceIdx, string cellLocation, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, out bool disableValue)
        {
            try
            {
                ScanchainDeviceGetCellInfoByPort(scanchainPtr, deviceIdx, cellLocation, out inputCellIdx, out outputCellIdx, out controlCellIdx, out disableValue);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Unlike the other text getters, the caller supplies the builder and its capacity and
        /// receives the raw native return. No retry happens here, so sizing is left to the caller.
        /// </summary>
        public int InvokeScanchainDeviceGetPinNameByCell(IntPtr scanchainPtr, int deviceIdx, int cell, StringBuilder sb, uint capacity)
        {
            try
            {
                return ScanchainDeviceGetPinNameByCell(scanchainPtr, deviceIdx, cell, sb, capacity);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

        }

        public int InvokeScanchainDeviceGetPortNameByCell(IntPtr scanchainPtr, int deviceIdx, int cell, StringBuilder sb, uint capacity)
        {
            try
            {
                return ScanchainDeviceGetPortNameByCell(scanchainPtr, deviceIdx, cell, sb, capacity);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns the port name for a pin through the retry buffer. It never returns null: a
        /// negative native return becomes a LansavexException.
        /// </summary>
        public void InvokeScanchainDeviceGetPortNameByPin(IntPtr scanchainPtr, int deviceIdx, string pinName, out string portName)
        {
            try
            {
                StringBuilder sb = new StringBuilder(32);
                int retVal = ScanchainDeviceGetPortNameByPin(scanchainPtr, deviceIdx, pinName, sb, sb.Capacity);
                if (retVal < 0)
                {
                    portName = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    portName = sb.ToString();
                }
                else
                {
                    sb.Capacity = retVal;
                    ScanchainDeviceGetPortNameByPin(scanchainPtr, deviceIdx, pinName, sb, sb.Capacity);
                    portName = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

            // This check sits outside the try block. A failed lookup of pin "A1", for example,
            // throws "Invalid pin:A1".
            if (portName == null)
            {
                throw new LansavexException("Invalid pin:" + pinName);
            }
        }

        /// <summary>
        /// Mirrors the pin-to-port lookup in the other direction and throws "Invalid port:" plus
        /// the given port name when the native return is negative.
        /// </summary>
        public void InvokeScanchainDeviceGetPinNameByPort(IntPtr scanchainPtr, int deviceIdx, string portName, out string pinName)
        {
            try
            {
                StringBuilder sb = new StringBuilder(32);
                int retVal = ScanchainDeviceGetPinNameByPort(scanchainPtr, deviceIdx, portName, sb, sb.Capacity);
                if (retVal < 0)
                {
                    pinName = null;
                }
                else if (sb.Capacity >= retVal)
                {
                    pinName = sb.ToString();
                }
                else
                {
                    sb.Capacity = retVal;
                    ScanchainDeviceGetPinNameByPort(scanchainPtr, deviceIdx, portName, sb, sb.Capacity);
                    pinName = sb.ToString();
                }
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

            if (pinName == null)
            {
                throw new LansavexException("Invalid port:" + portName);
            }
        }

        /// <summary>
        /// Builds a checker from a scanchain, a manager and a TAP index; TestbusDetector creates
        /// one checker for each TAP.
        /// </summary>
        public IntPtr InvokeCreateTestbusChecker(IntPtr scanchainPtr, IntPtr jtagManagerPtr, int tapIndex)
        {
            try
            {
                return CreateTestbusChecker(scanchainPtr, jtagManagerPtr, tapIndex);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns the number of devices currently added to the scanchain.
        /// </summary>
        public int InvokeScanchainGetDeviceCount(System.IntPtr getScanchain)
        {
            try
            {
                return ScanchainGetDeviceCount(getScanchain);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns the native single-byte boolean for the device at deviceIndex.
        /// </summary>
        public bool InvokeScanchainDeviceIsInstrumentCapable(IntPtr scanchain, int deviceIndex)
        {
            try
            {
                return ScanchainDeviceIsInstrumentCapable(scanchain, deviceIndex);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The array and its length go to native code together. A null cpIds throws
        /// NullReferenceException on .Length before the native call, and that exception is not
        /// translated.
        /// </summary>
        public void InvokeSetLansavexHostGlobals(int cpId, int[] cpIds)
        {
            try
            {
                SetLansavexHostGlobals(cpId, cpIds, cpIds.Length);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Both flags are returned as single bytes through out parameters.
        /// </summary>
        public void InvokeGetEditionInfo(out bool isCustom, out bool isDemo)
        {
            try
            {
                GetEditionInfo(out isCustom, out isDemo);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

        }

        /// <summary>
        /// The imports below use the cdecl calling convention. String parameters use the DllImport
        /// default character set, and StringBuilder parameters act as caller-allocated output
        /// buffers whose size is passed alongside them.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateScanchain();

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeScanchain(System.IntPtr pScanchain);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceLibraryInit(string pattern);

        /// <summary>
        /// MarshalAs I1 reads the out flag as one byte, not as the default four-byte BOOL.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceLibraryCheckDeviceExists(string deviceName, [MarshalAs(UnmanagedType.I1)] out bool deviceExists);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceLibraryCheckDeviceSoc(string deviceName, [MarshalAs(UnmanagedType.I1)] out bool isSoc);

        /// <summary>
        /// The int return is compared with the builder capacity to decide whether a second call is
        /// needed.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DeviceLibraryFindSimilarDevices(string deviceName, StringBuilder buffer, int bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainAddDeviceByName(System.IntPtr pScanchain, string deviceName);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainAddDeviceByIrLength(System.IntPtr pScanchain, int length);

        /// <summary>
        /// Only isSocTap is byte-marshalled; embeddedTapCount is a plain int.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainAddSocDeviceByName(System.IntPtr pScanchain, string deviceName, out int embeddedTapCount, [MarshalAs(UnmanagedType.I1)] out bool isSocTap);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainGetDeviceCount(System.IntPtr pScanchain);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateJtagManager();

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeJtagManager(IntPtr jtagManager);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void JtagManagerAddDriverTap(IntPtr jtagManager, IntPtr hwDriver, int driverTapIndex);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateJtagLink(IntPtr pJtagDriver, int tapNr);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeJtagLink(IntPtr pJtagDriver);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateTestbusChecker(IntPtr pScanchain, IntPtr pJtagManager, int tapIndex);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeTestbusChecker(IntPtr pTestbusChecker);

        /// <summary>
        /// The return value is marshalled as one byte.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TestbusCheck(IntPtr pTestbusChecker, int tckFrequency);

        /// <summary>
        /// Follows the same buffer contract: a negative return means no text, and otherwise the
        /// return is compared with bufferSize.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TestbusGetFailureInfoText(IntPtr pTestbusChecker, StringBuilder buffer, int bufferSize);

        /// <summary>
        /// The int status is returned as is; the callers treat a negative value as failure.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TestbusAutodetect(IntPtr pTestbusChecker, int tckFrequency);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TestbusAutodetectGetDeviceCount(IntPtr pTestbusChecker, out int deviceCount);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TestbusAutodetectGetDeviceIdcode(IntPtr pTestbusChecker, int detectedDeviceIndex, out uint idcode);

        /// <summary>
        /// Fills the buffer with comma-separated name guesses for one detected device.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TestbusAutodetectGetGuessedDevicesNames(IntPtr pTestbusChecker, int detectedDeviceIndex, StringBuilder buffer, int bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainDeviceGetName(IntPtr scanchain, int deviceIdx, StringBuilder name, int bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainDeviceGetCellInfoByPin(IntPtr scanchain, int deviceIdx, string pinName, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, [MarshalAs(UnmanagedType.I1)] out bool disableValue);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainDeviceGetCellInfoByPort(IntPtr scanchain, int deviceIdx, string pinName, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, [MarshalAs(UnmanagedType.I1)] out bool disableValue);

        /// <summary>
        /// The buffer size here is a uint, matching the uint capacity that the wrapper's caller
        /// supplies.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainDeviceGetPinNameByCell(IntPtr scanchain, int deviceIdx, int cell, StringBuilder pinName, uint bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainDeviceGetPortNameByCell(IntPtr scanchain, int deviceIdx, int cell, StringBuilder portName, uint bufferSize);

        /// <summary>
        /// The pin name is passed in as a string and the port name is written into the builder.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainDeviceGetPortNameByPin(IntPtr scanchain, int deviceIdx, string pin, StringBuilder portName, int bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ScanchainDeviceGetPinNameByPort(IntPtr scanchain, int deviceIdx, string port, StringBuilder pinName, int bufferSize);

        /// <summary>
        /// This bool parameter has no MarshalAs attribute, so it uses default bool marshalling as a
        /// four-byte value, unlike the byte-marshalled flags elsewhere.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ScanchainDeviceSetStaticValue(IntPtr scanchain, int deviceIndex, int cellIndex, bool value);

        /// <summary>
        /// The result is read as one byte.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ScanchainDeviceIsInstrumentCapable(IntPtr scanchain, int deviceIndex);

        /// <summary>
        /// The int array is marshalled as a pointer to its elements, and its length travels in the
        /// separate parameter.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLansavexHostGlobals(int cpId, int[] cpIds, int cpIdsLength);

        /// <summary>
        /// Both out flags are marshalled as single bytes.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetEditionInfo([MarshalAs(UnmanagedType.I1)] out bool isCustom, [MarshalAs(UnmanagedType.I1)] out bool isDemo);

    }
}
