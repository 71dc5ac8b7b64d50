using System;
using System.Diagnostics.CodeAnalysis;

namespace Lansavex
{
    /// <summary>
    /// The UartLink component enables communication between two LANSAVEX boards. Both
    /// UART component instances behave as a regular UARTs and the communication is in no way
    /// affected by the remote UART
    /// </summary>
    public class UartLink : LansavexSiInstrument
    {
        // Internal constructors

        internal UartLink(IUartProvider provider, Testbus testbus, string uart1locationTxRx, string uart2locationTxRx) : base(testbus)
        {
            // Both constructors resolve the host and locator for each end in the same way. PortA
            // always wraps the first location string and PortB the second.
            _provider = provider;
            lansavexHost1 = this.GetLansavexHostByFullLocation(uart1locationTxRx);
            uart1Locator = this.Testbus.GetInstrumentLocator(uart1locationTxRx);
            lansavexHost2 = this.GetLansavexHostByFullLocation(uart2locationTxRx);
            uart2Locator = this.Testbus.GetInstrumentLocator(uart2locationTxRx);

            // The ports are always created as UartLinkPort. InitializeUartLink casts them back to
            // that type, and because the setters are private only this class can replace them.
            PortA = new UartLinkPort(provider, lansavexHost1, uart1Locator);
            PortB = new UartLinkPort(provider, lansavexHost2, uart2Locator);
        }

        internal UartLink(IUartProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string uart1locationTxRx, string uart2locationTxRx) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
            lansavexHost1 = this.GetLansavexHostByFullLocation(uart1locationTxRx);
            uart1Locator = this.Testbus.GetInstrumentLocator(uart1locationTxRx);
            lansavexHost2 = this.GetLansavexHostByFullLocation(uart2locationTxRx);
            uart2Locator = this.Testbus.GetInstrumentLocator(uart2locationTxRx);

            PortA = new UartLinkPort(provider, testbus, instrumentProvider, reporterProvider, lansavexHost1, uart1Locator);
            PortB = new UartLinkPort(provider, testbus, instrumentProvider, reporterProvider, lansavexHost2, uart2Locator);
        }
        // Constructors

        ///<summary>Initializes an instance of the UART link component</summary>
        ///<param name="testbus">Native LANSAVEX Testbus instance</param>
        ///<param name="uart1locationTxRx">Instrument name in Testbus eq. Board=METIS1-M-1;Slave=1;Instrument=UartLink1;LocationTxRx=pmrac_fmc_2:0:2:HA10_HB10</param>
        ///<param name="uart2locationTxRx">Instrument name in Testbus eq. Board=METIS1-M-1;Slave=1;Instrument=UartLink2;LocationTxRx=PMOD1_1:H6.HB2</param>
        public UartLink(Testbus testbus, string uart1locationTxRx, string uart2locationTxRx) : this(new UartProvider(), testbus, uart1locationTxRx, uart2locationTxRx)
        { }

        public Uart PortA { get; private set; }

        public Uart PortB { get; private set; }

        /// <summary>
        /// With no arguments each port keeps its own defaults, so both the baud rate and the
        /// framing defaults are compared afterwards. A mismatch is only reported and is never
        /// corrected.
        /// </summary>
        public void Initialize()
        {
            // This must run first so that each port has its instrument index set before its own
            // Initialize runs.
            this.InitializeUartLink();

            PortA.Initialize();
            PortB.Initialize();

            this.CheckBaudRate();
            this.CheckParityAndStopConfiguration();
        }

        /// <summary>
        /// The same baud rate goes to both ports, so only the parity and stop bit defaults can
        /// still differ, and only those are checked.
        /// </summary>
        public void Initialize(int baudRate)
        {
            this.InitializeUartLink();

            PortA.Initialize(baudRate);
            PortB.Initialize(baudRate);

            this.CheckParityAndStopConfiguration();
        }

