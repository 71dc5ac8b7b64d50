using System;
using System.Text;

namespace Lansavex
{
    /// <summary>
    /// Wraps test bus operations that pass opaque IntPtr handles. A JTAG manager is created, given
    /// driver taps and disposed. A scan chain is created, filled with devices by IR length, name or
    /// SoC name, and then queried for device names, pin-to-cell mapping and pin-port names. A
    /// checker made from a scan chain, a manager and a tap index either checks the bus at a TCK
    /// frequency or autodetects devices. After autodetection, the device count, each idcode and
    /// guessed name lists can be read. Device library calls take plain strings and no handle.
    /// </summary>
    internal interface ITestbusProvider
    {
        IntPtr InvokeCreateTestbusChecker(IntPtr pScanchain, IntPtr pJtagManager, int tapIndex);
        bool InvokeTestbusCheck(IntPtr testbusCheckerPtr, int tckFrequency);
        void InvokeTestbusGetFailureInfoText(IntPtr testbusCheckerPtr, out string text);
        /// <summary>
        /// Autodetection returns an int. Its device count, idcodes and guessed names are then read
        /// through the three calls below, by detected device index.
        /// </summary>
        int InvokeTestbusAutodetect(IntPtr testbusCheckerPtr, int tckFrequency);
        void InvokeTestbusAutodetectGetDeviceCount(IntPtr testbusCheckerPtr, out int deviceCount);
        void InvokeTestbusAutodetectGetDeviceIdcode(IntPtr testbusCheckerPtr, int detectedDeviceIndex, out uint idcode);
        /// <summary>
        /// The guessed names come back as one CSV string.
        /// </summary>
        void InvokeTestbusAutodetectGetGuessedDeviceNamesCsv(IntPtr testbusCheckerPtr, int detectedDeviceIndex, out string guessedNamesCsv);
        void InvokeDeviceLibraryInit(string pattern);
        void InvokeDeviceLibraryCheckDeviceExists(string deviceName, out bool deviceExists);
        void InvokeDeviceLibraryCheckDeviceSoc(string deviceName, out bool isSoc);
        void InvokeDeviceLibraryFindSimilarDevices(string deviceName, out string similarNames);
        IntPtr InvokeCreateJtagManager();
        void InvokeDisposeJtagManager(IntPtr jtagManager);
        void InvokeJtagManagerAddDriverTap(IntPtr jtagManager, IntPtr hwDriver, int driverTapIndex);
        IntPtr InvokeCreateScanchain();
        IntPtr InvokeCreateJtagLink(IntPtr getDriverObject, int tapIndex);
        void InvokeScanchainAddDeviceByIrLength(IntPtr scanchainPtr, int irLength);
        void InvokeScanchainAddDeviceByName(IntPtr scanchainPtr, string name);
        /// <summary>
        /// For SoC devices, the call also reports how many embedded taps were added and whether the
        /// device is a SoC tap.
        /// </summary>
        void InvokeScanchainAddSocDeviceByName(IntPtr scanchainPtr, string name, out int embeddedTapCount, out bool isSocTap);
        void InvokeDisposeScanchain(IntPtr scanchainPtr);
        void InvokeDisposeTestbusChecker(IntPtr testbusCheckerPtr);
        void InvokeDisposeJtagLink(IntPtr jtagLinkPtr);
        void InvokeScanchainDeviceGetName(IntPtr scanchainPtr, int deviceIdx, out string name);
        /// <summary>
        /// A pin or port resolves to three cell indices, for input, output and control, plus the
        /// disable value of its control cell.
        /// </summary>
        void InvokeScanchainDeviceGetCellInfoByPin(IntPtr scanchainPtr, int deviceIdx, string pinName, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, out bool disableValue);
        void InvokeScanchainDeviceGetCellInfoByPort(IntPtr scanchainPtr, int deviceIdx, string cellLocation, out int inputCellIdx, out int outputCellIdx, out int controlCellIdx, out bool disableValue);
        /// <summary>
        /// The name is written into the caller's StringBuilder, limited to capacity. The result is
        /// an int rather than a string.
        /// </summary>
        int InvokeScanchainDeviceGetPinNameByCell(IntPtr scanchainPtr, int deviceIdx, int cell, StringBuilder sb, uint capacity);
        int InvokeScanchainDeviceGetPortNameByCell(IntPtr scanchainPtr, int deviceIdx, int cell, StringBuilder sb, uint capacity);
        void InvokeScanchainDeviceGetPortNameByPin(IntPtr scanchainPtr, int deviceIdx, string pinName, out string portName);
        void InvokeScanchainDeviceGetPinNameByPort(IntPtr scanchainPtr, int deviceIdx, string portName, out string pinName);
        void InvokeScanchainDeviceSetStaticValue(IntPtr scanchain, int deviceIdx, int cellIdx, bool value);
        bool InvokeScanchainDeviceIsInstrumentCapable(IntPtr scanchain, int deviceIndex);
        /// <summary>
        /// cpId and cpIds are passed to the host globals and are not tied to any handle.
        /// </summary>
        void InvokeSetLansavexHostGlobals(int cpId, int[] cpIds);
        void InvokeGetEditionInfo(out bool isCustom, out bool isDemo);
    }
}
