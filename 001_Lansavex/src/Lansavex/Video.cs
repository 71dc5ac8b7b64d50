/*
 * Drives a video instrument through an IVideoProvider. Initialize queries the instrument's
 * capabilities into a VideoInfo record. GenerateVideoOutput builds the configured test patterns,
 * flattens them, optionally converts them and writes them to the instrument. The capture methods
 * read input back, split it into four lines and score those lines with TestResult. VideoInfo is
 * the shared state: it stays null until initialisation succeeds, and the operations reach it
 * through GetInfo, which throws while it is missing. The same TestPatterns object links output and
 * input, because patterns built while generating output are reused for the comparison on capture.
 */
#region Using Directives
using System.Threading;
using System;
#endregion

namespace Lansavex
{	
	/// <summary>
	/// Video instrument.
	/// </summary>
	[A.A.ci(typeof(Uart))]
	public class Video : LansavexSiInstrument
	{
		#region Subclasses
		/// <summary>
		/// Capabilities returned by InvokeVideoQueryInfo for one instrument index; these fields are
		/// written only in InitializeVideoInfo, which replaces the whole record.
		/// </summary>
		private class VideoInfo
		{
			internal int instrumentIndex;
			internal bool videoInSupported;
			internal bool videoOutSupported;
			/// <summary>
			/// Maximum number of pixels requested from InvokeVideoReadData on each capture.
			/// </summary>
			internal int bufferSize;
			/// <summary>
			/// Width and height are the output frame size used to build patterns in
			/// GenerateVideoOutput.
			/// </summary>
			internal int width;
			internal int height;
			/// <summary>
			/// Data width used only when CaptureVideoInput has to build the patterns itself; output
			/// building uses dataWidthOut.
			/// </summary>
			internal int dataWidthIn;
			internal int dataWidthOut;
		}

        /// <summary>
        /// Test result
        /// </summary>
        public class TestResult
        {
            /// <summary>
            /// Test result swaths, incl. main swath and neighbours
            /// </summary>
            public enum MeasuredLines : int
            {
                /// <summary>
                /// Indexes into the four expected, measured and mismatch arrays; measured lines are
                /// assigned to these slots in this order by the constructor.
                /// </summary>
                FIRST_LINE,
                LOOP_LAST_LINE,
                NEXT_LOOP_FIRST_LINE,
                NEXT_FRAME_FIRST_LINE,
            }

            /// <summary>
            /// Four expected lines indexed by MeasuredLines; slot 1 is a zero-filled line when the
            /// patterns have only one line.
            /// </summary>
            private readonly uint[][] expectedLines;
            /// <summary>
            /// Captured lines in the same slots; a slot stays null when fewer captured lines were
            /// supplied than slots.
            /// </summary>
            private readonly uint[][] measuredLines;
            /// <summary>
            /// Mismatch count per slot; mismatchedPixels is their sum.
            /// </summary>
            private readonly int[] mismatched;
            private readonly int mismatchedPixels;

            /// <summary>
            /// Calculate if the test was passed
            /// </summary>
            /// <returns></returns>
            public bool IsPass()
            {
                // Passes only when all four slots have zero mismatched pixels.
                return this.FailedPixelsCount == 0;
            }

            /// <summary>
            /// Get count of failed pixels
            /// </summary>
            public int FailedPixelsCount
            {
                get { return this.mismatchedPixels; }
            }

            /// <summary>
            /// Get perentage of failed pixels
            /// </summary>
            public double FailedPixelsPercentage
            {
                get { return ((double) this.FailedPixelsCount)*100/(this.expectedLines[0].Length * PATTERNS_COUNT); }
            }

            /// <summary>
            /// Get count of failed pixels for specific swath
            /// </summary>
            /// <param name="line"></param>
            /// <returns></returns>
            public int GetFailedPixelsCount(MeasuredLines line)
            {
                return this.mismatched[(int)line];
            }
            
            /// <summary>
            /// Get pixels for specific swath
            /// </summary>
            public void GetPixels(MeasuredLines line, out uint[] expected, out uint[] measured)
            {
                int index = (int) line;

                // Returns copies, so callers cannot change the arrays the counts were computed
                // from.
                expected = new uint[this.expectedLines[index].Length];
                measured = new uint[this.measuredLines[index].Length];

                this.expectedLines[index].CopyTo(expected, 0);
                this.measuredLines[index].CopyTo(measured, 0);
            }

