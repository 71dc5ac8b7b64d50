/*
 * Wraps the native UART functions of LansavexCore.dll behind IUartProvider. Each Invoke method
 * passes the host's native handle `_host` and the instrument id to the matching Cdecl export. An
 * ExternalException from the call becomes a LansavexCoreException. Except for the query, a nonzero
 * return code becomes a LansavexException named after the native function.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    internal class UartProvider : IUartProvider
    {
        #region Native methods

        /// <summary>
        /// Every bool parameter is marshalled as UnmanagedType.I1, a one-byte value, not the
        /// default four-byte Win32 BOOL, so the native side must use one-byte booleans.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void UartQueryInfo(IntPtr lansavexHost, int instrumentId, out int maxMsgLength, out int defaultBaudRate, [MarshalAs(UnmanagedType.I1)] out bool defaultParityBitEnabled, [MarshalAs(UnmanagedType.I1)] out bool defaultParityBitEven, [MarshalAs(UnmanagedType.I1)] out bool defaultStopBitDoubled, [MarshalAs(UnmanagedType.I1)] out bool parityConfigurable, [MarshalAs(UnmanagedType.I1)] out bool stopBitsConfigurable);
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UartReset(IntPtr lansavexHost, int instrumentId);
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UartStatus(IntPtr lansavexHost, int instrumentId, [MarshalAs(UnmanagedType.I1)] out bool receiveErrors);
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UartConfigure(IntPtr pLansavexHost, int instrumentid, int baudRate, [MarshalAs(UnmanagedType.I1)] bool parityEnable, [MarshalAs(UnmanagedType.I1)] bool parityEven, [MarshalAs(UnmanagedType.I1)] bool doubledStopBit);
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UartWriteData(IntPtr pLansavexHost, int instrumentId, byte[] data, int dataSize);
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UartReadData(IntPtr pLansavexHost, int instrumentId, out int dataCount, byte[] buffer, int bufferSize);

        #endregion Native methods

        #region IUartProvider

        /// <summary>
        /// Returns the instrument's message length limit, its default framing and whether parity
        /// and stop bits can be changed. All seven values are out parameters filled by the native
        /// call.
        /// </summary>
        public void InvokeUartQueryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out int maxMsgLength, out int defaultBaudRate, out bool defaultParityBitEnabled, out bool defaultParityBitEven, out bool defaultStopBitDoubled, out bool parityConfigurable, out bool stopBitsConfigurable)
        {
            try
            { 
                // The native query returns void, so unlike the other wrappers no return code is
                // checked here; only a thrown ExternalException is reported.
                UartQueryInfo(lansavexHost._host, instrumentId, out maxMsgLength, out defaultBaudRate, out defaultParityBitEnabled, out defaultParityBitEven, out defaultStopBitDoubled, out parityConfigurable, out stopBitsConfigurable); 
            }
            catch (ExternalException)
            { throw new LansavexCoreException(); }
        }

        public void InvokeUartReset(LansavexInstrument.LansavexHost lansavexHost, int instrumentId)
        {
            int returnValue;
            try
            { returnValue = UartReset(lansavexHost._host, instrumentId); }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            // Zero means success; any other value, positive or negative, throws.
            if (returnValue != 0)
            { throw new LansavexException("UartReset exception"); }
        }

        /// <summary>
        /// Reports through `receiveErrors` whether the receiver saw errors; a nonzero return code
        /// throws after the out value has been set.
        /// </summary>
        public void InvokeUartStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out bool receiveErrors)
        {
            int returnValue;
            try
            { returnValue = UartStatus(lansavexHost._host, instrumentId, out receiveErrors); }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            if (returnValue != 0)
            { throw new LansavexException("UartStatus exception"); }
        }

        /// <summary>
        /// Passes the baud rate and the three framing flags unchanged; any range checking happens
        /// in the native code.
        /// </summary>
        public void InvokeUartConfigure(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int baudRate, bool parityEnable, bool parityEven, bool doubledStopBit)
        {
            int returnValue;
            try
            { returnValue = UartConfigure(lansavexHost._host, instrumentId, baudRate, parityEnable, parityEven, doubledStopBit); }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            if (returnValue != 0)
            { throw new LansavexException("UartConfigure exception"); }
        }

        public void InvokeUartWriteData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, byte[] data)
        {
            int returnValue;
            // The size sent is `data.Length`, so the whole array is written; a null array throws
            // NullReferenceException before the native call.
            try
            { returnValue = UartWriteData(lansavexHost._host, instrumentId, data, data.Length); }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            if (returnValue != 0)
            { throw new LansavexException("UartWriteData exception"); }
        }

        public void InvokeUartReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, byte[] buffer, out int dataCount)
        {
            int returnValue;
            try
            { 
                // The native side is told the buffer's capacity and reports through `dataCount`
                // how many bytes the message holds.
                returnValue = UartReadData(lansavexHost._host, instrumentId, out dataCount, buffer, buffer.Length);
                // If the reported count exceeds the buffer, for example 80 against a 64-byte
                // buffer, this throws "...80>64". The check runs before the return code is
                // checked, so an overrun is reported even when the return code is nonzero.
                if (dataCount > buffer.Length)
                    throw new LansavexException("UartReadData - buffer overrun - received message is longer than allocated buffer: " + dataCount.ToString() + ">" + buffer.Length.ToString()); 
            }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            if (returnValue != 0)
            { throw new LansavexException("UartReadData exception");}
        }

        #endregion IUartProvider
    }
}
