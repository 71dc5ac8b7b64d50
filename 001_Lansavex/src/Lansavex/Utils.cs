using System.Diagnostics.CodeAnalysis;

namespace Lansavex
{
    public class Utils : LansavexInstrument
    {
        private readonly IUtilsProvider _provider;

        // Constructors

        ///<summary>Initializes an instance of the Utils component</summary>
        public Utils(Testbus testbus) : this(new UtilsProvider(), testbus)
        { }

        internal Utils(IUtilsProvider provider, Testbus testbus) : base(testbus)
        {
            _provider = provider;
        }

        internal Utils(IUtilsProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider) : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;
        }

        internal Utils(IUtilsProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
        }

        /// <summary>
        /// Only the member names reach the native side, because UtilsProvider sends
        /// type.ToString(). Renaming a member changes what is requested, while the numeric values
        /// are never sent.
        /// </summary>
        public enum EraseType
        {
            XILINX = 0,
            XILINX_KINTEXULTRASCALE = 1,
            XILINX_VIRTEXULTRASCALE = 2,
            XILINX_ZYNQULTRASCALE = 3,
            INTEL = 4,
            LATTICE_MACHXO2_3 = 5,
       }

        /// <summary>Erase FPGA with type provided in parameter</summary>
        /// <param name="location">Fully qualified Testbus instrument location. Example: "Board=METIS1-M-1;Slave=1;Instrument=ADDA1;LocationTxRx=pmrac_fmc_2:0:2:HA10_HB10"</param>
        /// <param name="type">type of the board we want to erase (choose one from EraseType enum)</param>

        public void EraseFpga(string location, EraseType type)
        {
            // The host is resolved from the location alone. No instrument is initialized before
            // the erase.
            LansavexHost lansavexHost = GetLansavexHost(location);
            _provider.InvokeUtilsEraseFpga(lansavexHost, type);
        }
    }
}