            /// <summary>
            /// Number of compared lines, one for each MeasuredLines value.
            /// </summary>
            private const int PATTERNS_COUNT = 4;

            internal TestResult(
                                VideoTestPatterns patterns, 
                                uint[][] measured)
            {
                // BuildPatterns must have run, either from GenerateVideoOutput or from
                // CaptureVideoInput.
                if (!patterns.IsBuilt())
                {
                    throw new LansavexException("Video test patterns are not built");
                }
                
                uint[] firstLine = patterns.GetPattern(0, 0);
                uint[] firstLineWithOffset = patterns.GetPattern(0, patterns.FrameOffsetPixels);
                int detectedShift = 0;
                
                if (patterns.FrameOffset > 0)
                {
                    // This is a special case since different pixels may go to different channels. 
                    // It means the only first line may look shifted when measured, the other swaths are measured always fine.
                    int count = CountMismatchedPixels(firstLine, measured[0]);
                    if (CountMismatchedPixels(firstLineWithOffset, measured[0]) < count)
                    {
                        // so the first line is shifted (assuming that other pixels will work fine)
                        detectedShift = patterns.FrameOffsetPixels;
                    }
                }

                this.expectedLines = new uint[PATTERNS_COUNT][];
                this.expectedLines[0] = detectedShift > 0 ? firstLineWithOffset : firstLine;
                // With more than one pattern line, slot 1 is the last pattern line shifted by
                // detectedShift.
                if (patterns.GetPatternsCount() > 1)
                {
                    this.expectedLines[1] = patterns.GetPattern(patterns.GetPatternsCount() - 1, detectedShift);
                }
                else
                {
                    // A single-line pattern has no separate last line, so slot 1 becomes a
                    // zero-filled line. It is paired with the zero measured line set below, so it
                    // scores 0 whenever at least a second captured line exists.
                    this.expectedLines[1] = new uint[patterns.GetPatternWidth()];
                }
                
                this.expectedLines[2] = patterns.GetPattern(0, patterns.SupersetOffsetPixels + detectedShift);
                this.expectedLines[3] = detectedShift > 0 ? firstLine : firstLineWithOffset;

                // index walks through measured, consuming captured lines in order; slots left
                // without data stay null and count as fully failed.
                int index = 0;

                this.measuredLines = new uint[PATTERNS_COUNT][];
                if (measured.Length > index)
                    this.measuredLines[0] = measured[index++];

                if (measured.Length > index)
                {
                    // With a single pattern line, the second captured line is not consumed here.
                    // Four captured lines m0..m3 therefore become [m0, zeros, m1, m2], and m3 is
                    // not compared.
                    if (patterns.GetPatternsCount() > 1)
                    {
                        this.measuredLines[1] = measured[index++];
                    }
                    else
                    {
                        this.measuredLines[1] = new uint[patterns.GetPatternWidth()];
                    }
                }

                if (measured.Length > index)
                    this.measuredLines[2] = measured[index++];

                if (measured.Length > index)
                    this.measuredLines[3] = measured[index++];

                this.mismatched = new int[PATTERNS_COUNT];
                for (int i = 0; i < PATTERNS_COUNT; i++)
                {
                    this.mismatched[i] = CountMismatchedPixels(this.expectedLines[i], this.measuredLines[i]);
                }

                this.mismatchedPixels = mismatched[0] + mismatched[1] + mismatched[2] + mismatched[3];
            }

            /// <summary>
            /// Starts from expected.Length and subtracts one for each index where measured holds
            /// the same value. Missing tail pixels, an empty line and a null line therefore all
            /// count as failures. For example, 640 expected pixels against 600 measured with 590
            /// matches gives 50.
            /// </summary>
            private int CountMismatchedPixels(
                uint[] expected,
                uint[] measured)
            {
                if (measured == null)
                {
                    return expected.Length;
                }

                int matchesCount = expected.Length;
                for (int i = 0; i < measured.Length; i++)
                {
                    if (measured[i] == expected[i])
                    {
                        matchesCount--;
                    }
                }
                return matchesCount;
            }

        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="testbus">Testbus object.</param>
        /// <param name="location">
		/// Full instrument location, in the format "LansavexGroup.LansavexInstrument.Instrument".</param>
		public Video(
			Testbus testbus,
			string location) : this(new VideoProvider(), testbus, location)
		{
		}
        #endregion

