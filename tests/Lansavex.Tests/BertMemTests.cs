/*
 * Exercises the BER tester and the memory tester on a testbus from Board.Open, which runs on the
 * null controller, so every count, image size and margin figure asserted here is what that
 * simulated board is expected to produce. Eye images are written into the shared output folder,
 * and their pixel sizes are read back to check the axes, limit and scale settings.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace Lansavex.Tests
{
    public class BertMemTests
    {
        /// <summary>
        /// Image.FromFile keeps the file open until the image is disposed, so the size is copied
        /// out inside the using block while later steps keep writing to the same folder.
        /// </summary>
        static Size ImageSize(string path)
        {
            using (var image = Image.FromFile(path))
                return image.Size;
        }

        [Fact]
        public void BertCountsBitsAndErrorsOfItsLinks()
        {
            var testbus = Board.Open("U1:XC7A35T", "U2:XC7A35T");
            var bert = new Bert(testbus);
            // The bit count scales with the third argument: 100 gives 1,000,000,000 bits here, and
            // 10 gives 100,000,000 per link below.
            bert.Test("U1.GTX:0->U2.GTX:0", new string[0], 100, out var errors, out var bits);
            Assert.Equal(0, errors);
            Assert.Equal(1000000000, bits);

            bert.TestMultiple(new[] { "U1.GTX:0->U2.GTX:0", "U1.GTX:1<-U2.GTX:1", "U1.GTX:2->U2.GTX:3" }, new[] { "U1.GTX:1:RX#PATTERN=PRBS7" }, 10, out var errorsAll, out var bitsAll);
            // One result per link, in input order: the first link is clean, the '<-' link carrying
            // the PRBS7 receive option errs on half its bits, and the link from lane 2 to lane 3
            // errs on every bit.
            Assert.Equal(new long[] { 0, 50000000, 100000000 }, errorsAll);
            Assert.Equal(new long[] { 100000000, 100000000, 100000000 }, bitsAll);
            Assert.Throws<LansavexException>(() => bert.TestMultiple(new[] { "U1.GTX:0->U2.GTX:0", "U1.GTX:1->U2.GTX:1" }, new[] { "GTX:0:RX#PATTERN=PRBS7" }, 10, out _, out _));

            var malformed = Assert.Throws<LansavexException>(() => bert.Test("U1.GTX:0=>U2.GTX:0", new string[0], 10, out _, out _));
            Assert.Equal("Invalid connection name, expected \"LOCATION->LOCATION\" or \"LOCATION<-LOCATION\"", malformed.Message);
            // Board.Open set an IP library; with the instrument's IP library set to null, Test is
            // expected to refuse to run.
            bert.IpLibrary = null;
            var library = Assert.Throws<LansavexException>(() => bert.Test("U1.GTX:0->U2.GTX:0", new string[0], 10, out _, out _));
            Assert.StartsWith("This instrument requires IP library", library.Message);
        }

        [Fact]
        public void BertDrawsEyesAndCountsErrorsInsideTheMask()
        {
            var folder = VideoRfPdnTests.Folder();
            var bert = new Bert(Board.Open("U1:XC7A35T", "U2:XC7A35T"));
            var eye = Path.Combine(folder, "eye");
            bert.Eye("U1.GTX:0->U2.GTX:0", new string[0], eye);
            Assert.Equal(new Size(275, 225), ImageSize(eye + ".png"));

            // Each link gets its own PNG named after the link: '.' and ':' become '_' and '->'
            // becomes '__', so U2.GTX:1->U1.GTX:1 gives U2_GTX_1__U1_GTX_1.png.
            bert.EyeMultiple(new[] { "U1.GTX:0->U2.GTX:0", "U2.GTX:1->U1.GTX:1" }, new string[0], folder);
            Assert.True(File.Exists(Path.Combine(folder, "U1_GTX_0__U2_GTX_0.png")));
            Assert.True(File.Exists(Path.Combine(folder, "U2_GTX_1__U1_GTX_1.png")));

            bert.EyeMask("U1.GTX:0->U2.GTX:0", new string[0], out var inside, out var maxErrors, out var points);
            Assert.Equal(0, inside);
            Assert.Equal(100u, maxErrors);
            // The centre point [16,16] sees no errors and the corner [0,0] reaches the maximum of
            // 100.
            Assert.Equal(0u, points[16, 16]);
            Assert.Equal(100u, points[0, 0]);
            bert.EyeMask("U1.GTX:2->U2.GTX:3", new string[0], out var uncabled, out _, out _);
            Assert.True(uncabled > 0);
            bert.EyeMaskMultiple(new[] { "U1.GTX:0->U2.GTX:0", "U2.GTX:1->U1.GTX:1" }, new string[0], out var total, out _, out var all, 1, 1);
            Assert.True(total > 0);
            Assert.Equal(2, all.Length);

            bert.DrawAxes = false;
            bert.Eye("U1.GTX:0->U2.GTX:0", new string[0], eye + "-bare.png");
            // Without axes the image shrinks from 275x225 to 125x125; this path already ends in
            // .png, unlike the one above.
            Assert.Equal(new Size(125, 125), ImageSize(eye + "-bare.png"));
            bert.EyeScaleFactor = 1;
            bert.DrawLimit = false;
            bert.EyeMask("U1.GTX:0->U2.GTX:0", new string[0], out _, out _, out _, .5, .5, eye + "-small.png");
            Assert.Equal(new Size(32, 32), ImageSize(eye + "-small.png"));
        }

        [Fact]
        public void MemTesterTestsInterconnectAndMargins()
        {
            var folder = VideoRfPdnTests.Folder();
            var memory = new MemTester(Board.Open("U1:XC7A35T"));
            memory.InterconnectTest("U1.@0", out var pass);
            Assert.True(pass);
            Assert.True(memory.LastCalibrationInfo.IsSuccess);
            Assert.Equal("DDR calibration succeeded", memory.LastCalibrationInfo.TextInfo);

            memory.MarginTest("U1.@0", out var points, out var unchecked_, 0.3);
            // The margin grid has 32 by 64 points, flattened to 2,048 entries. The second output
            // is -1 here, 0 when the same 0.3 run also writes an image, and 32 at 0.9.
            Assert.Equal(32 * 64, points.Length);
            Assert.Equal(-1, unchecked_);
            Assert.Equal(0, points[32]);
            Assert.True(points[0] > 0);
            memory.MarginTest("U1.@0", out _, out var errors, 0.3, Path.Combine(folder, "margin"));
            Assert.Equal(0, errors);
            Assert.True(File.Exists(Path.Combine(folder, "margin.png")));
            memory.MarginTest("U1.@0", out _, out var tooWide, 0.9, Path.Combine(folder, "wide.png"));
            Assert.Equal(32, tooWide);
        }
    }
}
