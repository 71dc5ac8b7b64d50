/*
 * Exercises the video loopback, two-board video link, RF signal and SNR, and PDN testers through
 * their public APIs. Each test follows the same order: construct against a board, check that use
 * before initialization throws LansavexException, then initialize and assert on results and files.
 * The two tests that produce image output write it into a fresh temporary folder made by Folder;
 * nothing deletes these folders afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Lansavex.VideoPatterns;
using Xunit;

namespace Lansavex.Tests
{
    public class VideoRfPdnTests
    {
        /// <summary>
        /// Makes a unique empty directory under the system temp path; the GUID "N" format gives 32
        /// hex digits without hyphens, so repeated runs never share a folder.
        /// </summary>
        internal static string Folder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lansavex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Configures patterns and format, generates, captures and reports the verdict; exceptions
        /// from any step propagate, which the Assert.Throws calls below rely on.
        /// </summary>
        static bool Loop(Video video, VideoTestPatterns patterns, Video.VideoFormat format = Video.VideoFormat.NATIVE)
        {
            video.TestPatterns = patterns;
            video.Format = format;
            video.GenerateVideoOutput();
            video.CaptureVideoInput(out Video.TestResult result);
            return result.IsPass();
        }

        [Fact]
        public void VideoCapturesWhatItGenerates()
        {
            var video = new Video(Board.Open("U1:XC7A35T"), "U1.@0") { CaptureDelayMs = 0 };
            // Generating before Initialize must throw.
            Assert.Throws<LansavexException>(() => video.GenerateVideoOutput());
            video.Initialize();
            Assert.Equal(64, video.VideoOutputFrameWidth);
            Assert.True(Loop(video, new SimpleVideoPatterns()));
            Assert.True(Loop(video, new SimpleVideoPatterns { LoopCount = 2, LoopOffset = 5, FrameOffset = 1, FrameOffsetUnits = VideoTestPatterns.Unit.Lines }, Video.VideoFormat.RGB888));
            // Covers every PatternsType value, so adding one to the enum extends this check
            // automatically.
            foreach (StructuralVideoPatterns.PatternsType type in Enum.GetValues(typeof(StructuralVideoPatterns.PatternsType)))
                Assert.True(Loop(video, new StructuralVideoPatterns { Type = type, LinesCnt = 4 }));
            // Two rows of 64 values: the first counts 0, 3, 6 … 189, the second is all zeros.
            Assert.True(Loop(video, new RawVideoTestPatterns(new[] { Enumerable.Range(0, 64).Select(i => (uint)i * 3).ToArray(), new uint[64] })));
            Assert.Throws<LansavexException>(() => Loop(video, new StructuralVideoPatterns(), Video.VideoFormat.RGB888));
            Assert.Throws<LansavexException>(() => Loop(video, new SimpleVideoPatterns { FrameOffset = 1, LoopCount = 3 }));

            video.TestPatterns = new SimpleVideoPatterns { LoopOffset = 5 };
            video.Format = Video.VideoFormat.YUV422;
            video.GenerateVideoOutput();
            // A raw capture is rejected in YUV422 format but accepted in NATIVE format.
            Assert.Throws<LansavexException>(() => video.CaptureVideoInputRaw(out uint[] _));
            video.Format = Video.VideoFormat.NATIVE;
            video.CaptureVideoInputRaw(out uint[] raw);
            // 256 entries are four rows at the asserted width of 64.
            Assert.Equal(256, raw.Length);
            Assert.Equal((77u << 8) | 92, raw[10]); // pixel 10 is red 0xF00000: Y 77, U 92
            video.TestPatterns = new SimpleVideoPatterns { StartColor = 0, EndColor = 0xFFFFFF };
            video.GenerateVideoOutput();
            video.CaptureVideoInputRaw(out uint[] gradient);
            // Index 64 + 63 = 127 is the last pixel of the second row.
            Assert.Equal(0x555555u, gradient[64 + 63]);

            var shifted = new SimpleVideoPatterns { FrameOffset = 10, FrameOffsetUnits = VideoTestPatterns.Unit.Percent };
            // Patterns are built directly from width, height and depth arguments, with no board
            // involved, so the TestResult below is judged purely in software.
            shifted.BuildPatterns(64, 32, 24);
            Assert.True(new Video.TestResult(shifted, new[] { shifted.GetPattern(0, 6), shifted.GetPattern(3, 6), shifted.GetPattern(0, 6), shifted.GetPattern(0, 0) }).IsPass());

            // Output still comes from the gradient patterns, but the expected patterns change
            // before capture, so the comparison is meant to fail.
            video.GenerateVideoOutput();
            video.TestPatterns = new SimpleVideoPatterns { StartColor = 0x102030 };
            // The bool overload throws on this mismatch, while the TestResult overload with the
            // extra argument 64 returns a failing result instead.
            Assert.Throws<LansavexException>(() => video.CaptureVideoInput(out bool _));
            video.CaptureVideoInput(out Video.TestResult different, 64);
            Assert.False(different.IsPass());
            // 4 * 64 * 7 / 8 evaluates to 224 failed pixels.
            Assert.Equal(4 * 64 * 7 / 8, different.FailedPixelsCount);
        }

        [Fact]
        public void VideoLinkTestsTheLink()
        {
            // The link spans two boards, with output on U1 and input on U2.
            var link = new VideoLink(Board.Open("U1:XC7A35T", "U2:XC7A35T"), "U1.@0", "U2.@0") { CaptureDelayMs = 0 };
            link.Initialize();
            link.Test(out Video.TestResult result);
            Assert.True(result.IsPass());
            link.TestPatterns = new StructuralVideoPatterns { Type = StructuralVideoPatterns.PatternsType.COUNTING };
            link.Test(out bool passed);
            Assert.True(passed);
        }

        [Fact]
        public void RfTesterMeasuresTheSnrAndDrawsTheSpectrum()
        {
            var folder = Folder();
            var rf = new RfTester(Board.Open("U1:XC7A35T"), new[] { "U1.#DAC0", "U1.#ADC0", "U1.#DAC1", "U1.#ADC1" }) { YAxisGridInterval = 20 };
            Assert.Throws<LansavexException>(() => rf.GenerateSineSignal("U1.#DAC0", 128000000));
            rf.Initialize();
            // After Initialize, acquiring still throws until a signal has been generated.
            Assert.Throws<LansavexException>(() => rf.AcquireSignal("U1.#ADC0", out _));
            rf.GenerateSineSignal("U1.#DAC0", 128000000);
            rf.AcquireSignal("U1.#ADC0", out var samples);
            Assert.Equal(8192, samples.Length);
            Assert.True(rf.AcquireSignalWithSNR("U1.#ADC0", 70, out var snr, folder));
            Assert.InRange(snr, 70, 120);
            // FS_Peak_dB and FS_Peak_Freq are read after AcquireSignalWithSNR, and the peak
            // frequency must equal the 128000000 just generated.
            Assert.InRange(rf.FS_Peak_dB, -0.1, 0);
            Assert.Equal(128000000, rf.FS_Peak_Freq);
            Assert.True(File.Exists(Path.Combine(folder, "U1.#ADC0.png")));

            rf.AdcWindowType = RfTester.WindowType.HFT95;
            rf.DacWindowType = RfTester.WindowType.Hanning;
            Assert.True(rf.TestSnrMultiple(new[] { "U1.#DAC0", "U1.#DAC1" }, new[] { "U1.#ADC0", "U1.#ADC1" }, 100000000, 40, out var snrs, folder));
            Assert.All(snrs, value => Assert.True(value > 40));
            // Per-pair plots are named DAC__ADC inside the folder.
            Assert.True(File.Exists(Path.Combine(folder, "U1.#DAC1__U1.#ADC1.png")));
            // A 200 threshold is unreachable here, so TestSnr returns false rather than throwing.
            Assert.False(rf.TestSnr("U1.#DAC0", "U1.#ADC0", 100000000, 200, out _, null));
            Assert.True(rf.TestSnr("U1.#DAC0", "U1.#ADC0", 1000000, 40, out _, null));
            Assert.True(rf.TestSnr("U1.#DAC0", "U1.#ADC0", 1023500000, 40, out _, null));
            // Listing the same DAC twice throws.
            Assert.Throws<LansavexException>(() => rf.TestSnrMultiple(new[] { "U1.#DAC0", "U1.#DAC0" }, new[] { "U1.#ADC0", "U1.#ADC1" }, 1, 1, out _, null));
            // One sample more than the 8192 returned by AcquireSignal is rejected.
            Assert.Throws<LansavexException>(() => rf.GenerateSignal("U1.#DAC0", new int[8193]));
            // A channel name without '#' is rejected.
            Assert.Throws<LansavexException>(() => rf.GenerateSignal("U1.DAC0", new int[8]));
        }

        [Fact]
        public void PdnTesterDrawsItsSensors()
        {
            var folder = Folder();
            var pdn = new PdnTester(Board.Open("U1:XC7A35T"));
            // Running before Init throws.
            Assert.Throws<LansavexException>(() => pdn.RunTest(1, 0, 1, 10, "B1", "D1", folder, 40));
            pdn.Init("U1");
            // A trailing separator on the folder path is accepted, and exactly one B1_D1_*.png
            // must appear.
            pdn.RunTest(4, 0, 10, 100, "B1", "D1", folder + Path.DirectorySeparatorChar, 40);
            Assert.Single(Directory.GetFiles(folder, "B1_D1_*.png"));
        }
    }
}
