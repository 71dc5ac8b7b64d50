using System;

namespace Lansavex
{
    /// <summary>
    /// Lists hardware drivers' devices into a char buffer, and creates and disposes a driver handle
    /// from a driver name, tap count and option strings.
    /// </summary>
    internal interface ITestbusControllerProvider
    {
        int EnumerateDevices(string driverName, int maxNamesCount, out int deviceCount, char[] deviceNames);
        IntPtr Create(string driverName, int tapCount, string[] options);
        void Dispose(IntPtr jtagDriverPtr);
    }
}
