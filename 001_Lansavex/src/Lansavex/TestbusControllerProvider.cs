/*
 * Thin wrapper over the core library's driver functions: enumerate devices, create a named or Nul
 * driver, and dispose a driver handle. Each call turns an ExternalException into a
 * LansavexCoreException holding the core's error text; other return values pass back unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// TestbusController provider
	/// </summary>
	class TestbusControllerProvider : ITestbusControllerProvider
	{
		/// <summary>
		/// The char buffer is marshalled in and out, so the native side fills the caller's array
		/// with device names and reports the count through deviceCount.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int EnumerateDriverDevices(string driverName, int maxNamesCount, out int deviceCount, [In, Out] char[] deviceNames);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr CreateDriverNul();

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr CreateDriver(string driverName, int tapCount, int paramCount, string[] parameters);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void DisposeDriver(IntPtr jtagDriver);

        /// <summary>
		/// Driver enumeration method which calls DLLImport function
		/// </summary>
		/// <param name="driverName"></param>
		/// <param name="maxNamesCount"></param>
		/// <param name="deviceCount"></param>
		/// <param name="deviceNames"></param>
		/// <returns></returns>
        public int EnumerateDevices(string driverName, int maxNamesCount, out int deviceCount, char[] deviceNames)
		{
			try
			{
				return EnumerateDriverDevices(driverName, maxNamesCount, out deviceCount, deviceNames);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

		/// <summary>
		/// Driver dll-import based constructor
		/// </summary>
		/// <param name="driverName"></param>
		/// <param name="tapCount"></param>
		/// <param name="options"></param>
		/// <returns></returns>
        public IntPtr Create(string driverName, int tapCount, string[] options)
		{
			try
			{
				// The parameter count comes from the array length, so options must not be null;
				// TestbusController replaces a null with an empty array before calling.
				return CreateDriver(driverName, tapCount, options.Length, options);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

        /// <summary>
        /// Creates the Nul driver, which takes no name, tap count or options.
        /// </summary>
        public IntPtr Create()
        {
            try
            {
                return CreateDriverNul();
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Hands the handle back to the core; TestbusController zeroes its copy afterwards so the
        /// same handle is not passed twice.
        /// </summary>
        public void Dispose(IntPtr jtagDriverPtr)
        {
            try
            {
                DisposeDriver(jtagDriverPtr);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
	}
}