        /// <summary>
        /// Every setting is given and applied to both ends alike, so no consistency check follows.
        /// </summary>
        public void Initialize(int baudRate, bool parityBitEnabled, bool parityBitEven, bool stopBit2Enabled)
        {
            this.InitializeUartLink();

            PortA.Initialize(baudRate, parityBitEnabled, parityBitEven, stopBit2Enabled);
            PortB.Initialize(baudRate, parityBitEnabled, parityBitEven, stopBit2Enabled);
        }

        // private

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        private void InitializeUartLink()
        {
            // Order matters. The instruments are initialized first, then each location is
            // resolved, and only after that can the index be looked up by resolved location.
            this.InitializeMultipleLansavexSiInstruments("UART", new[] { uart1Locator, uart2Locator });
            ResolveInstrumentLocation("UART", uart1Locator);
            ResolveInstrumentLocation("UART", uart2Locator);
            // Now we have instrument index uid defined in ResolveInstrumentLocation and we can set uartInstumentIndex
            ((UartLinkPort)PortA).uartInstrumentIndex = GetInstrumentIndexByResolvedLocation(uart1Locator);
            ((UartLinkPort)PortB).uartInstrumentIndex = GetInstrumentIndexByResolvedLocation(uart2Locator);


        }

        /// <summary>
        /// This only reports through ReportInfo. A baud rate mismatch never throws and never stops
        /// initialization.
        /// </summary>
        private void CheckBaudRate()
        {
            // 2. test for identical BaudRate settings of UARTs and produce INFO-messages in case of mismatches:
            if (this.PortA.DefaultBaudRate != this.PortB.DefaultBaudRate)
            {
                ReportInfo("WARN: Baud rate is not configured and default baud rate settings differ for PortA and PortB: " +
                    this.PortA.DefaultBaudRate.ToString() + "!=" + this.PortB.DefaultBaudRate.ToString());
            }

        }

        private void CheckParityAndStopConfiguration()
        {
            // 3. test for identical ParityBitEnabled, ParityBitEven and StopBit2Enabled settings of UARTs and produce INFO-Messages;
            // rationale: stop bit is sampled by receiver and thus it makes no sense to have different settings on TX and RX side of the link
            if (this.PortA.DefaultStopBit2 != this.PortB.DefaultStopBit2)
            {
                ReportInfo("WARN: Stop bit is not configured and default stop bit settings differ for PortA and PortB, PortA stop bit enabled '" +
                    this.PortA.DefaultStopBit2.ToString().ToLower() +
                    "' != PortB stop bit enabled '" + this.PortB.DefaultStopBit2.ToString().ToLower() + "'");
            }

            if (this.PortA.DefaultParityBitEnabled != this.PortB.DefaultParityBitEnabled)
            {
                ReportInfo("WARN: Parity is not configured and default parity settings differ for PortA and PortBPortA parity enabled '" +
                    this.PortA.DefaultParityBitEnabled.ToString().ToLower() + "' != PortB parity enabled '" + this.PortB.DefaultParityBitEnabled.ToString().ToLower() + "'");
            }

            // Evenness is compared only when both sides have parity enabled. If either side has
            // parity off, a differing evenness default is not reported.
            if (this.PortA.DefaultParityBitEnabled == true && this.PortB.DefaultParityBitEnabled == true && this.PortA.DefaultParityBitEven != this.PortB.DefaultParityBitEven)
            {
                ReportInfo("WARN: Parity bit evenness is not configured and this setting differs for PortA and PortBPortA parity bit even '" +
                    this.PortA.DefaultParityBitEven.ToString().ToLower() +"' != PortB parity bit even '" + this.PortB.DefaultParityBitEven.ToString().ToLower() + "'");
            }

        }

        /// <summary>LANSAVEX instrument provider interface.</summary>
        private readonly IUartProvider _provider;
        /// <summary>
        /// The first host and locator belong to PortA and the second pair to PortB. Both are kept
        /// so InitializeUartLink can resolve the two instruments together.
        /// </summary>
        private readonly LansavexInstrument.LansavexHost lansavexHost1;
        private readonly LansavexInstrument.LansavexHost lansavexHost2;
        private readonly Testbus.InstrumentLocator uart1Locator;
        private readonly Testbus.InstrumentLocator uart2Locator;
    }
}
