/*
 * Ties a generic Video port to one instrument index assigned by its owning VideoLink, and refuses
 * to initialize its video info until that index is set.
 */
namespace Lansavex
{
    [A.A.ci(typeof(Uart))]
    internal class VideoLinkPort : Video
    {
        /// <summary>
        /// -1 means not yet assigned; VideoLink.InitializeVideoLink overwrites it with the resolved
        /// index.
        /// </summary>
        protected internal int videoInstrumentIndex = -1;

        internal VideoLinkPort(IVideoProvider provider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator videoLocator)
            : base(provider, lansavexHost, videoLocator)
        { }

        internal VideoLinkPort(IVideoProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, LansavexInstrument.LansavexHost lansavexHost, Testbus.InstrumentLocator videoLocator)
            : base(provider, testbus, instrumentProvider, reporterProvider, lansavexHost, videoLocator)
        { }

        private protected override void InitializeVideoInstrument()
        {
            // A negative index means VideoLink.Initialize has not run, so initialization stops
            // here with an error.
            if (this.videoInstrumentIndex < 0)
            {
                throw new LansavexException("Video Link is not initialized, use Initialize(...) first");
            }

            this.InitializeVideoInfo(videoInstrumentIndex);
        }
    }
}