        #region Constructors (dependency injection)
        /// <summary>
        /// The public constructor reaches this with a new VideoProvider. It resolves the host and
        /// the instrument locator from the full location string through the base class and Testbus.
        /// </summary>
        internal Video(
		    IVideoProvider provider,
			Testbus testbus,
			string location) : base(testbus)
		{
			this._provider = provider;
			this.lansavexHost = base.GetLansavexHostByFullLocation(location);
			this.videoLocator = base.Testbus.GetInstrumentLocator(location);
		}
		
		/// <summary>
		/// Like the constructor above, but also gives the base class an instrument provider and a
		/// ReportHandler built from the reporter provider and the testbus's Reporter.
		/// </summary>
		internal Video(
			IVideoProvider provider,
			Testbus testbus,
			IInstrumentProvider instrumentProvider,
			IReporterProvider reporterProvider,
			string locationTxRx) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
		{
			this._provider = provider;
			this.lansavexHost = base.GetLansavexHostByFullLocation(locationTxRx);
			this.videoLocator = base.Testbus.GetInstrumentLocator(locationTxRx);
		}

		/// <summary>
		/// Takes an already resolved host and locator, so no location lookup happens. The base
		/// class receives a new Testbus built from an empty string array and a new
		/// TestbusController.
		/// </summary>
		internal Video(
			IVideoProvider provider,
			LansavexInstrument.LansavexHost lansavexHost,
			Testbus.InstrumentLocator videoLocator) : base(new Testbus(
									new string[0], new TestbusController()))
		{
			this._provider = provider;
			this.lansavexHost = lansavexHost;
			this.videoLocator = videoLocator;
		}

		/// <summary>
		/// Host and locator are given directly, alongside instrument and reporter providers for the
		/// base class.
		/// </summary>
		internal Video(
			IVideoProvider provider,
			Testbus testbus,
			IInstrumentProvider instrumentProvider,
			IReporterProvider reporterProvider,
			LansavexInstrument.LansavexHost lansavexHost, 
			Testbus.InstrumentLocator videoLocator) : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
		{
			this._provider = provider;
			this.lansavexHost = lansavexHost;
			this.videoLocator = videoLocator;
		}
		#endregion

		#region Field
		/// <summary>
		/// Every native video call in this class goes through this provider and passes
		/// lansavexHost.
		/// </summary>
		internal readonly IVideoProvider _provider;
		internal readonly LansavexInstrument.LansavexHost lansavexHost;
		internal readonly Testbus.InstrumentLocator videoLocator;

		/// <summary>
		/// Feature name passed to both initialisation and location resolution in
		/// InitializeVideoInstrument.
		/// </summary>
		internal const String videoFeatures = "VIDEO";
        /// <summary>
        /// Null until InitializeVideoInfo completes; GetInfo throws while it is null.
        /// </summary>
        private VideoInfo videoInfo = null;
		#endregion

		#region Properties
        /// <summary>
        /// Set/get predefined test patterns configuration for video output
        /// </summary>
        public VideoTestPatterns TestPatterns { get; set; } = new VideoPatterns.SimpleVideoPatterns();

		/// <summary>
		/// Video input capture delay
		/// </summary>
		public int CaptureDelayMs { get; set; } = 1000;
		#endregion

		#region Methods
		/// <summary>
		/// Instrument initialization.
		/// </summary>
		public void Initialize()
		{
		    // Must come first, because the reset calls below read this.videoInfo directly. Each
		    // direction is reset only if the instrument reports support for it.
		    InitializeVideoInstrument();

		    if (this.videoInfo.videoOutSupported)
		    {
		        this._provider.InvokeVideoResetOut(this.lansavexHost, this.videoInfo.instrumentIndex);		        
		    }
		    if (this.videoInfo.videoInSupported)
		    {
		        this._provider.InvokeVideoResetIn(this.lansavexHost, this.videoInfo.instrumentIndex);		        
		    }
        }
        #endregion

        #region Video Output 

	    /// <summary>
	    /// Output format options
	    /// </summary>
	    public enum VideoFormat
        {
            /// <summary>
            /// Native format matching the instrument video data width
            /// </summary>
            NATIVE,
            /// <summary>
            /// 3 bytes RGB format
            /// </summary>
            RGB888,
            /// <summary>
            /// YUV compressed format
            /// </summary>
            YUV422,
        }

