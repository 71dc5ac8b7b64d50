/*
 * Pairs a video output instrument and a video input instrument so that one generates a test
 * pattern and the other captures and checks it. Both constructors resolve a host and a locator for
 * each location and wrap them in VideoLinkPort objects, giving the input port the output port's
 * test patterns. Initialize must run before Test: it resolves both locations as VIDEO instruments,
 * stores each port's instrument index, then initializes output and input in that order. Test has
 * the output generate and the input capture, reporting either a flag or a detailed result.
 */
namespace Lansavex
{
    [A.A.ci(typeof(Uart))]
    public class VideoLink : LansavexSiInstrument
    {
        private readonly IVideoProvider _provider;
        private readonly LansavexInstrument.LansavexHost lansavexHostOut;
        private readonly LansavexInstrument.LansavexHost lansavexHostIn;
        private readonly Testbus.InstrumentLocator videoOutLocator;
        private readonly Testbus.InstrumentLocator videInLocator;

        public VideoLink(Testbus testbus, string videoOutLocation, string videoInLocation)
            : this(new VideoProvider(), testbus, videoOutLocation, videoInLocation)
        { }

        internal VideoLink(IVideoProvider provider, Testbus testbus, string videoOutLocation, string videoInLocation)
            : base(testbus)
        {
            this._provider = provider;

            this.lansavexHostOut = GetLansavexHostByFullLocation(videoOutLocation);
            this.videoOutLocator = this.Testbus.GetInstrumentLocator(videoOutLocation);

            this.lansavexHostIn = GetLansavexHostByFullLocation(videoInLocation);
            this.videInLocator = this.Testbus.GetInstrumentLocator(videoInLocation);

            this.VideoOut = new VideoLinkPort(provider, lansavexHostOut, videoOutLocator);
            this.VideoIn = new VideoLinkPort(provider, lansavexHostIn, videInLocator);
            // Both ports now refer to the same pattern set, so the input compares against what the
            // output generates.
            this.VideoIn.TestPatterns = this.VideoOut.TestPatterns;
        }

        /// <summary>
        /// Variant that routes instrument and report access through the given providers, passing
        /// them on into each port as well.
        /// </summary>
        internal VideoLink(IVideoProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string videoOutLocation, string videoInLocation)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            this._provider = provider;

            this.lansavexHostOut = GetLansavexHostByFullLocation(videoOutLocation);
            this.videoOutLocator = this.Testbus.GetInstrumentLocator(videoOutLocation);

            this.lansavexHostIn = GetLansavexHostByFullLocation(videoInLocation);
            this.videInLocator = this.Testbus.GetInstrumentLocator(videoInLocation);

            this.VideoOut = new VideoLinkPort(provider, testbus, instrumentProvider, reporterProvider, lansavexHostOut, videoOutLocator);
            this.VideoIn = new VideoLinkPort(provider, testbus, instrumentProvider, reporterProvider, lansavexHostIn, videInLocator);
            this.VideoIn.TestPatterns = this.VideoOut.TestPatterns;
        }

        private Video VideoOut { get; set; }

        private Video VideoIn { get; set; }

        /// <summary>
        /// Write-only; sets the patterns on both ports so they stay in step.
        /// </summary>
        public VideoTestPatterns TestPatterns
        {
            set
            {
                this.VideoIn.TestPatterns = value;
                this.VideoOut.TestPatterns = value;
            }
        }

        /// <summary>
        /// The capture delay applies only to the input port, which is the one that captures.
        /// </summary>
        public int CaptureDelayMs {
            get {
                return this.VideoIn.CaptureDelayMs;
            }
            set {
                this.VideoIn.CaptureDelayMs = value;
            }
        }

        /// <summary>
        /// Initialize both Video In and Video Out
        /// </summary>
        
        public void Initialize()
        {
            // Must precede the port initializations: it sets each port's videoInstrumentIndex,
            // which VideoLinkPort.InitializeVideoInstrument requires to be non-negative.
            InitializeVideoLink();
            this.VideoOut.Initialize();
            this.VideoIn.Initialize();
        }

        public void Test(out bool result)
        {
            // Output is started before capture so the input has a pattern to read.
            this.VideoOut.GenerateVideoOutput();
            this.VideoIn.CaptureVideoInput(out result, 0);
        }

        /// <summary>
        /// Generate video pattern in Video Out instument. Read pattern in Video In instument and compares it to the generated pattern.
        /// </summary>
        public void Test(out Video.TestResult result)
        {
            this.VideoOut.GenerateVideoOutput();
            this.VideoIn.CaptureVideoInput(out result, 0);
        }

        private void InitializeVideoLink()
        {
            // Registers both locators as VIDEO instruments together, resolves each, then maps the
            // resolved locations to the instrument indexes stored on the ports; the casts hold
            // because both constructors always create VideoLinkPort instances.
            InitializeMultipleLansavexSiInstruments("VIDEO", new Testbus.InstrumentLocator[] { this.videoOutLocator, this.videInLocator });
            ResolveInstrumentLocation("VIDEO", this.videoOutLocator);
            ResolveInstrumentLocation("VIDEO", this.videInLocator);
            ((VideoLinkPort)this.VideoOut).videoInstrumentIndex = GetInstrumentIndexByResolvedLocation(this.videoOutLocator);
            ((VideoLinkPort)this.VideoIn).videoInstrumentIndex = GetInstrumentIndexByResolvedLocation(this.videInLocator);
        }
    }
}
