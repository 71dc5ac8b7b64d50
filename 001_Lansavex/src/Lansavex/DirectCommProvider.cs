using System;
using System.Runtime.InteropServices;
using static Lansavex.LansavexInstrument;

namespace Lansavex
{
    /// <summary>
    /// Thin P/Invoke wrapper over the DirectComm entry points of LansavexCore. Every call passes
    /// the native handle held in LansavexHost._host. A nonzero return code becomes a
    /// LansavexException that does not carry the code, and an ExternalException from the call
    /// becomes a LansavexCoreException.
    /// </summary>
    internal class DirectCommProvider : IDirectCommProvider
    {
        #region LansavexCore DLL Import
        /// <summary>
        /// DirectCommInit returns void. Its wrapper can only report failure through an
        /// ExternalException, since there is no return code to check.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DirectCommInit(IntPtr lansavexHost, int jtagOpcodeSelectModeReg,
            int jtagOpcodeSelectDataReg, int jtagAuxRegLen, int jtagAuxRegOpcodeMode, int jtagAuxRegOpcodeData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DirectCommSendCommand(IntPtr lansavexHost,
        int command);

        /// <summary>
        /// statusBusy is marshalled as a one-byte bool (I1). Without the attribute, the default
        /// bool marshalling would use a four-byte value.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DirectCommSendCommandGetStatus(IntPtr lansavexHost,
        int command, [MarshalAs(UnmanagedType.I1)] out bool statusBusy, out int statusErrorCode);

        /// <summary>
        /// uint arrays are blittable and are pinned for the call, so the native side reads and
        /// writes the managed buffers directly. Only dataWordsCount tells it how many words to use,
        /// because the array lengths are not passed.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DirectCommSendCommandData(IntPtr lansavexHost,
        int command, int dataWordsCount, uint[] sendData, uint[] receiveData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DirectCommSendRecvLongData(IntPtr lansavexHost,
        int dataWordsCount, uint[] sendData, uint[] receiveData, int chunkSizeInWords);
        #endregion
        #region IDirectCommProvider Members

        /// <summary>
        /// Init DirectComm (cores with direct communication mode).
        /// </summary>
        /// <param name="lansavexHost">Lansavex host object</param>
        /// <param name="jtagOpcodeSelectModeReg">Jtag alternative OPCODE to to write mode register</param>
        /// <param name="jtagOpcodeSelectDataReg">Jtag alternative OPCODE to to write data register</param>
        /// <param name="jtagAuxRegLen">Length of auxiliary register</param>
        /// <param name="jtagAuxRegOpcodeMode">OPCODE to write auxiliary register in mode</param>
        /// <param name="jtagAuxRegOpcodeData">OPCODE to write auxiliary register in data mode</param>
        public void InvokeDirectCommInit(LansavexHost lansavexHost, int jtagOpcodeSelectModeReg,
            int jtagOpcodeSelectDataReg, int jtagAuxRegLen, int jtagAuxRegOpcodeMode, int jtagAuxRegOpcodeData)
        {
            // ExternalException is the base of COMException and SEHException. A native failure
            // that surfaces as either one is mapped to LansavexCoreException.
            try
            {
                DirectCommInit(lansavexHost._host,
                    jtagOpcodeSelectModeReg,
                    jtagOpcodeSelectDataReg,
                    jtagAuxRegLen,
                    jtagAuxRegOpcodeMode,
                    jtagAuxRegOpcodeData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Send simple command (no data)
        /// Call returns after execution completed
        /// </summary>
        /// <param name="lansavexHost">Lansavex host object</param>
        /// <param name="command">Command code</param>
        public void InvokeDirectCommSendCommand(LansavexHost lansavexHost, int command)
        {
            int ret;
            try
            {
                ret = DirectCommSendCommand(lansavexHost._host, command);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("DirectCommSendCommand exception");
        }

        /// <summary>
        /// Send simple command and get status (no data)
        /// Call will wait until busy state will change to false
        /// </summary>
        /// <param name="lansavexHost">Lansavex host object</param>
        /// <param name="command">Command code</param>
        public void InvokeDirectCommSendCommandGetStatus(LansavexHost lansavexHost, int command, out bool statusBusy, out int statusErrorCode)
        {
            int ret;
            try
            {
                // The out values only matter when the call returns 0. On any other code the method
                // throws, and the caller never reads them.
                ret = DirectCommSendCommandGetStatus(lansavexHost._host, command, out statusBusy, out statusErrorCode);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("DirectCommSendCommandGetStatus exception");
        }

        /// <summary>
        /// Send simple command with data
        /// Maximum amount of data to send transfer - 508 bytes (127 * 4 bytes)
        /// Call returns after execution completed
        /// </summary>
        /// <param name="lansavexHost">Lansavex host object</param>
        /// <param name="command">Command code</param>
        /// <param name="dataWordsCount">Size of input data in words(32 bit dwords)</param>
        /// <param name="sendData">Send data array</param>
        /// <param name="receiveData">Receive data array</param>
        public void InvokeDirectCommSendCommandData(LansavexHost lansavexHost, int command, int dataWordsCount, uint[] sendData, uint[] receiveData)
        {
            int ret;
            try
            {
                ret = DirectCommSendCommandData(lansavexHost._host, command, dataWordsCount, sendData, receiveData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("DirectCommSendCommandData exception");
        }

        /// <summary>
        /// Send long data with byte count
        /// The same command code is evoked  when using multiple DirectCommand commands ( for loading bin images into Flash memroy, for example)
        /// </summary>
        /// <param name="lansavexHost">Lansavex host object</param>
        /// <param name="dataWordsCount">Size of input data in words</param>
        /// <param name="sendData">Send data array</param>
        /// <param name="receiveData">Received data array</param>
        /// <param name="chunkSizeInWords">Chunk size in words (32 bit). Valid values 1..127</param>
        public void InvokeDirectCommSendRecvLongData(LansavexHost lansavexHost, int dataWordsCount, uint[] sendData, uint[] receiveData, int chunkSizeInWords)
        {
            // chunkSizeInWords is not range-checked here. Values outside the documented 1..127
            // reach the native call unchanged.
            int ret;
            try
            {
                ret = DirectCommSendRecvLongData(lansavexHost._host, dataWordsCount, sendData, receiveData, chunkSizeInWords);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (ret != 0)
                throw new LansavexException("DirectCommSendRecvLongData exception");
        }
        #endregion
    }
}