        /// <summary>
        /// Get/set output video format
        /// </summary>
        public VideoFormat Format { get; set; }

	    /// <summary>
        /// Start generation of video output signal
        /// </summary>
		public void GenerateVideoOutput()
		{
            // Also throws when Initialize has not run, since the check goes through GetInfo.
            EnsureVideoOutputSupported();
		    if (TestPatterns.NativeFormatOnly && this.Format != VideoFormat.NATIVE)
		    {
                throw new LansavexException("Assigned video test patterns can only be used with native video format");
            }
                
            // Patterns are rebuilt on every call from the instrument's output width, height and
            // data width, which also recomputes both offsets in pixels.
            this.TestPatterns.BuildPatterns(this.GetInfo().width, this.GetInfo().height, this.GetInfo().dataWidthOut);
		    int linesCountPerPattern;
            // Flattens every pattern line into one buffer; linesCountPerPattern receives the
            // number of lines.
            uint[] pixels = this.TestPatterns.GetPixelData(out linesCountPerPattern);
            // With a frame offset, the frame height must hold a whole number of loops. Height 480
            // with 4 lines and LoopCount 3 gives 480 % 12 = 0 and passes; LoopCount 7 gives 480 %
            // 28 = 4 and throws.
            if (this.TestPatterns.FrameOffsetPixels > 0 && this.GetInfo().height % (linesCountPerPattern * this.TestPatterns.LoopCount) != 0)
		    {
                throw new LansavexException("When non-zero FrameOffset used, patterns count should be aligned with frame height (" + this.GetInfo().height + " % " + (linesCountPerPattern * this.TestPatterns.LoopCount) + " != 0). Adjust TestPatterns.LoopCount and/or PatternsCount to make (LoopCount*PatternsCount) be aligned with the frame height " + this.GetInfo().height);
            }

		    // Appends FrameOffsetPixels + SupersetOffsetPixels zero pixels after the data, so 2560
		    // pixels with offsets 64 and 32 become 2656.
		    if (this.TestPatterns.FrameOffsetPixels + this.TestPatterns.SupersetOffsetPixels > 0)
		    {//make space to shift output
                var ext = new uint[pixels.Length + this.TestPatterns.FrameOffsetPixels + this.TestPatterns.SupersetOffsetPixels];
		        Array.Copy(pixels, ext, pixels.Length);
		        pixels = ext;
            }

            Rgb2Yuv colorSpaceConverter;
		    // NATIVE and RGB888 send the pixels unchanged; only YUV422 runs them through Rgb2Yuv.
		    if (this.Format == VideoFormat.NATIVE)
		    {
		        colorSpaceConverter = null;
		    }
            else if (this.Format == VideoFormat.RGB888)
            {
                colorSpaceConverter = null;
            }
            else if (this.Format == VideoFormat.YUV422)
            {
                colorSpaceConverter = new Rgb2Yuv();
            }
            else
            {
                throw new LansavexException("Video format output conversion is not supported: " + this.Format);
            }
            
		    uint[] video = colorSpaceConverter != null ? colorSpaceConverter.Convert(pixels) : pixels;

		    // Both offsets are checked against the final buffer, after padding and any conversion.
		    if (this.TestPatterns.FrameOffsetPixels >= video.Length)
		    {
                throw new LansavexException("Test patterns frame offset is too big (in pixels): " + this.TestPatterns.FrameOffsetPixels);
            }
            if (this.TestPatterns.SupersetOffsetPixels >= video.Length)
		    {
                throw new LansavexException("Test patterns looping offset is too big (in pixels): " + this.TestPatterns.SupersetOffsetPixels);
            }

            // Offsets are sent as pixel counts times four, so a 64-pixel superset offset is passed
            // as 256.
            this._provider.InvokeVideoConfigureOut(this.lansavexHost, this.videoInfo.instrumentIndex, linesCountPerPattern, this.TestPatterns.LoopCount, this.TestPatterns.SupersetOffsetPixels * 4, this.TestPatterns.FrameOffsetPixels * 4);
		    
            // Instrument sequence is configure, reset, write the pixel data, then start output.
            this._provider.InvokeVideoResetOut(this.lansavexHost, this.videoInfo.instrumentIndex);		            
            this._provider.InvokeVideoWriteData(this.lansavexHost, this.videoInfo.instrumentIndex, video);
		    
            this._provider.InvokeVideoStartOut(this.lansavexHost, this.videoInfo.instrumentIndex);
		}

