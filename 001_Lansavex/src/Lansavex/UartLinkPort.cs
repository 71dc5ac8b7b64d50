/*
 * A UART whose instrument index is set directly instead of being located on the testbus;
 * initialization only queries the info for that index.
 */
namespace Lansavex
{
    internal class UartLinkPort : Uart
    {
        /// <summary>
        /// -1 marks an unset index; InitializeUartInstrument refuses to run until code with access
        /// sets it to 0 or more.
        /// </summary>
        protected internal int uartInstrumentIndex = -1;

        internal UartLinkPort(IUartProvider provider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator uartLocator)
            : base(provider, lansavexHost, uartLocator)
        { }

        internal UartLinkPort(IUartProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator uartLocator)
            : base(provider, testbus, instrumentProvider, reporterProvider, lansavexHost, uartLocator)
        { }

        private protected override void InitializeUartInstrument()
        {
            if (this.uartInstrumentIndex < 0)
            {
                throw new LansavexException("Uart Link is not initialized, use Initialize(...) first");
            }

            this.InitializeUartInfo(uartInstrumentIndex);
        }
    }
}
