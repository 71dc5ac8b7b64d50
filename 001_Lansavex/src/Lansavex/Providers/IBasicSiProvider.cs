/*
 * Sends numbered commands to an instrument chosen by its index on a host. Variants add a status
 * reply, a two-way word buffer, or a send-only long data transfer.
 */
namespace Lansavex
{
    internal interface IBasicSiProvider
    {
        void InvokeSendCommand(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command);
        void InvokeSendCommandGetStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, out bool statusBusy, out int statusErrorCode);
        /// <summary>
        /// dataWordsCount gives how many uint words to use from the caller-supplied sendData and
        /// receiveData arrays.
        /// </summary>
        void InvokeSendCommandData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, int dataWordsCount, uint[] sendData, uint[] receiveData);
        /// <summary>
        /// This long variant takes only sendData and has no receive buffer.
        /// </summary>
        void InvokeSendCommandDataLong(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int command, int dataWordsCount, uint[] sendData);
    }
}