        #endregion

        #region Video Input 
        
        /// <summary>
        /// Start video signal capturing. Supposed to be called after GenerateVideoOutput in the same configuration
        /// </summary>
        /// <param name="pixels">Captured video data</param>
        /// <param name="captureMiddleLinesIndex">Captured lines sequence index. 1 by default, should be increased if more than 2 sets are configured for output</param>
        public void CaptureVideoInputRaw(out uint[] pixels, int captureMiddleLinesIndex = 1)
        {
            // Throws if the instrument is not initialised or reports no video input.
            EnsureVideoInputSupported();
            // Configures one line per set and captureMiddleLinesIndex + 1 sets, so the default
            // index 1 gives 2 sets.
            this._provider.InvokeVideoConfigureIn(this.lansavexHost, this.videoInfo.instrumentIndex, 1, captureMiddleLinesIndex + 1);
            this._provider.InvokeVideoResetIn(this.lansavexHost, this.videoInfo.instrumentIndex);
            this._provider.InvokeVideoStartIn(this.lansavexHost, this.videoInfo.instrumentIndex);
            
            // Blocks the calling thread for CaptureDelayMs, 1000 ms unless changed, between
            // starting input and reading.
            Thread.Sleep(this.CaptureDelayMs);
            uint[] result;
		    // Reads at most bufferSize pixels; the provider returns an array sized to the count
		    // actually received.
		    this._provider.InvokeVideoReadData(
		        this.lansavexHost, 
                this.videoInfo.instrumentIndex,
                this.GetInfo().bufferSize, out result);

            Rgb2Yuv colorSpaceConverter;
            // NATIVE and RGB888 are returned exactly as read; any other format throws.
            if (this.Format == VideoFormat.NATIVE)
            {
                colorSpaceConverter = null;
            }
            else if (this.Format == VideoFormat.RGB888)
            {
                colorSpaceConverter = null;
            }
            else
            {
                throw new LansavexException("Video format input conversion is not supported: " + this.Format);
            }

            uint[] video = colorSpaceConverter != null ? colorSpaceConverter.Convert(result) : result;
		    pixels = video;
        }
        
        /// <summary>
        /// Capture video input data and compare with expected values
        /// </summary>
        /// <param name="result">Test result - true or false</param>
        /// <param name="expectedWidth">Expected width of the line in pixels</param>
        public void CaptureVideoInput(out bool result, int expectedWidth = 0)
        {
            TestResult testResult;
            this.CaptureVideoInput(out testResult, expectedWidth);
            // True only when the TestResult has zero failed pixels.
            result = testResult.IsPass();
        }
        
        /// <summary>
        /// Capture video input data and compare with expected values
        /// </summary>
        /// <param name="result">Test result structure</param>
        /// <param name="expectedWidth">Expected width of the line in pixels</param>
        public void CaptureVideoInput(out TestResult result, int expectedWidth = 0)
        {
            // Patterns already built, usually by GenerateVideoOutput, are reused and expectedWidth
            // is then ignored. Otherwise they are built from expectedWidth, a fixed height of 240
            // and the input data width.
            if (!this.TestPatterns.IsBuilt())
            {
                if (expectedWidth > 0)
                {
                    this.TestPatterns.BuildPatterns(expectedWidth, 240, GetInfo().dataWidthIn);
                }
                else
                {
                    throw new LansavexException("Provide expected frame width explicitly (because current patterns were not used for video output generation)");
                }
            }
            //the first (big) swath is usually not tested - nothing special in it
            uint[][] lines;
		    // The middle lines index is LoopCount times the pattern line count minus one. For
		    // example, LoopCount 2 with 4 lines gives 7, so input is configured with 8 sets.
		    this.CaptureVideoInputRaw(this.TestPatterns.GetPatternWidth(), out lines, this.TestPatterns.LoopCount * this.TestPatterns.GetPatternsCount() - 1);

            result = new TestResult(this.TestPatterns,
                lines);
        }

