/*
 * Talks to a host over a direct link instead of by instrument index. Init sets the JTAG opcodes
 * and auxiliary register layout that the later command and data calls go through.
 */
namespace Lansavex
{
    internal interface IDirectCommProvider
    {
        void InvokeDirectCommInit(LansavexInstrument.LansavexHost lansavexHost, int jtagOpcodeSelectModeReg, int jtagOpcodeSelectDataReg, int jtagAuxRegLen, int jtagAuxRegOpcodeMode, int jtagAuxRegOpcodeData);
        void InvokeDirectCommSendCommand(LansavexInstrument.LansavexHost lansavexHost, int command);
        void InvokeDirectCommSendCommandGetStatus(LansavexInstrument.LansavexHost lansavexHost, int command, out bool statusBusy, out int statusErrorCode);
        void InvokeDirectCommSendCommandData(LansavexInstrument.LansavexHost lansavexHost, int command, int dataWordsCount, uint[] sendData, uint[] receiveData);
        /// <summary>
        /// The transfer is split into chunks of chunkSizeInWords words. dataWordsCount sets the
        /// total length of the caller-supplied buffers.
        /// </summary>
        void InvokeDirectCommSendRecvLongData(LansavexInstrument.LansavexHost lansavexHost, int dataWordsCount, uint[] sendData, uint[] receiveData, int chunkSizeInWords);
    }
}
