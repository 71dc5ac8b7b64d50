/*
 * Drives a UART tester instrument through an IUartProvider. Initialize must run first: it locates
 * the instrument, queries its limits and defaults into a UartInfo, then resets and configures the
 * port. Until then GetInfo throws for every property and transfer. Later calls write and read byte
 * blocks no longer than the queried maximum message length, and read the receive-error flag, each
 * addressed by the stored host and the queried instrument index. InitializeUartInstrument is
 * virtual, so a subclass can supply the index another way.
 */
using System;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// UART tester instrument.
    /// </summary>
    public class Uart : LansavexSiInstrument
    {
        /// <summary>
        /// Snapshot of the instrument's answer to the info query, replaced as a whole on each
        /// initialization.
        /// </summary>
        private class UartInfo
        {
            internal int instrumentIndex;
            internal int maxMsgLength;
            internal int defaultBaudRate;
            internal bool defaultParityBitEnabled;
            internal bool defaultParityBitEven;
            internal bool defaultStopBit2;
            internal bool parityConfigurable;
            internal bool stopBitsConfigurable;
        }

        ///<summary>Initializes an instance of the UART component</summary>
        ///<param name="testbus">Native LANSAVEX Testbus instance</param>
        ///<param name="location">Full instrument location</param>
        public Uart(Testbus testbus, string location) : this(new UartProvider(), testbus, location)
        { }

        internal Uart(IUartProvider provider, Testbus testbus, string location) : base(testbus)
        {
            this._provider = provider;
            this.lansavexHost = GetLansavexHostByFullLocation(location);
            this.uartLocator = this.Testbus.GetInstrumentLocator(location);
        }

        /// <summary>
        /// Passes the base class a new Testbus with an empty description list and keeps the given
        /// host and locator for all provider calls.
        /// </summary>
        internal Uart(IUartProvider provider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator uartLocator)
            : base(new Testbus(new string[0], new TestbusController()))
        {
            this._provider = provider;
            this.lansavexHost = lansavexHost;
            this.uartLocator = uartLocator;
        }

        internal Uart(IUartProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator uartLocator)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            this._provider = provider;
            this.lansavexHost = lansavexHost;
            this.uartLocator = uartLocator;
        }

        internal readonly IUartProvider _provider;
        internal readonly LansavexInstrument.LansavexHost lansavexHost;
        internal readonly Testbus.InstrumentLocator uartLocator;

        internal const String uartFeatures = "UART";
        /// <summary>
        /// Null until InitializeUartInfo succeeds; GetInfo turns the null into a LansavexException.
        /// </summary>
        private UartInfo uartInfo = null;

        /// <summary>Initializes the UART with its default settings</summary>
        public void Initialize()
        {
            InitializeUartInstrument();
            Configure(this.uartInfo.defaultBaudRate, this.uartInfo.defaultParityBitEnabled, this.uartInfo.defaultParityBitEven, this.uartInfo.defaultStopBit2);
        }

        /// <summary>Initializes the UART with the given baud rate and the default parity and stop bits</summary>
        public void Initialize(int baudRate)
        {
            InitializeUartInstrument();
            Configure(baudRate, this.uartInfo.defaultParityBitEnabled, this.uartInfo.defaultParityBitEven, this.uartInfo.defaultStopBit2);
        }

        /// <summary>Initializes the UART with the given settings</summary>
        public void Initialize(int baudRate, bool parityBitEnabled, bool parityBitEven, bool stopBit2Enabled)
        {
            InitializeUartInstrument();
            // Checked only after the instrument is initialized and its info read. When parity is
            // fixed, parityBitEven must still equal the default even with parity disabled: with a
            // default of off and odd, asking for off and even throws.
            if (!this.uartInfo.parityConfigurable && (parityBitEnabled != this.uartInfo.defaultParityBitEnabled || parityBitEven != this.uartInfo.defaultParityBitEven))
            {
                throw new LansavexException("The UART parity is not configurable");
            }
            if (!this.uartInfo.stopBitsConfigurable && stopBit2Enabled != this.uartInfo.defaultStopBit2)
            {
                throw new LansavexException("The UART stop bits are not configurable");
            }
            Configure(baudRate, parityBitEnabled, parityBitEven, stopBit2Enabled);
        }

        /// <summary>Default baud rate of the instrument</summary>
        public int DefaultBaudRate
        {
            get { return this.GetInfo().defaultBaudRate; }
        }

        /// <summary>Whether the parity bit is enabled by default</summary>
        public bool DefaultParityBitEnabled
        {
            get { return this.GetInfo().defaultParityBitEnabled; }
        }

        /// <summary>Whether the parity is even by default</summary>
        public bool DefaultParityBitEven
        {
            get { return this.GetInfo().defaultParityBitEven; }
        }

        /// <summary>Whether two stop bits are used by default</summary>
        public bool DefaultStopBit2
        {
            get { return this.GetInfo().defaultStopBit2; }
        }

        /// <summary>Whether the UART has received bytes with errors since its initialization</summary>
        public bool ReceiveErrors
        {
            get
            {
                bool receiveErrors;
                // Queried from the instrument on every read rather than cached.
                this._provider.InvokeUartStatus(this.lansavexHost, this.GetInfo().instrumentIndex, out receiveErrors);
                return receiveErrors;
            }
        }

        /// <summary>Transmits the data</summary>
        public void WriteData(byte[] data)
        {
            // A message of exactly maxMsgLength bytes is accepted; one byte more throws before
            // anything is sent.
            if (data.Length > this.GetInfo().maxMsgLength)
            {
                throw new LansavexException("UART message is longer than " + this.GetInfo().maxMsgLength + " bytes");
            }
            this._provider.InvokeUartWriteData(this.lansavexHost, this.GetInfo().instrumentIndex, data);
        }

        /// <summary>Reads the data received so far</summary>
        public void ReadData(out byte[] data)
        {
            // The buffer holds the largest message the instrument reports, and the provider
            // returns how many bytes it filled.
            var buffer = new byte[this.GetInfo().maxMsgLength];
            int dataCount;
            this._provider.InvokeUartReadData(this.lansavexHost, this.GetInfo().instrumentIndex, buffer, out dataCount);
            // Take copies only the reported count: with a 64-byte buffer and 5 bytes received,
            // data gets 5 bytes; a count above the buffer length stops at the buffer's end.
            data = buffer.Take(dataCount).ToArray();
        }

        private void Configure(int baudRate, bool parityBitEnabled, bool parityBitEven, bool stopBit2Enabled)
        {
            // The port is reset before each configuration; uartInfo is read directly, without the
            // GetInfo check, because every caller has just initialized it.
            this._provider.InvokeUartReset(this.lansavexHost, this.uartInfo.instrumentIndex);
            this._provider.InvokeUartConfigure(this.lansavexHost, this.uartInfo.instrumentIndex, baudRate, parityBitEnabled, parityBitEven, stopBit2Enabled);
        }

        private UartInfo GetInfo()
        {
            if (this.uartInfo == null)
            {
                throw new LansavexException("UART instrument is not initialized");
            }
            return this.uartInfo;
        }

        private protected virtual void InitializeUartInstrument()
        {
            // The same UART feature string and locator go to both base-class steps, and the index
            // is looked up only after the location is resolved.
            InitializeLansavexSiInstrument(Uart.uartFeatures, this.uartLocator);
            ResolveInstrumentLocation(Uart.uartFeatures, this.uartLocator);
            InitializeUartInfo(GetInstrumentIndexByResolvedLocation(this.uartLocator));
        }

        internal void InitializeUartInfo(int uartInstrumentIndex)
        {
            UartInfo info = new UartInfo();
            info.instrumentIndex = uartInstrumentIndex;

            // The info is filled into a local object and assigned only after the query returns, so
            // a failing query leaves any earlier uartInfo in place.
            this._provider.InvokeUartQueryInfo(this.lansavexHost, info.instrumentIndex, out info.maxMsgLength, out info.defaultBaudRate,
                out info.defaultParityBitEnabled, out info.defaultParityBitEven, out info.defaultStopBit2, out info.parityConfigurable, out info.stopBitsConfigurable);

            this.uartInfo = info;
        }
    }
}
