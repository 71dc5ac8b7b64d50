/*
 * Tests Ethernet PHYs through boundary-scan cells on a host. Each PHY is first defined under a
 * name with its transmit, receive and control cell indices, and later calls refer to that
 * interface by the same name. TestInit pairs a transmit name with a receive name, and Activate
 * follows. Data can be sent at three levels: raw, frame and packet. Each send has a matching
 * verify call that compares received data under a mask and returns a bool. Options are set one at
 * a time and then applied with a separate call.
 */
namespace Lansavex
{
    internal interface IEthernetProvider
    {
        /// <summary>
        /// The three int arrays list cell indices for the transmit, receive and control signals of
        /// the PHY named by iName.
        /// </summary>
        void InvokeEthernetDefinePHY(LansavexInstrument.LansavexHost lansavexHost, string iName, string iType, int[] txCells, int[] rxCells, int[] ctrlCells);
        void InvokeEthernetTestInit(LansavexInstrument.LansavexHost lansavexHost, string iNameTx, string iNameRx);
        void InvokeEthernetActivate(LansavexInstrument.LansavexHost lansavexHost);
        void InvokeEthernetSendRawData(LansavexInstrument.LansavexHost lansavexHost, string iName, string rawData);
        void InvokeEthernetSendFrame(LansavexInstrument.LansavexHost lansavexHost, string iName, string macDest, string macSource, string etherType, string payload);
        void InvokeEthernetSendPacket(LansavexInstrument.LansavexHost lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData);
        /// <summary>
        /// dataMask, frameMask and packetMask let the verify calls ignore parts of the received
        /// data.
        /// </summary>
        bool InvokeEthernetVerifyReceivedData(LansavexInstrument.LansavexHost lansavexHost, string iName, string rawData, string dataMask);
        bool InvokeEthernetVerifyReceivedFrame(LansavexInstrument.LansavexHost lansavexHost, string iName, string macDest, string macSource, string etherType, string payload, string frameMask);
        bool InvokeEthernetVerifyReceivedPacket(LansavexInstrument.LansavexHost lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData, string packetMask);
        void InvokeEthernetReceiveData(LansavexInstrument.LansavexHost lansavexHost, string iName);
        void InvokeEthernetReadbackPacket(LansavexInstrument.LansavexHost lansavexHost, string iName);
        /// <summary>
        /// mask limits which bits of value are written at the PHY register address.
        /// </summary>
        void InvokeEthernetWriteRegister(LansavexInstrument.LansavexHost lansavexHost, string iName, int address, int value, int mask);
        void InvokeEthernetReadRegister(LansavexInstrument.LansavexHost lansavexHost, string iName, int address, out uint value);
        /// <summary>
        /// Options staged here are applied with InvokeEthernetApplyOptions for the same iName.
        /// </summary>
        void InvokeEthernetSetOption(LansavexInstrument.LansavexHost lansavexHost, string iName, string option, int value);
        void InvokeEthernetApplyOptions(LansavexInstrument.LansavexHost lansavexHost, string iName);
        void InvokeEthernetBIST(LansavexInstrument.LansavexHost lansavexHost);
    }
}
