namespace Lansavex
{
    /// <summary>
    /// This class implements the SPI loading to the target.
    /// </summary>
    [AObsoleteWithReplacement(typeof(SpiFlashProgrammer))]
    public class BootSPI : LansavexInstrument
    {
        /// <summary>
        /// Native calls go through this provider. The public constructor supplies BootSpiProvider,
        /// and the internal constructors accept any other implementation.
        /// </summary>
        private readonly IBootSpiProvider _provider;
        /// <summary>
        /// This stays null until Init runs, and WriteByte, ReadByte and Stop throw
        /// LansavexException while it is null. Nothing here sets it back to null, so Stop does not
        /// block later calls.
        /// </summary>
        private LansavexHost lansavexHost;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BootSPI"/> class.
        /// </summary>
        /// <param name="testbus">The testbus.</param>
        public BootSPI(Testbus testbus)
            : this(new BootSpiProvider(), testbus)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BootSPI"/> class.
        /// </summary>
        /// <param name="provider">BootSpi provider.</param>
        /// <param name="testbus">The testbus.</param>
        internal BootSPI(IBootSpiProvider provider, Testbus testbus)
            : base(testbus)
        {
            this._provider = provider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BootSPI"/> class.
        /// </summary>
        /// <param name="provider">BootSpi provider.</param>
        /// <param name="testbus">The testbus.</param>
        /// <param name="instrumentProvider">InstrumentProvider.</param>
        internal BootSPI(IBootSpiProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider)
            : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            this._provider = provider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BootSPI"/> class.
        /// </summary>
        /// <param name="provider">BootSpi provider.</param>
        /// <param name="testbus">The testbus.</param>
        /// <param name="instrumentProvider">InstrumentProvider.</param>
        /// <param name="reporterProvider">ReporterProvider</param>
        internal BootSPI(IBootSpiProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            this._provider = provider;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Initialize connection with the target device.
        /// </summary>
        /// <param name="masterDeviceName">The master device name.</param>
        public void Init(string masterDeviceName)
        {
            // The host is stored before the native init runs, so it stays set even if
            // InvokeBootSpiInit throws, and later calls then pass the null check.
            lansavexHost = GetLansavexHost(masterDeviceName);
            _provider.InvokeBootSpiInit(lansavexHost);
        }

        /// <summary>
        /// Programs a byte.
        /// </summary>
        /// <param name="regData">The reg data.</param>
        public void WriteByte(int regData)
        {
            if (lansavexHost != null)
                _provider.InvokeBootSpiWriteByte(lansavexHost, regData);
            else
                throw new LansavexException("BootSPI has not yet been initialized. Call \"Init()\" function before!");
        }

        /// <summary>
        /// Retrieves a byte.
        /// </summary>
        /// <param name="regData">The reg data.</param>
        public void ReadByte(out int regData)
        {
            // The throw in the else branch is what lets the out parameter go unassigned on that
            // path.
            if (lansavexHost != null)
                _provider.InvokeBootSpiReadByte(lansavexHost, out regData);
            else
                throw new LansavexException("BootSPI has not yet been initialized. Call \"Init()\" function before!");
        }

        /// <summary>
        /// Stop connection with the target device.
        /// </summary>
        public void Stop()
        {
            // Stop leaves the stored host in place, so a second Stop or a write after Stop still
            // reaches the provider.
            if (lansavexHost != null)
                _provider.InvokeBootSpiStop(lansavexHost);
            else
                throw new LansavexException("BootSPI has not yet been initialized. Call \"Init()\" function before!");
        }
        #endregion
    }
}
