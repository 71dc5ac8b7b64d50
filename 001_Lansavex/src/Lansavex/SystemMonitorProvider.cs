/*
 * Wraps four native ADC calls of LansavexCore.dll for the system monitor: reading a measurement,
 * setting a parameter, setting a channel parameter and showing help. Each public method passes
 * lc.gb the model SystemMonitor, the host and a delegate that makes the native call on the host's
 * _host handle. It returns gb's result and turns an ExternalException into a
 * LansavexCoreException.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// System monitor (ADC) provider
	/// </summary>
	internal class SystemMonitorProvider : ISystemMonitorProvider
	{
		private readonly A.A lc;

		internal SystemMonitorProvider(A.A lc)
		{
			this.lc = lc;
		}

		/// <summary>
		/// No CharSet is set, so the strings reach the native side as ANSI text.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int AdcRead(IntPtr lansavexHost, string measurementType, out double measuredValue);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int AdcConfigure(IntPtr lansavexHost, string param, string value);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int AdcConfigureChannel(IntPtr lansavexHost, string channel, string param, string value);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int AdcHelp(IntPtr lansavexHost);

		public int InvokeAdcRead(LansavexInstrument.LansavexHost lansavexHost, string measurementType, out double measuredValue)
		{
			try
			{
				// A lambda cannot use an out parameter, so the reading goes through this local and
				// is copied out afterwards; if the delegate never runs, measuredValue comes back
				// as 0.
				double value = 0;
				int result = lc.gb(App.Licensing.ProductModel.SystemMonitor, lansavexHost, () => AdcRead(lansavexHost._host, measurementType, out value));
				measuredValue = value;
				return result;
			}
			catch (ExternalException)
			{
				// SEHException and COMException both derive from ExternalException. The original
				// exception is not handed to the new one, and DllNotFoundException, which is not
				// an ExternalException, passes through unchanged.
				throw new LansavexCoreException();
			}
		}

		public int InvokeAdcConfigure(LansavexInstrument.LansavexHost lansavexHost, string param, string value)
		{
			try
			{
				return lc.gb(App.Licensing.ProductModel.SystemMonitor, lansavexHost, () => AdcConfigure(lansavexHost._host, param, value));
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

		public int InvokeAdcConfigureChannel(LansavexInstrument.LansavexHost lansavexHost, string channel, string param, string value)
		{
			try
			{
				return lc.gb(App.Licensing.ProductModel.SystemMonitor, lansavexHost, () => AdcConfigureChannel(lansavexHost._host, channel, param, value));
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

		public int InvokeAdcHelp(LansavexInstrument.LansavexHost lansavexHost)
		{
			try
			{
				return lc.gb(App.Licensing.ProductModel.SystemMonitor, lansavexHost, () => AdcHelp(lansavexHost._host));
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}
	}
}
