/*
 * Binds the Ethernet real-time functions exported by the native LansavexCore.dll and wraps each
 * one for EthernetStress. Every wrapper passes the host's native handle through and turns an
 * ExternalException from the native call into LansavexCoreException. Each wrapper that gets an
 * error code turns a nonzero return into a LansavexException naming the native function. The poll
 * wrapper returns the native boolean directly and has no error code to check.
 */
using System.Runtime.InteropServices;

namespace Lansavex
{
	/// <summary>
	/// Holds no state: every method takes the host and instrument index on each call.
	/// </summary>
	internal class EthernetStressProvider : IEthernetStressProvider
	{
		public void InvokeEthernetRealTimeInit(LansavexInstrument.LansavexHost lansavexHost)
		{
			int lastError;

			try
			{
				// _host is the native pointer passed to every imported function.
				lastError = EthernetRealTimeInit(lansavexHost._host);
			}
			catch (ExternalException)
			{
				// Native failures surface as LansavexCoreException without the caught exception
				// attached.
				throw new LansavexCoreException();
			}

			// A nonzero return is an error code. Only the fact of failure is reported, not the
			// code's value.
			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeInit exception");
			}
		}

		public void InvokeEthernetRealTimeReset(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex)
		{
			int lastError;

			try
			{
				lastError = EthernetRealTimeReset(lansavexHost._host, instrumentIndex);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeReset exception");
			}
		}

		public void InvokeEthernetRealTimeStartTx(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, uint frameCount,
			uint frameSize)
		{
			int lastError;

			try
			{
				lastError = EthernetRealTimeStartTx(lansavexHost._host, instrumentIndex, frameCount, frameSize);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeStartTx exception");
			}
		}

		public void InvokeEthernetRealTimeStartRx(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex)
		{
			int lastError;

			try
			{
				lastError = EthernetRealTimeStartRx(lansavexHost._host, instrumentIndex);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeStartRx exception");
			}
		}

		public bool InvokeEthernetRealTimePollStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex)
		{
			try
			{
				// EthernetStress treats true on the sending instrument as completion of
				// transmission.
				return EthernetRealTimePollStatus(lansavexHost._host, instrumentIndex);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

		public void InvokeEthernetRealTimeGetResults(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex,
			out uint receivedFrameCount, out uint errorFrameCount)
		{
			int lastError;

			try
			{
				// The native call fills both counters. EthernetStress reads them during and after
				// a run.
				lastError = EthernetRealTimeGetResults(lansavexHost._host, instrumentIndex, out receivedFrameCount, out errorFrameCount);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeGetResults exception");
			}
		}

		public void InvokeEthernetRealTimeWritePhyRegister(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress,
			int regAddress, uint writeValue, uint writeMask)
		{
			int lastError;

			try
			{
				// writeValue and writeMask are passed unchanged. EthernetStress builds them as
				// pairs of bit values and bit masks.
				lastError = EthernetRealTimeMdioWrite(lansavexHost._host, instrumentIndex, phyAddress, regAddress, writeValue,
					writeMask);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeMdioWrite exception");
			}
		}

		public void InvokeEthernetRealTimeReadPhyRegister(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress,
			int regAddress, out uint readValue)
		{
			int lastError;

			try
			{
				lastError = EthernetRealTimeMdioRead(lansavexHost._host, instrumentIndex, phyAddress, regAddress, out readValue);
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}

			if (lastError != 0)
			{
				throw new LansavexException("EthernetRealTimeMdioRead exception");
			}
		}

		public void InvokeEthernetRealTimeSetLinkSpeed(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int linkSpeedMbps)
		{
			try
			{
				// Unlike the other wrappers, this one checks the error code inside the try block.
				if (EthernetRealTimeSetLinkSpeed(lansavexHost._host, instrumentIndex, linkSpeedMbps) != 0)
				{
					throw new LansavexException("EthernetRealTimeSetLinkSpeed exception");
				}
			}
			catch (ExternalException)
			{
				throw new LansavexCoreException();
			}
		}

		// Init within given Lansavex Host Instance all resources used by following functions.
		// Returns 0 for success; otherwise an error code.
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeInit(System.IntPtr lansavexHost);

		/// <summary>
		/// Same convention as EthernetRealTimeInit: cdecl, returning 0 on success.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeReset(System.IntPtr lansavexHost, int instrumentIndex);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeStartTx(System.IntPtr lansavexHost, int instrumentIndex, uint frameCount, uint frameSize);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeStartRx(System.IntPtr lansavexHost, int instrumentIndex);

		/// <summary>
		/// The native function returns a one-byte boolean, so it is marshalled as I1 instead of the
		/// default four-byte BOOL.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool EthernetRealTimePollStatus(System.IntPtr lansavexHost, int instrumentIndex);

		/// <summary>
		/// The out parameters are marshalled as pointers that the native side fills.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeGetResults(System.IntPtr lansavexHost, int instrumentIndex, out uint receivedFrameCount,
				out uint errorFrameCount);

		/// <summary>
		/// writeMask travels alongside writeValue so a single call can change selected bits.
		/// </summary>
		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeMdioWrite(System.IntPtr lansavexHost, int instrumentIndex, int phyAddress, int regAddress, uint writeValue,
				uint writeMask);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeMdioRead(System.IntPtr lansavexHost, int instrumentIndex, int phyAddress, int regAddress, out uint readValue);

		[DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int
			EthernetRealTimeSetLinkSpeed(System.IntPtr lansavexHost, int instrumentIndex, int linkSpeedMbps);
	}
}