	    /// <summary>
	    /// Capture video input test patterns in specific order
	    /// </summary>
	    /// <param name="expectedLineWidth">Expected uninterrupted line width (in pixels)</param>
	    /// <param name="lines">Captured lines data</param>
	    /// <param name="captureMiddleLinesIndex">Captured lines sequence index. 1 by default, should be increased if more than 2 sets are configured for output</param>
	    public void CaptureVideoInputRaw(int expectedLineWidth, out uint[][] lines, int captureMiddleLinesIndex = 1)
	    {
	        uint[] pixels;
	        this.CaptureVideoInputRaw(out pixels, captureMiddleLinesIndex);
            
            int inPixelIndex = 0;
	        lines = new uint[4][];
	        // Cuts the capture into four consecutive chunks of expectedLineWidth, the later ones
	        // shorter or empty when data runs out. 1000 pixels at width 300 give 300, 300, 300 and
	        // 100; 500 pixels give 300, 200, 0 and 0. Pixels past four widths are dropped.
	        for (int i = 0; i < lines.Length; i++)
	        {
                int w = pixels.Length - inPixelIndex > expectedLineWidth ? expectedLineWidth : pixels.Length - inPixelIndex;
                lines[i] = new uint[w];
	            Array.Copy(pixels, inPixelIndex, lines[i], 0, w);
	            inPixelIndex += w;
	        }
        }

        #endregion

        #region Video Info
        
        /// <summary>
        /// Whether the video input is supported by the instrument
        /// </summary>
        public bool VideoInputSupported
        {
            // Reading this before Initialize throws through GetInfo; the private setter does
            // nothing.
            get { return this.GetInfo().videoInSupported; }
            private set { /* no-op */ }
        }
        
        /// <summary>
        /// Whether the video output is supported by the instrument
        /// </summary>
        public bool VideoOutputSupported
        {
            get { return this.GetInfo().videoOutSupported; }
            private set { /* no-op */ }
        }

        /// <summary>
        /// Width of the video output frame provided by the instrument
        /// </summary>
        public int VideoOutputFrameWidth
        {
            // Throws unless the instrument is initialised and reports video output.
            get
            {
                EnsureVideoOutputSupported();
                return this.GetInfo().width;
            }
            private set { /* no-op */ }
        }
        
        /// <summary>
        /// Height of the video output frame provided by the instrument
        /// </summary>
        public int VideoOutputFrameHeight
        {
            get
            {
                EnsureVideoOutputSupported();
                return this.GetInfo().height;
            }
            private set { /* no-op */ }
        }
        
        #endregion

        #region Private methods
        /// <summary>
        /// Single access point for VideoInfo that turns a missing initialisation into a
        /// LansavexException.
        /// </summary>
        private VideoInfo GetInfo()
	    {
	        if (this.videoInfo == null)
	        {
                throw new LansavexException("Video instrument is not initialized");
            }
            return this.videoInfo;
	    }

        /// <summary>
        /// Both guards call GetInfo first, so an uninitialised instrument reports that it is not
        /// initialized rather than unsupported.
        /// </summary>
        private void EnsureVideoInputSupported()
        {
            if (!this.GetInfo().videoInSupported)
            {
                throw new LansavexException("The instrument does not support video input");
            }
        }

        private void EnsureVideoOutputSupported()
        {
            if (!this.GetInfo().videoOutSupported)
            {
                throw new LansavexException("The instrument does not support video output");
            }
        }

        /// <summary>
        /// Virtual, so a subclass can replace it. It initialises with the VIDEO feature, resolves
        /// the locator, then looks up the instrument index by the resolved location and queries
        /// capabilities, in that order.
        /// </summary>
        private protected virtual void InitializeVideoInstrument()
        {
            InitializeLansavexSiInstrument(Video.videoFeatures, this.videoLocator);
            ResolveInstrumentLocation(Video.videoFeatures, this.videoLocator);
            InitializeVideoInfo(GetInstrumentIndexByResolvedLocation(this.videoLocator));
        }

        #endregion

        /// <summary>
        /// videoInfo is assigned only after the query returns, so a throwing query leaves the
        /// earlier value in place, which is null on first use.
        /// </summary>
        internal void InitializeVideoInfo(int videoInstrumentIndex)
        {
            VideoInfo info = new VideoInfo();
            info.instrumentIndex = videoInstrumentIndex;

            this._provider.InvokeVideoQueryInfo(lansavexHost, info.instrumentIndex, out info.videoInSupported, out info.videoOutSupported,
                out info.bufferSize, out info.width, out info.height, out info.dataWidthIn, out info.dataWidthOut);
            
            this.videoInfo = info;
        }
    }
}
