/*
 * Sets up Ethernet PHYs on a tester host, then runs send-and-verify tests between them or toward a
 * PC. DefinePHY checks the pin lists for the chosen interface type and turns each pin name into a
 * Testbus cell index. It stores the result as a Phy under its upper-cased alias and points
 * lansavexHost at the host owning the first TX pin. Init takes a "TX->RX" connection, defines any
 * PHY not yet set up, then initialises, activates, sets options and applies them through the
 * provider. Test checks the data description, builds a Data record and hands it to sendData, which
 * arms the receiver, transmits and verifies. Call order is DefinePHY, then optionally
 * DefinePC_Mac_address, then Init, then Test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lansavex
{
    public class Ethernet : LansavexInstrument
    {
        /// <summary>
        /// Every hardware action goes through this provider; the internal constructors let another
        /// implementation be supplied in its place.
        /// </summary>
        readonly IEthernetProvider _provider;

        /// <summary>
        /// Replaced on every DefinePHY call, so the most recent call decides which host all later
        /// provider calls use. It stays null until DefinePHY has run, which is what the "not yet
        /// been configured" guards check.
        /// </summary>
        LansavexHost lansavexHost;
        /// <summary>
        /// Keyed by upper-cased alias. Dictionary.Add throws ArgumentException if the same alias is
        /// defined twice.
        /// </summary>
        Dictionary<string, Phy> phys;

        /// <summary>
        /// Read only when the receiving side of a connection is "PC". It is null until
        /// DefinePC_Mac_address runs, and Init refuses a PC connection while it is null.
        /// </summary>
        string pcMacAddress;

        /// <summary>
        /// Public entry point that uses the default EthernetProvider.
        /// </summary>
        public Ethernet(Testbus testbus) : this(new EthernetProvider(), testbus)
        {
        }

        /// <summary>
        /// The three internal constructors differ only in which base constructor they call; each
        /// starts with an empty PHY table.
        /// </summary>
        internal Ethernet(IEthernetProvider provider, Testbus testbus) : base(testbus)
        {
            _provider = provider;
            phys = new Dictionary<string, Phy>();
        }

        internal Ethernet(IEthernetProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider)
            : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;
            phys = new Dictionary<string, Phy>();
        }

        internal Ethernet(IEthernetProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
            phys = new Dictionary<string, Phy>();
        }

        /// <summary>
        /// Each control list has exactly 8 entries, and only positions 3 to 7 may be "NC". Every
        /// other pin must resolve to a real cell, or the method throws before anything is stored.
        /// </summary>
        public void DefinePHY(string phyAlias, int phyAddr, string type, string[] options, string[] txPins, string[] rxPins, string[] ctrlPins, string masterDeviceName)
        {
            // The host is found from the full "device.pin" location of the first TX pin, before
            // any count check.
            var dataCellName = masterDeviceName + "." + txPins[0];
            // This overwrites the shared host even if a check below later throws.
            lansavexHost = GetLansavexHostByFullLocation(dataCellName);


            int countTxPins;
            int countRxPins;
            int countCtrlPins = 8;

            // Upper-casing makes "rmii" and "RMII" equivalent, and the upper-case form is what
            // gets stored in Phy.Type.
            type = type.ToUpper();

            // Check Ethernet type    
            if (type == "MII")
            {
                // Expected pin counts per type, TX/RX: MII 5/4, RMII 3/2, GMII 10/8, RGMII 6/4.
                // For example, RMII with 3 TX and 2 RX pins passes, and RMII with 4 TX pins
                // throws.
                countTxPins = 5;
                countRxPins = 4;
            }
            else if (type == "RMII")
            {
                countTxPins = 3;
                countRxPins = 2;
            }
            else if (type == "GMII")
            {
                countTxPins = 10;
                countRxPins = 8;
            }
            else if (type == "RGMII")
            {
                countTxPins = 6;
                countRxPins = 4;
            }
            else
            {
                throw new LansavexException("Incorrect Ethernet type: " + type);
            }

            // All counts are checked before any cell lookup, so a wrong count fails without
            // querying Testbus.
            if (txPins.Length != countTxPins)
            {
                throw new LansavexException("Incorrect " + type + " Ethernet Tx data cells count: " + txPins.Length.ToString() + ". Expected: " + countTxPins.ToString());
            }

            if (rxPins.Length != countRxPins)
            {
                throw new LansavexException("Incorrect " + type + " Ethernet Rx data cells count: " + rxPins.Length.ToString() + ". Expected: " + countRxPins.ToString());
            }

            if (ctrlPins.Length != countCtrlPins)
            {
                throw new LansavexException("Incorrect " + type + " Ethernet control cells count: " + ctrlPins.Length.ToString() + ". Expected: " + countCtrlPins.ToString());
            }

            // Create arrays with actual cells indexes for Tx, Rx pins from Testbus
            var txIndexes = new int[countTxPins];
            // The tester drives the TX pins, so each one must have an output cell; an index of -1
            // means the pin has none.
            for (var i = 0; i < countTxPins; i++)
            {
                var txCellLocation = this.Testbus.GetCellLocation(masterDeviceName + "." + txPins[i]);
                if (txCellLocation.OutputCellIndex != -1)
                {
                    txIndexes[i] = txCellLocation.OutputCellIndex;
                }
                else
                {
                    throw new LansavexException("Unsupported Ethernet TX pin: " + masterDeviceName + "." + txPins[i] + ". Check pin syntax (missing '#'?) and IPL");
                }
            }

            var rxIndexes = new int[countRxPins];
            // The tester samples the RX pins, so here the input cell index is required instead.
            for (var i = 0; i < countRxPins; i++)
            {
                var rxCellLocation = this.Testbus.GetCellLocation(masterDeviceName + "." + rxPins[i]);
                if (rxCellLocation.InputCellIndex != -1)
                {
                    rxIndexes[i] = rxCellLocation.InputCellIndex;
                }
                else
                {
                    throw new LansavexException("Unsupported Ethernet RX pin: " + masterDeviceName + "." + rxPins[i] + ". Check pin syntax (missing '#'?) and IPL");
                }
            }

            var ctrlIndexes = new int[countCtrlPins];
            for (var i = 0; i < countCtrlPins; i++)
            {
                // Positions 0 to 2 must always be real pins; "NC" there is rejected.
                if (ctrlPins[i] == "NC") // Special name for not connected cells
                {
                    if ((i == 3) || (i == 4) || (i == 5) || (i == 6) || (i == 7)) // ETH_TXCTL, ETH_TXEN, ETH_MDIO, ETH_MDC, ETH_RESET
                    {
                        ctrlIndexes[i] = -1; // -1 means not connected cell
                    }
                    else
                    {
                        throw new LansavexException("Unsupported configuration. 'NC' pin defined at control pins location #" + i.ToString());
                    }
                }
                else
                {
                    // Connected control pins, like TX pins, must have an output cell.
                    var ctrlCellLocation = this.Testbus.GetCellLocation(masterDeviceName + "." + ctrlPins[i]);
                    if (ctrlCellLocation.OutputCellIndex != -1)
                    {
                        ctrlIndexes[i] = ctrlCellLocation.OutputCellIndex;
                    }
                    else
                    {
                        throw new LansavexException("Unsupported Ethernet control pin: " + masterDeviceName + "." + ctrlPins[i] + ". Check pin syntax (missing '#'?) and IPL");
                    }
                }
            }

            // The PHY starts uninitialised. parseConnection also upper-cases aliases, so lookups
            // ignore case; a repeated alias throws from Dictionary.Add.
            phys.Add(phyAlias.ToUpper(), new Phy(phyAddr, type, options, txIndexes, rxIndexes, ctrlIndexes));
        }

        /// <summary>
        /// Stored as given, with no format check.
        /// </summary>
        public void DefinePC_Mac_address(string macAddress)
        {
            pcMacAddress = macAddress;
        }

        public void Init(string connection, int speed)
        {
            EnsureIpLibraryDefined();

            string txAlias;
            Phy txPhy = null;

            string rxAlias;
            Phy rxPhy = null;

            // Throws on a malformed connection or unknown alias. rxPhy comes back null when the
            // receiver is "PC" or the same alias as the transmitter.
            parseConnection(connection, out txAlias, out txPhy, out rxAlias, out rxPhy);

            // A PC receiver needs the PC MAC, because sendData expects the reply to carry it as
            // the source address.
            if (rxAlias == "PC")
            {
                if (pcMacAddress == null)
                {
                    throw new LansavexException("PC MAC address is not set. Define PC MAC address using DefinePC_Mac_address() function before Init().");
                }
            }

            // Initiliazed is set only by setPhyOptions, so a second Init skips redefinition but
            // still repeats test init, activation and option setting.
            if (!txPhy.Initiliazed)
            {
                _provider.InvokeEthernetDefinePHY(lansavexHost, txAlias, txPhy.Type, txPhy.TxCells, txPhy.RxCells, txPhy.CtrlCells);
            }

            // For a loopback ("A->A") or a PC receiver only the TX PHY exists, and rxPhy is null
            // there, so this guard also avoids dereferencing it.
            if ((rxAlias != txAlias) && (rxAlias != "PC"))
            {
                if (!rxPhy.Initiliazed)
                {
                    _provider.InvokeEthernetDefinePHY(lansavexHost, rxAlias, rxPhy.Type, rxPhy.TxCells, rxPhy.RxCells, rxPhy.CtrlCells);
                }
            }

            // Both aliases are passed as given, including the literal "PC".
            _provider.InvokeEthernetTestInit(lansavexHost, txAlias, rxAlias);

            // Activation comes before the options are set and applied below.
            _provider.InvokeEthernetActivate(lansavexHost);

            // Options are pushed for each PHY first, and only then applied, once per distinct PHY.
            setPhyOptions(txAlias, txPhy, speed);

            if ((rxAlias != txAlias) && (rxAlias != "PC"))
            {
                setPhyOptions(rxAlias, rxPhy, speed);
            }

            _provider.InvokeEthernetApplyOptions(lansavexHost, txAlias);

            if ((rxAlias != txAlias) && (rxAlias != "PC"))
            {
                _provider.InvokeEthernetApplyOptions(lansavexHost, rxAlias);
            }
        }

        /// <summary>
        /// Runs a RAW_DATA test with the built-in default pattern.
        /// </summary>
        public bool Test(string connection)
        {
            return Test(connection, new string[] { "RAW_DATA" });
        }

        /// <summary>
        /// Returns false, rather than throwing, when the link cannot be armed or the received data
        /// does not verify. Bad arguments or an uninitialised PHY throw LansavexException.
        /// </summary>
        public bool Test(string connection, string[] data)
        {
            bool result = false;

            string txAlias;
            Phy txPhy = null;

            string rxAlias;
            Phy rxPhy = null;

            parseConnection(connection, out txAlias, out txPhy, out rxAlias, out rxPhy);

            // The TX PHY must have completed Init, meaning setPhyOptions marked it; a PC or
            // loopback receiver needs no separate check.
            if (!txPhy.Initiliazed)
            {
                throw new LansavexException("TX Phy has not been initiliazed: " + txAlias);
            }

            if (rxAlias != txAlias && rxAlias != "PC")
            {
                if (!rxPhy.Initiliazed)
                {
                    throw new LansavexException("RX Phy has not been initiliazed: " + rxAlias);
                }
            }

            Data ethData = null;
            // Only the keyword in data[0] is case-insensitive; the fields that follow are checked
            // as given.
            switch (data[0].ToUpper())
            {
                //RAW_DATA
                case "RAW_DATA":
                    // Accepted forms are 1, 2 or 3 elements: default pattern, custom hex data, or
                    // custom hex data plus a hex expect mask.
                    if (data.Length > 3)
                    {
                        throw new LansavexException("Unsupported 'RAW_DATA' format. Expected: ['RAW_DATA']/ ['RAW_DATA', 'Data-in-hex-format'/ ['RAW_DATA', 'Data-in-hex-format', 'ExpectMask']");
                    }

                    // The hex regex needs at least one character, so an empty data string or mask
                    // is rejected here.
                    if (data.Length > 1)
                    {
                        if (!this.OnlyHexInString(data[1]))
                        {
                            throw new LansavexException("Only hex data allowed': " + data[1]);
                        }

                        if (data.Length > 2)
                        {
                            if (!this.OnlyHexInString(data[2]))
                            {
                                throw new LansavexException("Only hex data allowed': " + data[2]);
                            }

                            ethData = new Data(data[1], data[2]);
                        }
                        else
                        {
                            ethData = new Data(data[1]);
                        }
                    }
                    else
                    {
                        // Default payload of 16 bytes (32 hex digits), used when only "RAW_DATA"
                        // is given.
                        ethData = new Data("5A5A5A5AA5A5A5A50123456789ABCDEF");
                    }
                    break;

                //ETHERNET_FRAME
                case "ETHERNET_FRAME":  
                    // Accepted lengths are 1 (defaults), 5 (two MACs, EtherType, payload) or 6
                    // (plus expect mask).
                    if (data.Length != 1 && data.Length != 5 && data.Length != 6)
                    {
                        throw new LansavexException("Unsupported 'ETHERNET_FRAME' format. Expected: ['ETHERNET_FRAME']/ ['ETHERNET_FRAME', 'MacDest', 'MacSource', 'EthernetType', 'Payload']/ ['ETHERNET_FRAME', 'MacDest', 'MacSource', 'EthernetType', 'Payload', 'ExpectMask']");
                    }

                    if (data.Length > 1)
                    {
                        // Every field, mask included, must be non-empty hex. So an explicit empty
                        // payload is rejected even though the default frame uses "".
                        for (var i = 1; i < data.Length; i++)
                        {
                            if (!this.OnlyHexInString(data[i]))
                            {
                                throw new LansavexException("Only hex data allowed': " + data[i]);
                            }
                        }

                        // 12 hex digits make 6 bytes, for example "1234567890AB".
                        if (data[1].Length != 12)
                        {
                            throw new LansavexException("MAC address should be 6 octets (12 hex symbols): " + data[1]);
                        }

                        if (data[2].Length != 12)
                        {
                            throw new LansavexException("MAC address should be 6 octets (12 hex symbols): " + data[2]);
                        }

                        // data[3] is the EtherType field and must be exactly 4 hex digits, for
                        // example "0800".
                        if (data[3].Length != 4)
                        {
                            throw new LansavexException("MAC address should be 2 octets (4 hex symbols): " + data[3]);
                        }

                        // The payload must be whole bytes, so "ABC" fails and "ABCD" passes.
                        if (data[4].Length % 2 != 0)
                        {
                            throw new LansavexException("Payload should have even number of symbols: " + data[4]);
                        }

                        if (data.Length == 5)
                        {
                            ethData = new Data(data[1], data[2], data[3], data[4]);
                        }
                        else if (data.Length == 6)
                        {
                            ethData = new Data(data[1], data[2], data[3], data[4], data[5]);
                        }
                    }
                    else
                    {
                        // Default frame: fixed MACs, EtherType 0800 and an empty payload.
                        ethData = new Data("1234567890AB", "BA0987654321", "0800", "");
                    }
                    break;

                //ETHERNET_PACKET
                case "ETHERNET_PACKET":
                    // Accepted lengths are 1 (defaults), 7 (type, two MACs, two IPs, extra data)
                    // or 8 (plus expect mask).
                    if (data.Length != 1 && data.Length != 7 && data.Length != 8)
                    {
                        throw new LansavexException("Unsupported 'ETHERNET_PACKET' format. Expected: ['ETHERNET_PACKET']/ ['ETHERNET_PACKET', 'PacketType', 'MacDest', 'MacSource', 'IpDest', 'IpSource', 'ExtraData']/ ['ETHERNET_PACKET', 'PacketType', 'MacDest', 'MacSource', 'IpDest', 'IpSource', 'ExtraData', 'ExpectMask']");
                    }

                    if (data.Length > 1)
                    {
                        // Packet type names are matched case-sensitively; "arp_request" is
                        // rejected.
                        if (!this.AllowedPacketTypes(data[1]))
                        {
                            throw new LansavexException("Unsupported 'PacketType': " + data[1]);
                        }

                        if (!this.OnlyHexInString(data[2]))
                        {
                            throw new LansavexException("Only hex data allowed': " + data[2]);
                        }

                        if (!this.OnlyHexInString(data[3]))
                        {
                            throw new LansavexException("Only hex data allowed': " + data[3]);
                        }

                        // Both IPs must be dotted quads with each part 0 to 255.
                        if (!this.IpInString(data[4]))
                        {
                            throw new LansavexException("Incorrect format of IP address': " + data[4]);
                        }

                        if (!this.IpInString(data[5]))
                        {
                            throw new LansavexException("Incorrect format of IP address': " + data[5]);
                        }

                        // Unlike the other hex fields, extra data may be an empty string.
                        if (data[6] != "" && !this.OnlyHexInString(data[6]))
                        {
                            throw new LansavexException("Only hex data allowed': " + data[6]);
                        }

                        if (data[2].Length != 12)
                        {
                            throw new LansavexException("MAC address should be 6 octets (12 hex symbols): " + data[2]);
                        }

                        if (data[3].Length != 12)
                        {
                            throw new LansavexException("MAC address should be 6 octets (12 hex symbols): " + data[3]);
                        }

                        // The expect mask in data[7] is passed on without a hex check.
                        if (data.Length == 7)
                        {
                            ethData = new Data(data[1], data[2], data[3], data[4], data[5], data[6]);
                        }
                        else if (data.Length == 8)
                        {
                            ethData = new Data(data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
                        }
                    }
                    else
                    {
                        // Default is an ARP request with identical MAC and IP for source and
                        // destination.
                        ethData = new Data("ARP_REQUEST", "1234567890AB", "1234567890AB", "192.168.1.1", "192.168.1.1", "");
                    }
                    break;

                default:
                    throw new LansavexException("Unsupported data type : " + data[0] + ". Allowed: 'RAW_DATA' / 'ETHERNET_FRAME' / 'ETHERNET_PACKET'");
            }

            result = sendData(txAlias, rxAlias, ethData);
            return result;
        }

        /// <summary>
        /// Arms the receiver, transmits, then asks the provider to verify what arrived. DataType
        /// picks the send and verify pair.
        /// </summary>
        bool sendData(string txAlias, string rxAlias, Data ethData)
        {
            var result = false;
            // Traffic to a "PC" comes back on the transmitting PHY, so that PHY is armed and
            // checked for the reply.
            var realRxAlias = (rxAlias == "PC") ? txAlias : rxAlias; 
            ReportInfo("...sending/receiving Ethernet data...");
            try
            {
                // Only LansavexException is caught here; it is reported as a link failure and
                // makes the test return false. Any other exception propagates.
                ReceiveData(realRxAlias);
            }
            catch (LansavexException)
            {
                ReportInfo("LINK FAILED!");
                return false;
            }

            // DataType is 1, 2 or 3, set by the matching Data constructor.
            switch (ethData.DataType)
            {
                 //RAW_DATA
                case 1: 
                    // The Ethernet preamble (seven 0x55 bytes) and the start-of-frame delimiter
                    // 0xD5 are prepended for sending only; verification compares against the bare
                    // data.
                    SendRawData(txAlias, "55555555555555D5" + ethData.RawData);
                    result = VerifyReceivedData(realRxAlias, ethData.RawData, ethData.ExpectMask);
                    break;

                //ETHERNET_FRAME
                case 2: // ETHERNET_FRAME
                    SendFrame(txAlias, ethData.FrameMacDest, ethData.FrameMacSource, ethData.FrameEtherType, ethData.FramePayload);
                    result = VerifyReceivedFrame(realRxAlias, ethData.FrameMacDest, ethData.FrameMacSource, ethData.FrameEtherType, ethData.FramePayload, ethData.ExpectMask);
                    break;

                //ETHERNET_PACKET
                case 3: // ETHERNET_PACKET
                    SendPacket(txAlias, ethData.PacketType, ethData.PacketMacDest, ethData.PacketMacSource, ethData.PacketIpDest, ethData.PacketIpSource, ethData.PacketExtraData);
                    // Between two PHYs, the receiver should see exactly the packet that was sent.
                    if (rxAlias != "PC")
                    {
                        result = VerifyReceivedPacket(realRxAlias, ethData.PacketType, ethData.PacketMacDest, ethData.PacketMacSource, ethData.PacketIpDest, ethData.PacketIpSource, ethData.PacketExtraData, ethData.ExpectMask);
                    }
                    else
                    {
                        // A PC is expected to answer, so the expected packet is the reply: reply
                        // type code, destination MAC set to the sender's MAC, source MAC set to
                        // pcMacAddress, and IPs swapped. For example, ARP_REQUEST (1) expects type
                        // 2 and PING_REQUEST (3) expects type 4.
                        result = VerifyReceivedPacket(realRxAlias, ethData.PacketTypeReply, ethData.PacketMacSource, pcMacAddress, ethData.PacketIpSource, ethData.PacketIpDest, ethData.PacketExtraData, ethData.ExpectMask);
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Splits "TX-&gt;RX" into upper-cased aliases and looks up their Phy entries. rxPhy is
        /// null for a PC or loopback receiver.
        /// </summary>
        void parseConnection(string connection, out string txAlias, out Phy txPhy, out string rxAlias, out Phy rxPhy)
        {
            // Parts are not trimmed, so "A -> B" yields "A " and " B", which fail the lookup.
            // "A->B->C" yields 3 parts and is rejected.
            var connections = connection.Split(new[] { "->" }, StringSplitOptions.None);

            if (connections.Length != 2)
            {
                throw new LansavexException("Unsupported 'connection' format: " + connection + ". Expected: txPhyAlias->rxPhyAlias");
            }

            txAlias = connections[0].ToUpper();
            rxAlias = connections[1].ToUpper();

            // "PC" is reserved as a receiver name and is never looked up in the PHY table.
            if (txAlias == "PC")
            {
                throw new LansavexException("Unsupported 'connection' type: " + connection + ". PC cannot be a transmitter, PC is supported only as a receiver.");
            }

            if (!phys.TryGetValue(txAlias, out txPhy))
            {
                throw new LansavexException("Unknown TX PHY alias: " + txAlias);
            }

            // A receiver equal to the transmitter (loopback) or "PC" needs no second lookup.
            if ((rxAlias != txAlias) && (rxAlias != "PC"))
            {
                if (!phys.TryGetValue(rxAlias, out rxPhy))
                {
                    throw new LansavexException("Unknown RX PHY alias: " + rxAlias);
                }
            }
            else
            {
                rxPhy = null;
            }
        }

        /// <summary>
        /// Sends PhyAddr first, then each "Name=Value" option in list order, then SPEED last. If an
        /// option fails to parse, the options sent before it stay sent and the PHY stays
        /// uninitialised.
        /// </summary>
        void setPhyOptions(string alias, Phy phy, int speed)
        {
            _provider.InvokeEthernetSetOption(lansavexHost, alias, "PhyAddr", phy.Address);

            for (var i = 0; i < phy.Options.Length; i++)
            {
                // "Autoneg=1" gives name "Autoneg" and value 1. "A=1=2" or "A" gives the wrong
                // part count and throws.
                var option = phy.Options[i].Split('=');

                if (option.Length != 2)
                {
                    throw new LansavexException("Unsupported options format: " + phy.Options[i]);
                }

                int value;
                // int.TryParse accepts a leading sign, so "X=-1" sends -1, while "X=1.5" throws.
                if (!int.TryParse(option[1], out value))
                {
                    throw new LansavexException("Option value must be integer: " + option[1] + ". Option with the error: " + phy.Options[i]);
                }

                _provider.InvokeEthernetSetOption(lansavexHost, alias, option[0], value);
            }

            // Speed comes from Init's argument, not from the option list, and is sent after all
            // listed options.
            _provider.InvokeEthernetSetOption(lansavexHost, alias, "SPEED", speed);

            // The PHY is marked only after every option was sent, which makes Init skip its
            // provider definition next time and lets Test use it.
            phy.Initiliazed = true;
        }

        /// <summary>
        /// This and the wrappers below all throw the same "not yet been configured" exception while
        /// no PHY has been defined, because lansavexHost is still null.
        /// </summary>
        void SendRawData(string phyAlias, string rawData)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetSendRawData(lansavexHost, phyAlias, rawData);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        /// <summary>
        /// The MAC, EtherType and payload strings go to the provider unchanged; the format checks
        /// happen only in Test.
        /// </summary>
        public void SendFrame(string phyAlias, string macDest, string macSource, string etherType, string payload)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetSendFrame(lansavexHost, phyAlias, macDest, macSource, etherType, payload);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        /// <summary>
        /// packetType is the numeric code from Data: ARP request/reply 1/2, ping request/reply 3/4.
        /// </summary>
        public void SendPacket(string phyAlias, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetSendPacket(lansavexHost, phyAlias, packetType, macDest, macSource, ipDest, ipSource, extraData);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }


        /// <summary>
        /// Returns the provider's verdict; dataMask may be "" when no mask was given.
        /// </summary>
        public bool VerifyReceivedData(string phyAlias, string rawData, string dataMask)
        {
            bool retval;
            if (lansavexHost != null)
            {
                retval = _provider.InvokeEthernetVerifyReceivedData(lansavexHost, phyAlias, rawData, dataMask);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
            return retval;
        }

        /// <summary>
        /// Compares a received frame field by field through the provider, with the optional mask.
        /// </summary>
        public bool VerifyReceivedFrame(string phyAlias, string macDest, string macSource, string etherType, string payload, string dataMask)
        {
            bool retval;
            if (lansavexHost != null)
            {
                retval = _provider.InvokeEthernetVerifyReceivedFrame(lansavexHost, phyAlias, macDest, macSource, etherType, payload, dataMask);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
            return retval;
        }

        /// <summary>
        /// Called by sendData with either the sent packet or, for a PC receiver, the expected reply
        /// fields.
        /// </summary>
        public bool VerifyReceivedPacket(string phyAlias, int packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData, string dataMask)
        {
            bool retval;
            if (lansavexHost != null)
            {
                retval = _provider.InvokeEthernetVerifyReceivedPacket(lansavexHost, phyAlias, packetType, macDest, macSource,
                    ipDest, ipSource, extraData, dataMask);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
            return retval;
        }

        /// <summary>
        /// Arms the given PHY to receive. sendData calls it before sending so the data is not
        /// missed.
        /// </summary>
        public void ReceiveData(string phyAlias)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetReceiveData(lansavexHost, phyAlias);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        void ReadbackPacket(string phyAlias)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetReadbackPacket(lansavexHost, phyAlias);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        public void WriteRegister(string phyAlias, int address, int value, int mask)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetWriteRegister(lansavexHost, phyAlias, address, value, mask);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        /// <summary>
        /// value is assigned only by the provider; on the unconfigured path the method throws
        /// instead of returning.
        /// </summary>
        public void ReadRegister(string phyAlias, int address, out uint value)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetReadRegister(lansavexHost, phyAlias, address, out value);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        void SetOption(string phyAlias, string option, int value)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetSetOption(lansavexHost, phyAlias, option, value);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        void ApplyOptions(string phyAlias)
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetApplyOptions(lansavexHost, phyAlias);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        void BIST()
        {
            if (lansavexHost != null)
            {
                _provider.InvokeEthernetBIST(lansavexHost);
            }
            else
            {
                throw new LansavexException("Ethernet has not yet been configured. Call \"DefinePHY()\" function before!");
            }
        }

        /// <summary>
        /// \A and \Z anchor the whole string and "+" needs at least one digit: "0A1b" matches,
        /// while "", "0x1F" and "12 34" do not.
        /// </summary>
        bool OnlyHexInString(string str)
        {
            return Regex.IsMatch(str, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Exact, case-sensitive match against the four names that Data's packet constructor maps
        /// to codes.
        /// </summary>
        bool AllowedPacketTypes (string str)
        {
            if ((str == "ARP_REQUEST") || (str == "ARP_REPLY") || (str == "PING_REQUEST") || (str == "PING_REPLY"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        bool IpInString(string str)
        {
            Byte tempForParsing;

            if (string.IsNullOrEmpty(str)) return false;

            var splitValues = str.Split('.');

            if (splitValues.Length != 4) return false;

            // All stops at the first part that fails to parse.
            var tryParse = splitValues.All(r => Byte.TryParse(r, out tempForParsing));
            return tryParse;
        }

        /// <summary>
        /// Holds one PHY's address, type, option strings and resolved cell indexes. The pin arrays
        /// use -1 for a not-connected control cell.
        /// </summary>
        internal class Phy
        {
            public Phy(int address, string type, string[] options, int[] txCells, int[] rxCells, int[] ctrlCells)
            {
                Address = address;
                Type = type;
                Options = options;
                TxCells = txCells;
                RxCells = rxCells;
                CtrlCells = ctrlCells;
                Initiliazed = false;
            }

            /// <summary>
            /// This constructor sets only the MAC and IP members; the pin, option and type members
            /// keep their defaults.
            /// </summary>
            public Phy(string macAddress, string ipAddress)
            {
                MacAddress = macAddress;
                IpAddress = ipAddress;
            }

            public int Address { get; private set; }
            public string Type { get; private set; }
            public string[] Options { get; private set; }
            public int[] TxCells { get; private set; }
            public int[] RxCells { get; private set; }
            public int[] CtrlCells { get; private set; }
            /// <summary>
            /// Set to true only by setPhyOptions; Init and Test read it to decide whether to
            /// redefine or to refuse.
            /// </summary>
            public bool Initiliazed { get; set; }

            public string MacAddress { get; private set; }
            public string IpAddress { get; private set; }
            
        }

        /// <summary>
        /// One test payload, with DataType choosing which member group is meaningful: 1 raw data, 2
        /// frame, 3 packet. Members of the other groups stay null or 0, and ExpectMask is "" when
        /// no mask is given.
        /// </summary>
        internal class Data
        {
            public Data(string rawData)
                : this(rawData, "")
            {
            }

            public Data(string rawData, string expectMask)
            {
                RawData = rawData;
                ExpectMask = expectMask;
                DataType = 1;
            }

            public Data(string macDest, string macSource, string etherType, string payload)
                : this(macDest, macSource, etherType, payload, "")
            {
            }

            public Data(string macDest, string macSource, string etherType, string payload, string expectMask)
            {
                FrameMacDest = macDest;
                FrameMacSource = macSource;
                FrameEtherType = etherType;
                FramePayload = payload;
                ExpectMask = expectMask;
                DataType = 2;
            }

            public Data(string packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData)
                : this(packetType, macDest, macSource, ipDest, ipSource, extraData, "")
            {
            }

            public Data(string packetType, string macDest, string macSource, string ipDest, string ipSource, string extraData, string expectMask)
            {
                // Maps the name to its code and the code of the reply expected from a PC. Request
                // types differ from their reply code, and reply types map to themselves. Test has
                // already limited the name to these four, so none stays 0.
                switch (packetType)
                {
                    case "ARP_REQUEST":
                        PacketType = 1;
                        PacketTypeReply = 2;
                        break;
                    case "ARP_REPLY":
                        PacketType = 2;
                        PacketTypeReply = 2;
                        break;
                    case "PING_REQUEST":
                        PacketType = 3;
                        PacketTypeReply = 4;
                        break;
                    case "PING_REPLY":
                        PacketType = 4;
                        PacketTypeReply = 4;
                        break;
                }

                PacketMacDest = macDest;
                PacketMacSource = macSource;
                PacketIpDest = ipDest;
                PacketIpSource = ipSource;
                PacketExtraData = extraData;
                // This setting tells sendData to take the packet branch.
                DataType = 3;
                ExpectMask = expectMask;
            }

            public int DataType { get; private set; }
            public string RawData { get; private set; }
            public string FrameMacDest { get; private set; }
            public string FrameMacSource { get; private set; }
            public string FrameEtherType { get; private set; }
            public string FramePayload { get; private set; }
            public int PacketType { get; private set; }
            public int PacketTypeReply { get; private set; }
            public string PacketMacDest { get; private set; }
            public string PacketMacSource { get; private set; }
            public string PacketIpDest { get; private set; }
            public string PacketIpSource { get; private set; }
            public string PacketExtraData { get; private set; }
            public string ExpectMask { get; private set; }
        }
    }
}
