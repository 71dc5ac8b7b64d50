using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lansavex
{
    /// <summary>
    /// P/Invoke wrapper over the Ethernet entry points of LansavexCore. Each call passes the native
    /// handle from LansavexHost._host, and an ExternalException from the call becomes
    /// LansavexCoreException. A nonzero code becomes a LansavexException without the code, except
    /// in the Verify methods, which return the outcome as a bool.
    /// </summary>
    internal class EthernetProvider : IEthernetProvider
    {
        #region LansavexCore PInvoke methods

        /// <summary>
        /// Strings go out as ANSI char pointers under the default marshalling, and a null string
        /// arrives as a null pointer. The int arrays are pinned and passed as pointers, without
        /// their lengths.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetDefinePHY")]
        private static extern int EthernetDefinePHY(IntPtr lansavexHost, string iName, string iType, int[] txCells, int[] rxCells, int[] ctrlCells);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetTestInit")]
        private static extern int EthernetTestInit(IntPtr lansavexHost, string iNameTx, string iNameRx);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetActivate")]
        private static extern int EthernetActivate(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetSendRawData")]
        private static extern int EthernetSendRawData(IntPtr lansavexHost, string iName, string rawData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetSendFrame")]
        private static extern int EthernetSendFrame(IntPtr lansavexHost, string iName, string macDest, string macSource, string etherType, string payload);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetSendPacket")]
        private static extern int EthernetSendPacket(IntPtr lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData);

        /// <summary>
        /// The Verify entry points return 0 on a match, and the wrappers turn every other code into
        /// false.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetVerifyReceivedData")]
        private static extern int EthernetVerifyReceivedData(IntPtr lansavexHost, string iName, string rawData, string dataMask);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetVerifyReceivedFrame")]
        private static extern int EthernetVerifyReceivedFrame(IntPtr lansavexHost, string iName, string macDest, string macSource, string etherType, string payload, string frameMask);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetVerifyReceivedPacket")]
        private static extern int EthernetVerifyReceivedPacket(IntPtr lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData, string packetMask);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetReceiveData")]
        private static extern int EthernetReceiveData(IntPtr lansavexHost, string iName);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetReadbackPacket")]
        private static extern int EthernetReadbackPacket(IntPtr lansavexHost, string iName);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetWriteRegister")]
        private static extern int EthernetWriteRegister(IntPtr lansavexHost, string iName, int address, int value, int mask);

        /// <summary>
        /// value is written by the native call. It is declared out, so no initial value is sent.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetReadRegister")]
        private static extern int EthernetReadRegister(IntPtr lansavexHost, string iName, int address, out uint value);


        /// <summary>
        /// Options are stored by SetOption and only take effect through ApplyOptions.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetSetOption")]
        private static extern int EthernetSetOption(IntPtr lansavexHost, string iName, string option, int value);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetApplyOptions")]
        private static extern int EthernetApplyOptions(IntPtr lansavexHost, string iName);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EthernetBIST")]
        private static extern int EthernetBIST(IntPtr lansavexHost);

        #endregion

        #region IEthernetProvider implementation

        /// <summary>
        /// Sets up the custom Ethernet configuration with the supplied pin lists.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="iType">Phy type (MII, RMII, GMII). Not required if PHY definition has already been sent.</param>
        /// <param name="txCells">List of pin cell numbers used for transmit data.</param>
        /// <param name="rxCells">List of pin cell numbers used for receive data.</param>
        /// <param name="ctrlCells">List of pin cell numbers used for control signals.</param>
        public void InvokeEthernetDefinePHY(LansavexInstrument.LansavexHost lansavexHost, string iName, string iType, int[] txCells, int[] rxCells, int[] ctrlCells)
        {
            // iType may be null when the PHY has been defined before; it then arrives as a null
            // pointer. The three cell arrays are sent without their lengths.
            int result;
            // ExternalException covers COMException and SEHException raised by the native call.
            // Both are reported as LansavexCoreException.
            try
            {
                result = EthernetDefinePHY(lansavexHost._host, iName, iType, txCells, rxCells, ctrlCells);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetDefinePHY exception");
            }
        }

        /// <summary>
        /// Initializes the Ethernet interface on the test board.
        /// </summary>
        /// <param name="iNameTx">Name of Ethernet interface for transmit.</param>
        /// <param name="iNameRx">Name of Ethernet interface for receive.</param>
        public void InvokeEthernetTestInit(LansavexInstrument.LansavexHost lansavexHost, string iNameTx, string iNameRx)
        {
            int result;
            try
            {
                // Separate transmit and receive names let one interface send while another
                // receives.
                result = EthernetTestInit(lansavexHost._host, iNameTx, iNameRx);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetTestInit exception");
            }
        }

        /// <summary>
        /// Activates all Ethernet cores.
        /// </summary>
        public void InvokeEthernetActivate(LansavexInstrument.LansavexHost lansavexHost)
        {
            int result;
            try
            {
                // Takes no interface name and acts on all Ethernet cores of the host.
                result = EthernetActivate(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetActivate exception");
            }
        }

        /// <summary>
        /// Sends raw data using specified Ethernet interface.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="rawData">Data to be sent.</param>
        public void InvokeEthernetSendRawData(LansavexInstrument.LansavexHost lansavexHost, string iName, string rawData)
        {
            int result;
            try
            {
                // rawData is passed as text unchanged, with no length or format check here.
                result = EthernetSendRawData(lansavexHost._host, iName, rawData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetSendRawData exception");
            }
        }

        /// <summary>
        /// Sends an Ethernet frame using the specified Ethernet interface.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="macDest">Destination MAC address - 6 bytes.</param>
        /// <param name="macSource">Source MAC address - 6 bytes.</param>
        /// <param name="etherType">Two bytes used to identify the contents of the data field.</param>
        /// <param name="payload">The data bytes contained in the ethernet frame.</param>
        public void InvokeEthernetSendFrame(LansavexInstrument.LansavexHost lansavexHost, string iName, string macDest, string macSource, string etherType, string payload)
        {
            int result;
            try
            {
                // The MAC addresses, EtherType and payload are passed as strings with no length or
                // format check here.
                result = EthernetSendFrame(lansavexHost._host, iName, macDest, macSource, etherType, payload);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetSendFrame exception");
            }
        }

        /// <summary>
        /// Sends an Ethernet packet of the specified type using the specified Ethernet interface.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="packetType">The specific packet type.</param>
        /// <param name="macDest">Destination MAC address - 6 bytes.</param>
        /// <param name="macSource">Source MAC address - 6 bytes.</param>
        /// <param name="ipDest">Destination IP address - 4 bytes.</param>
        /// <param name="ipSource">Source IP address - 4 bytes.</param>
        /// <param name="extraData">Extra data bytes required for certain packet types.</param>
        public void InvokeEthernetSendPacket(LansavexInstrument.LansavexHost lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData)
        {
            int result;
            try
            {
                // packetType is passed as a plain int without validation. extraData is only needed
                // for some packet types.
                result = EthernetSendPacket(lansavexHost._host, iName, packetType, macDest, macSource, ipDest, ipSource, extraData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetSendPacket exception");
            }
        }

        /// <summary>
        /// Receives raw data using the specified Ethernet interface and verifies it against the specified data pattern.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="rawData">Data to be received.</param>
        /// <param name="dataMask">This mask is 'AND'ed with the specified data to compare only the maked bits.</param>
        public bool InvokeEthernetVerifyReceivedData(LansavexInstrument.LansavexHost lansavexHost, string iName, string rawData, string dataMask)
        {
            int result;
            try
            {
                // A mismatch returns false instead of throwing. Only a native failure surfacing as
                // ExternalException throws.
                result = EthernetVerifyReceivedData(lansavexHost._host, iName, rawData, dataMask);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            return result == 0;
        }

        /// <summary>
        /// Receives an Ethernet frame using the specified Ethernet interface and verifies the frame data against the specified fields.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="macDest">Destination MAC address - 6 bytes.</param>
        /// <param name="macSource">Source MAC address - 6 bytes.</param>
        /// <param name="etherType">Two bytes used to identify the contents of the data field.</param>
        /// <param name="payload">Expected value of the payload.</param>
        /// <param name="frameMask">This mask is 'AND'ed with the payload, when comparing to the payload field.</param>
        public bool InvokeEthernetVerifyReceivedFrame(LansavexInstrument.LansavexHost lansavexHost, string iName, string macDest, string macSource, string etherType, string payload, string frameMask)
        {
            int result;
            try
            {
                // frameMask limits the payload comparison to the masked bits. The method returns
                // true only for result 0.
                result = EthernetVerifyReceivedFrame(lansavexHost._host, iName, macDest, macSource, etherType, payload, frameMask);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            return result == 0;
        }

        /// <summary>
        /// Receives an Ethernet packet using the specified Ethernet interface and verifies it against the specified fields.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="packetType">Used to determine the type of packet to expect.</param>
        /// <param name="macDest">Destination MAC address - 6 bytes.</param>
        /// <param name="macSource">Source MAC address - 6 bytes.</param>
        /// <param name="ipDest">Destination IP address - 4 bytes.</param>
        /// <param name="ipSource">Source IP address - 4 bytes.</param>
        /// <param name="extraData">Extra data bytes required for certain packet types.</param>
        /// <param name="packetMask">This mask is 'AND'ed with the packet, when comparing to the testVector.</param>
        public bool InvokeEthernetVerifyReceivedPacket(LansavexInstrument.LansavexHost lansavexHost, string iName, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData, string packetMask)
        {
            int result;
            try
            {
                // Same contract as the other Verify wrappers: result 0 gives true, and any other
                // value, negative ones included, gives false.
                result = EthernetVerifyReceivedPacket(lansavexHost._host, iName, packetType, macDest, macSource, ipDest, ipSource, extraData, packetMask);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            return result == 0;
        }

        /// <summary>
        /// Receives data until end by using the specified Ethernet interface.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        public void InvokeEthernetReceiveData(LansavexInstrument.LansavexHost lansavexHost, string iName)
        {
            int result;
            try
            {
                // Received data is not returned to the caller; only success or failure is
                // reported.
                result = EthernetReceiveData(lansavexHost._host, iName);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetReceiveData exception");
            }
        }

        /// <summary>
        /// Receives an Ethernet packet and stores it to allow module reading.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        public void InvokeEthernetReadbackPacket(LansavexInstrument.LansavexHost lansavexHost, string iName)
        {
            int result;
            try
            {
                // The packet is kept on the native side for later reading, and nothing is returned
                // here.
                result = EthernetReadbackPacket(lansavexHost._host, iName);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetReadbackPacket exception");
            }
        }

        /// <summary>
        /// Writes a value to the specified Ethernet interface at the selected address and register.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="address">Register address.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="mask">The bits in value indicated by this mask will be written.</param>
        public void InvokeEthernetWriteRegister(LansavexInstrument.LansavexHost lansavexHost, string iName, int address, int value, int mask)
        {
            int result;
            try
            {
                // Only the bits set in mask are written, so mask 0x00FF changes just the low byte
                // of the register.
                result = EthernetWriteRegister(lansavexHost._host, iName, address, value, mask);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetWriteRegister exception");
            }
        }

        /// <summary>
        /// Reads a value from the specified Ethernet interface at the selected address and register.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="address">Register address.</param>
        /// <param name="value">The value read.</param>
        public void InvokeEthernetReadRegister(LansavexInstrument.LansavexHost lansavexHost, string iName, int address, out uint value)
        {
            int result;
            try
            {
                // value is assigned even when the call fails. The method then throws, so callers
                // never see that value.
                result = EthernetReadRegister(lansavexHost._host, iName, address, out value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetReadRegister exception");
            }
        }

        /// <summary>
        /// Sets the specified option to the specified value.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        /// <param name="option">The option.</param>
        /// <param name="value">The value.</param>
        public void InvokeEthernetSetOption(LansavexInstrument.LansavexHost lansavexHost, string iName, string option, int value)
        {
            int result;
            try
            {
                // The option takes effect only after InvokeEthernetApplyOptions is called for the
                // same interface.
                result = EthernetSetOption(lansavexHost._host, iName, option, value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetSetOption exception");
            }
        }

        /// <summary>
        /// Applies the currently set options.
        /// </summary>
        /// <param name="iName">Ethernet interface name.</param>
        public void InvokeEthernetApplyOptions(LansavexInstrument.LansavexHost lansavexHost, string iName)
        {
            int result;
            try
            {
                // Applies what InvokeEthernetSetOption stored for iName, so call it after the last
                // option is set.
                result = EthernetApplyOptions(lansavexHost._host, iName);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetApplyOptions exception");
            }
        }

        /// <summary>
        /// Runs the Ethernet built-in self test sequence.
        /// </summary>
        public void InvokeEthernetBIST(LansavexInstrument.LansavexHost lansavexHost)
        {
            int result;
            try
            {
                // Acts on the whole host. A failed self-test is reported only as a nonzero code,
                // and so as a LansavexException without detail.
                result = EthernetBIST(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("EthernetBIST exception");
            }
        }

        #endregion
    }
}
