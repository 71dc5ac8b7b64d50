/*
 * Runs Ethernet stress traffic per instrument index. The calls reset, start sending a set number
 * of frames of a given size, start receiving, poll status as a bool, and then read back received
 * and error frame counts. PHY registers are reached by PHY address plus register address, and the
 * link speed is set in Mbps.
 */
namespace Lansavex
{
    internal interface IEthernetStressProvider
    {
        /// <summary>
        /// RealTimeInit is the only call here that takes no instrument index.
        /// </summary>
        void InvokeEthernetRealTimeInit(LansavexInstrument.LansavexHost lansavexHost);
        void InvokeEthernetRealTimeReset(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex);
        void InvokeEthernetRealTimeStartTx(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, uint frameCount, uint frameSize);
        void InvokeEthernetRealTimeStartRx(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex);
        bool InvokeEthernetRealTimePollStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex);
        void InvokeEthernetRealTimeGetResults(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, out uint receivedFrameCount, out uint errorFrameCount);
        /// <summary>
        /// writeMask limits which bits of writeValue are applied to the PHY register.
        /// </summary>
        void InvokeEthernetRealTimeWritePhyRegister(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress, int regAddress, uint writeValue, uint writeMask);
        void InvokeEthernetRealTimeReadPhyRegister(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress, int regAddress, out uint readValue);
        void InvokeEthernetRealTimeSetLinkSpeed(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int linkSpeedMbps);
    }
}
