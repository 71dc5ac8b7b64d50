/*
 * Forwards SI instrument commands to four native functions of LansavexCore.dll and turns their
 * outcome into exceptions. Each wrapper passes the host's _host handle and the caller's arguments
 * straight through. An ExternalException raised during the call becomes a LansavexCoreException,
 * and any nonzero return code becomes a LansavexException naming the native function. The four
 * calls differ only in what they exchange: nothing, a busy flag with an error code, a data block
 * each way, or one long outgoing block.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    internal class BasicSiProvider : IBasicSiProvider
    {
        #region LansavexCore DLL Import
        /// <summary>
        /// Cdecl must match the native exports' calling convention, since it decides which side
        /// cleans up the stack.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BasicSiSendCommand(IntPtr lansavexHost, int instrumentIndex, int command);

        /// <summary>
        /// I1 marshals the busy flag as a one-byte bool instead of the default four-byte Win32
        /// BOOL, so the native side writes a single byte.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BasicSiSendCommandGetStatus(IntPtr lansavexHost, int instrumentIndex,
        int command, [MarshalAs(UnmanagedType.I1)] out bool statusBusy, out int statusErrorCode);

        /// <summary>
        /// The uint arrays are blittable and are pinned for the call, so words the native code
        /// writes into receiveData are seen by the caller; nothing here compares dataWordsCount
        /// with the array lengths.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BasicSiSendCommandData(IntPtr lansavexHost, int instrumentIndex,
        int command, int dataWordsCount, uint[] sendData, uint[] receiveData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BasicSiSendCommandDataLong(IntPtr lansavexHost, int instrumentIndex,
        int command, int dataWordsCount, uint[] sendData);
        #endregion
        #region IBasicSiProvider Members

        /// <summary>
        /// Send simple command (no data) to a LANSAVEX/SI instrument
        /// </summary>
        public void InvokeSendCommand(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command)
        {
            int ret;
            try
            {
                ret = BasicSiSendCommand(lansavexHost._host, instrumentIndex, command);
            }
            catch (ExternalException)
            {
                // The native exception is replaced rather than wrapped, so its own message is not
                // passed on.
                throw new LansavexCoreException();
            }

            // Zero is the only success code; any other value, negative or positive, fails the
            // call.
            if (ret != 0)
                throw new LansavexException("BasicSiSendCommand exception");
        }

        /// <summary>
        /// Send simple command and get status (no data)
        /// </summary>
        public void InvokeSendCommandGetStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, out bool statusBusy, out int statusErrorCode)
        {
            int ret;
            try
            {
                // On success statusBusy and statusErrorCode come straight from the native call; a
                // nonzero statusErrorCode does not throw here, only the return code does.
                ret = BasicSiSendCommandGetStatus(lansavexHost._host, instrumentIndex, command, out statusBusy, out statusErrorCode);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("BasicSiSendCommandGetStatus exception");
        }

        /// <summary>
        /// Send command with data; sendData and receiveData may be null
        /// </summary>
        public void InvokeSendCommandData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, int dataWordsCount, uint[] sendData, uint[] receiveData)
        {
            int ret;
            try
            {
                ret = BasicSiSendCommandData(lansavexHost._host, instrumentIndex, command, dataWordsCount, sendData, receiveData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("BasicSiSendCommandData exception");
        }

        /// <summary>
        /// Send a long block of data words with one command
        /// </summary>
        public void InvokeSendCommandDataLong(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, int dataWordsCount, uint[] sendData)
        {
            int ret;
            try
            {
                ret = BasicSiSendCommandDataLong(lansavexHost._host, instrumentIndex, command, dataWordsCount, sendData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("BasicSiSendCommandDataLong exception");
        }
        #endregion
    }
}
