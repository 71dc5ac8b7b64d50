/*
 * Forwards registering and removing a report callback for a native scan-chain handler to the core
 * library, turning an ExternalException from either call into a LansavexCoreException that carries
 * the core's own error text.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// Report Handler Provider (calls unmanaged functions to register and unregister ReporterCallback)
	/// </summary>
	class ReporterProvider : IReporterProvider
	{
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void RegisterReporterCallback(IntPtr pScanchainHandler, IntPtr callback);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void UnregisterReporterCallback(IntPtr pScanchainHandler);

		public void InvokeRegisterReporterCallback(IntPtr pScanchainHandler, IntPtr callback)
		{
			try
			{
				RegisterReporterCallback(pScanchainHandler, callback);
			}
			catch (ExternalException)
			{
				// The caught exception is dropped; the message comes from the core's error state
				// instead.
				throw new LansavexCoreException();
			}
		}

		public void InvokeUnregisterReporterCallback(IntPtr pScanchainHandler)
		{
			try
			{
				UnregisterReporterCallback(pScanchainHandler);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}
	}
}
