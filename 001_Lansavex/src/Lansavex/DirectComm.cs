namespace Lansavex
{
    // DON'T REMOVE those comments mantioned in the following region
    #region

    /// <remarks>
    /// <para>The <b>DirectComm</b> allows for sending direct commands to Lansavex's FPGAs via Lansavex's interface</para>
    /// </remarks>
    /// <example>
    /// <para>Example of the configuration for the UScale diagnostic feature card:</para>
    /// <code language="python">
    /// dcomm = DirectComm(testbus, "FTARGET", DirectCommDeviceType.Xilinx_UScale_RfSoC)
    /// </code>
    /// <para>Example of the configuration for Lansavex's XilinX devices with "direct key" programming:</para>
    /// <code language="python">
    /// dcomm = DirectComm(testbus, "FTARGET", DirectCommDeviceType.XilinxUser34)
    /// </code>
    /// <para>Example for reset command:</para>
    /// <code language="python">
    ///     dcomm.reset()
    /// </code>
    /// <para>Example for command 4 without return data:</para>
    /// <code language="python">
    ///     dcomm.sendCommand(4)
    /// </code>
    /// <para>Example for command 7 with 5 return uint words:</para>
    /// <code language="python">
    ///     longData = [0, 0, 0, 0, 0]
    ///     dcomm.sendCommandDataReceive(7, 5, longData)
    /// </code>
    /// <para>Example for command 7 with 1 send and 1 return uint words:</para>
    /// <code language="python">
    ///     shortData = [0]
    ///     inData = [0x24680000]
    ///     dcomm.sendCommandData(7, 1, inData, shortData)
    /// </code>
    /// <para>Example for command 7 with 1 send and returned 1 uint word in the string:</para>
    /// <code language="python">
    ///     shortStr = ""
    ///     dcomm.sendCommandDataReceiveHex(7, 1, shortStr)
    /// </code>
    /// <para>Example of the custom configuration:</para>
    /// <code language="python">
    /// dcomm = DirectComm(testbus, "FTARGET", DirectCommDeviceType.Custom)
    /// dcomm.configureCustomAccess(34, 35)
    /// </code>
    /// </example>
    // DON'T REMOVE those comments mantioned in the above region
    #endregion
    public class DirectComm : LansavexSiInstrument
    {
        private readonly LansavexInstrument.LansavexHost lansavexHost;
        private readonly IDirectCommProvider _provider;

        public enum DirectCommDeviceType
        {
            Xilinx = 0,             /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>                          
            Xilinx_UScale_RfSoC = 1,/// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            XilinxUser34 = 2,       /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            XilinxUser12 = 3,       /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            Altera = 4,             /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            AlteraVir13 = 5,        /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            AlteraVir5 = 6,         /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            AlteraVir7 = 7,         /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            Lattice = 8,            /// <remarks>No <see cref="ScanChainHandler"/> need be passed to the constructor</remarks>
            Custom = 9,             /// <remarks>The <see cref="configureCustomAccess"/> must be called before using the commands listed below.</remarks>
        }

        #region CustomProperties_EnumsMethodsEtc

        /// <summary>
        /// The public constructor uses the default provider; the internal ones take providers so
        /// these can be replaced.
        /// </summary>
        public DirectComm(Testbus testbus, string target, DirectCommDeviceType type)
            : this(new DirectCommProvider(), testbus, target, type)
        {
        }

        internal DirectComm(IDirectCommProvider provider, Testbus testbus, string target, DirectCommDeviceType type)
            : base(testbus)
        {
            _provider = provider;

            // The host must be resolved before init, which passes it to every provider call.
            lansavexHost = GetLansavexHost(target);

            init(type);
        }

        /// <summary>
        /// Reports go through a ReportHandler built from the testbus reporter; the next overload
        /// also takes a reporter provider.
        /// </summary>
        internal DirectComm(IDirectCommProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, string target, DirectCommDeviceType type)
            : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;

            lansavexHost = GetLansavexHost(target);

            init(type);
        }

        internal DirectComm(IDirectCommProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string target, DirectCommDeviceType type)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;

            lansavexHost = GetLansavexHost(target);

            init(type);
        }

        /// <summary>
        /// <para>Gets/sets whether each command first polls the status until the
        /// FPGA reports it is ready, throwing when the timeout elapses.</para>
        /// </summary>
        public bool WaitForReady { get; set; }

        /// <summary>
        /// <para>Configures direct commands to Lansavex's FPGAs and custom host
        /// (when <see cref="DirectCommDeviceType.Custom"/> was passed to the 
        /// constructor)</para>
        /// </summary>
        /// <remarks>
        /// <para>The <see cref="DirectComm"/> constructor must be called with feild parameter
        /// DirectCommDeviceType.Custom in order to call this command.</para>
        /// </remarks>
        public void configureCustomAccess(int jtagOpcodeSelectModeReg, int jtagOpcodeSelectDataReg, int jtagAuxRegLen = 0, int jtagAuxRegOpcodeMode = 0, int jtagAuxRegOpcodeData = 0)
        {
            // The device type from the constructor is not checked here, so this call reaches the
            // provider for any type.
            _provider.InvokeDirectCommInit(lansavexHost, jtagOpcodeSelectModeReg, jtagOpcodeSelectDataReg, jtagAuxRegLen, jtagAuxRegOpcodeMode, jtagAuxRegOpcodeData);
        }

        /// <summary>
        /// <para>Configures the Host’s scanchain modules back into the normal setting 
        /// when resetting the FPGA.</para>
        /// </summary>
        public void reset()
        {
            // Goes through the base instrument provider and scan chain handler, not the DirectComm
            // provider, and never waits for ready.
            InstrumentProvider.InvokeDirectScanchainReset(ScanChainHandler);
        }

        /// <summary>
        /// <para>Sends a command</para>
        /// </summary>
        /// <param name="command">A command number</param>
        public void sendCommand(int command)
        {
            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            _provider.InvokeDirectCommSendCommand(lansavexHost, command);
        }

        /// <param name="command">A command word number</param>
        /// <summary>
        /// <para>Sends a command and returns status</para>
        /// </summary>
        public void sendCommandGetStatus(out bool statusBusy, out int statusErrorCode, int command = 3)
        {
            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            // With WaitForReady set, status is polled with command 3 before this command's own
            // status is read. A busy FPGA then ends in a timeout exception instead of a busy
            // result.
            _provider.InvokeDirectCommSendCommandGetStatus(lansavexHost, command, out statusBusy, out statusErrorCode);
        }


        /// <summary>
        /// <para>Sends a command with dataWordsCount sent on data buses</para>
        /// </summary>
        /// <param name="command">A command number</param>
        /// <param name="sendData">An array of words to be sent</param>
        /// <param name="dataWordsCount">A number of words to be sent</param>
        /// <remarks>dataWordsCount must be less or equal than the size of sendData array</remarks>
        public void sendCommandData(int command, int dataWordsCount, uint[] sendData)
        {
            if (WaitForReady)
            {
                // Paths that send data wait up to 250 ms; the others wait 100 ms.
                Wait4MpCmd(250);
            }

            // Passes null for the receive array, so no words come back to the caller.
            _provider.InvokeDirectCommSendCommandData(lansavexHost, command, dataWordsCount, sendData, null);
        }

        /// <summary>
        /// <para>Sends a command with dataWordsCount sent on data buses</para>
        /// </summary>
        /// <param name="command">A command number</param>
        /// <param name="sendDataHex">A hex sting. Each eight chars of the string, starting from its end,
        /// are converted into uint32 and then sent as a part of burst of dataWordsCount words</param>
        /// <param name="dataWordsCount">A number of words to be sent</param>
        public void sendCommandDataHex(int command, int dataWordsCount, string sendDataHex)
        {
            if (WaitForReady)
            {
                Wait4MpCmd(250);
            }

            // With WaitForReady set, status is polled here and again inside sendCommandData.
            sendCommandData(command, dataWordsCount, stringToUIntArray(sendDataHex, dataWordsCount));
        }

        /// <summary>
        /// <para>Sends a command with dataWordsCount sent on data buses
        /// and returned dataWordsCount read from the received  data buses</para>
        /// </summary>
        /// <param name="command">A command number</param>
        /// <param name="sendData">An array of words to be sent</param>
        /// <param name="dataWordsCount">A number of words to be sent and received</param>
        /// <param name="receiveData">An array of words, contains uint32 words received by the 
        /// return data buses. This array is created in the command</param>
        /// <remarks>dataWordsCount must be less or equal than the size of sendData array</remarks>
        public void sendCommandData(int command, int dataWordsCount, uint[] sendData, out uint[] receiveData)
        {
            // Sized by dataWordsCount, so a negative count throws OverflowException before any
            // wait or transfer.
            receiveData = new uint[dataWordsCount];

            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            _provider.InvokeDirectCommSendCommandData(lansavexHost, command, dataWordsCount, sendData, receiveData);
        }

        /// <summary>
        /// <para>Sends a command with dataWordsCount sent on data buses and gets 
        /// dataWordsCount read from the received  data buses</para>
        /// </summary>
        /// <param name="command">A command number</param>
        /// <param name="sendDataHex">A hex sting. Each eight chars of the string, starting from its end,
        /// are converted into uint32 and then sent as a part of burst of dataWordsCount words</param>
        /// <param name="dataWordsCount">A number of words to be sent</param>
        /// <param name="receiveDataHex">A hex sting of eight chars per received word, the last
        /// received word first. This string is created in the command.</param>
        public void sendCommandDataHex(int command, int dataWordsCount, string sendDataHex, out string receiveDataHex)
        {
            if (WaitForReady)
            {
                Wait4MpCmd(250);
            }

            uint[] receiveData;;
            // The overload called here polls again, with the shorter 100 ms timeout, when
            // WaitForReady is set.
            sendCommandData(command, dataWordsCount, stringToUIntArray(sendDataHex, dataWordsCount), out receiveData);
            receiveDataHex = uintArrayToHexString(receiveData);
        }

        /// <summary>
        /// <para>Sends a command and returns (only) dataWordsCount words from data buses</para>
        /// </summary>
        /// <param name="command">A command number</param>
        /// <param name="dataWordsCount">A number of words to be received</param>
        /// <param name="receiveData">An array of words, contains uint32 words received by the 
        /// return data buses. This array is created in the command</param>
        public void sendCommandDataReceive(int command, int dataWordsCount, out uint[] receiveData)
        {
            receiveData = new uint[dataWordsCount];

            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            _provider.InvokeDirectCommSendCommandData(lansavexHost, command, dataWordsCount, null, receiveData);
        }

        /// <summary>
        /// <para>Sends a command and returns dataWordsCount words from data buses as a hex string</para>
        /// </summary>
        /// <param name="command">A command number</param>       
        /// <param name="dataWordsCount">A number of words to be received</param>
        /// <param name="receiveDataHex">A hex sting of eight chars per received word, the last
        /// received word first. This string is created in the command.</param>
        public void sendCommandDataReceiveHex(int command, int dataWordsCount, out string receiveDataHex)
        {
            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            uint[] receiveData;
            // With WaitForReady set, status is polled here and again in sendCommandData. The null
            // send array leaves only words to receive.
            sendCommandData(command, dataWordsCount, null, out receiveData);
            receiveDataHex = uintArrayToHexString(receiveData);
        }

        /// <summary>
        /// <para>Sends a long data with optional chunkSizeInWords</para>
        /// </summary>
        /// <param name="dataWordsCount">A number of words to be sent</param>
        /// <param name="sendData">An array of words to be sent</param>
        /// <param name="chunkSizeInWords">The length of the data chunk being sent</param>
        /// <remarks>
        /// <para>The sendData can be longer than chunkSizeInWords</para>
        /// <para>sendData.Length can be smaller than dataWordsCount and the rest of the data will be padded with 0's</para>
        /// <para>this method should be used when the width of the bus is smaller than 32 bits and full width is spread over several intructions</para>
        /// </remarks>
        public void sendLongData(int dataWordsCount, uint[] sendData, int chunkSizeInWords = 0)
        {
            uint[] sd;
            // A shorter array is copied into a zero-filled one of dataWordsCount words. A longer
            // or equal array, or null, goes through unchanged.
            if ((sendData != null) && (sendData.Length < dataWordsCount))
            {
                sd = new uint[dataWordsCount];
                sendData.CopyTo(sd, 0);
            }
            else
            {
                sd = sendData;
            }

            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            _provider.InvokeDirectCommSendRecvLongData(lansavexHost, dataWordsCount, sd, null, chunkSizeInWords);
        }

        /// <summary>
        /// <para>Receives a long data plus optional size of the chunk</para>
        /// </summary>
        /// <param name="dataWordsCount">A number of words to be received</param>
        /// <param name="receiveData">An array of words, contains uint32 words received by the 
        /// return data buses. This array is created in the command</param>
        /// <param name="chunkSizeInWords">The length of the data chunk being received</param>
        /// <remarks>this method should be used when the width of the bus is smaller than 32 bits and full width is spread over several intructions</remarks>
        public void recieveLongData(int dataWordsCount, out uint[] receiveData, int chunkSizeInWords = 0)
        {
            receiveData = new uint[dataWordsCount];

            if (WaitForReady)
            {
                Wait4MpCmd(100);
            }

            _provider.InvokeDirectCommSendRecvLongData(lansavexHost, dataWordsCount, null, receiveData, chunkSizeInWords);
        }

        /// <summary>
        /// Custom has no case here, so nothing is configured until configureCustomAccess is called.
        /// The trailing zeros match that method's defaults for its last three parameters.
        /// </summary>
        private void init(DirectCommDeviceType type)
        {
            switch (type)
            {
                case DirectCommDeviceType.Xilinx:
                    _provider.InvokeDirectCommInit(lansavexHost, 34, 35, 0, 0, 0);
                    return;

                case DirectCommDeviceType.Xilinx_UScale_RfSoC:
                    _provider.InvokeDirectCommInit(lansavexHost, 2338, 2339, 0, 0, 0);
                    return;

                case DirectCommDeviceType.XilinxUser34:
                    // Same two opcodes as Xilinx, in swapped order.
                    _provider.InvokeDirectCommInit(lansavexHost, 35, 34, 0, 0, 0);
                    return;

                case DirectCommDeviceType.XilinxUser12:
                    _provider.InvokeDirectCommInit(lansavexHost, 3, 2, 0, 0, 0);
                    return;

                case DirectCommDeviceType.Altera:
                    _provider.InvokeDirectCommInit(lansavexHost, 14, 12, 12, 2050, 2049);
                    return;

                case DirectCommDeviceType.AlteraVir13:
                    _provider.InvokeDirectCommInit(lansavexHost, 14, 12, 13, 2050, 2049);
                    return;

                case DirectCommDeviceType.AlteraVir5:
                    _provider.InvokeDirectCommInit(lansavexHost, 14, 12, 5, 18, 17);
                    return;

                case DirectCommDeviceType.AlteraVir7:
                    _provider.InvokeDirectCommInit(lansavexHost, 14, 12, 7, 34, 33);
                    return;

                case DirectCommDeviceType.Lattice:
                    _provider.InvokeDirectCommInit(lansavexHost, 56, 50, 0, 0, 0);
                    return;
            }
        }

        /// <summary>
        /// Splits the hex string into 32-bit words from its end, so word 0 takes the last eight
        /// chars. For "123456789ABC" and two words, word 0 is 0x56789ABC and word 1 is 0x1234.
        /// Chars more than wordsCount * 8 from the end are ignored. Words past the start of the
        /// string stay zero, so an empty string yields all zeros.
        /// </summary>
        private uint[] stringToUIntArray(string dataHex, int wordsCount)
        {
            dataHex = dataHex.Trim();
            var data = new uint[wordsCount];

            for (int i = 0; i < wordsCount; i++)
            {
                // p is where word i starts, counting eight chars per word back from the end. A
                // negative p means fewer than eight chars remain for this word.
                int p = dataHex.Length - (i * 8) - 8;
                int l = 8;

                if (p < 0)
                {
                    l = p + 8;
                    p = 0;
                }
                // Reached once earlier words have used up the whole string; the rest of data stays
                // zero.
                if (l <= 0)
                {
                    break;
                }
                // A chunk that is not valid hex makes the whole call throw InstrumentException. A
                // null string already throws at Trim.
                if (!uint.TryParse(dataHex.Substring(p, l),
                                            System.Globalization.NumberStyles.HexNumber,
                                            System.Globalization.CultureInfo.InvariantCulture,
                                            out data[i]))
                {
                    throw new InstrumentException("Invalid hex string: " + dataHex);
                }
            }

            return data;
        }

        /// <summary>
        /// Writes the last word first, as eight uppercase hex digits each, so {0x1, 0xABCD} gives
        /// "0000ABCD00000001". For a string of exactly eight chars per word, this reverses
        /// stringToUIntArray. An empty array gives an empty string.
        /// </summary>
        private string uintArrayToHexString(uint[] data)
        {
            string uintHexStr = "";

            for (int i = data.Length - 1; i >= 0; i--)
            {
                uintHexStr += data[i].ToString("X8");
            }

            return uintHexStr;
        }

        /// <summary>
        /// Polls status with command 3 until the FPGA reports not busy with code 0xAA, then returns
        /// true. It never returns false; once timeOut milliseconds pass it throws
        /// LansavexException. The body runs at least once, so even a timeout of zero polls once.
        /// </summary>
        private bool Wait4MpCmd(long timeOut)
        {
            var swone = new System.Diagnostics.Stopwatch();
            bool StatusBusy = false;
            int statusErrorCode = 0;

            // Timing starts before the first poll, so the time spent in each status call counts
            // toward timeOut.
            swone.Start();// Start loop

            // timeOut is in milliseconds
            do
            {
                // Command 3 is also the default of sendCommandGetStatus.
                _provider.InvokeDirectCommSendCommandGetStatus(lansavexHost, 3, out StatusBusy, out statusErrorCode);
                if (!StatusBusy && statusErrorCode == 0xAA)
                {
                    return true;
                }
            } while (swone.ElapsedMilliseconds < timeOut);

            throw new LansavexException("Communication error: MP Command timeout!");
        }

        #endregion CustomProperties_EnumsMethodsEtc
    }
}
