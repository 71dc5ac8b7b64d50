/*
 * Exercises Testbus construction from device lists, its chain checks, chain detection on a
 * TestbusController, and the reporters. Device entries are "alias:device" or bare numbers, and
 * failures surface as LansavexException with the messages asserted here.
 */
using System;
using System.IO;
using Xunit;

namespace Lansavex.Tests
{
    public class TestbusTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores it in finally, so output is restored
        /// even when an assertion inside the action throws; the captured text is returned.
        /// </summary>
        internal static string Console(Action action)
        {
            var writer = new StringWriter();
            var previous = System.Console.Out;
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(previous); }
            return writer.ToString();
        }

        [Fact]
        public void OpensABoardAndReportsTheRuntimeAndTheMissingLicence()
        {
            Testbus testbus = null;
            var output = Console(() => testbus = new Testbus(new[] { "U1:XC7A35T", "8" }, new TestbusController()));
            Assert.Contains("QI Runtime [version:", output);
            Assert.Contains("<LICENSE>: [ERROR] No licence found: instruments run unlicensed.", output);
            // ToString lists each entry as given, bare numbers included, and closes each chain
            // with ";".
            Assert.Equal("XC7A35T, 8, ;", testbus.ToString());

            // Two lists make two chains; the second shows ARM_DAP ahead of XCZU3EG.
            var twoChains = new Testbus(new[] { new[] { "U1:XC7A35T" }, new[] { "U2:XCZU3EG" } }, new TestbusController("Nul", null, 2));
            Assert.Equal("XC7A35T, ;ARM_DAP, XCZU3EG, ;", twoChains.ToString());
            Assert.Throws<LansavexException>(() => new Testbus(new[] { new[] { "XC7A35T" }, new[] { "XC7A35T" } }, new TestbusController()));
        }

        [Fact]
        public void RefusesUnknownDevicesBadLocationsAndDuplicateAliases()
        {
            var output = Console(() =>
            {
                var unknown = Assert.Throws<LansavexException>(() => new Testbus(new[] { "U1:XC7A99T" }, new TestbusController()));
                Assert.Contains("Unknown device: 'XC7A99T'", unknown.Message);
            });
            // The library lookup is reported in lower case along with similar device names.
            Assert.Contains("Unable to find device in the library: xc7a99t. Similar devices: XC7A15T, XC7A35T, XC7A50T", output);

            var duplicate = Assert.Throws<LansavexException>(() => new Testbus(new[] { "U1:XC7A35T", "U1:EP4CE22" }, new TestbusController()));
            Assert.Contains("Duplicate device alias -> \"U1\"", duplicate.Message);
            // A bare number with an alias still counts as a device, so reusing U1 throws.
            Assert.Throws<LansavexException>(() => new Testbus(new[] { "U1:8", "U1:XC7A35T" }, new TestbusController()));

            var testbus = new Testbus(new[] { "U1:XC7A35T", "U2:EP4CE22" }, new TestbusController());
            // A location needs "device.port": a dash, no device part, or an unknown port are all
            // refused.
            var location = Assert.Throws<LansavexException>(() => testbus.DefineHoldValue("U1-LOOP_A", true));
            Assert.StartsWith("Invalid location name", location.Message);
            Assert.Throws<LansavexException>(() => testbus.DefineHoldValue("LOOP_A", true));
            Assert.Throws<LansavexException>(() => testbus.DefineHoldValue("U1.NO_SUCH_PORT", true));
        }

        [Fact]
        public void ChecksTheChainUntilTheControllerCloses()
        {
            var controller = new TestbusController();
            var testbus = new Testbus(new[] { "U1:XC7A35T", "U2:LCMXO2_1200HC" }, controller);
            Assert.True(testbus.Check());
            Assert.True(testbus.Check(3));
            Assert.True(testbus.Check(out var none));
            Assert.Equal("", none);

            // Once the controller is closed, Check fails and reports the reason for TAP 0.
            controller.Close();
            Assert.False(testbus.Check(out var failure));
            Assert.Equal("TAP 0: no response on TDO, the JTAG driver is closed", failure);
        }

        [Fact]
        public void ChecksTheDescriptionAgainstTheBoardThatIsSet()
        {
            // The variable is cleared in finally so later tests see the default board.
            Environment.SetEnvironmentVariable("LANSAVEX_BOARD", "XC7A35T,EP4CE22");
            try
            {
                Assert.True(Board.Open("U1:XC7A35T", "U2:EP4CE22").Check(out _));
                Assert.False(Board.Open("U1:XC7A35T", "U2:LCMXO2_1200HC").Check(out var failure));
                // A device whose described IR length differs from the one found fails the check.
                Assert.Equal("TAP 0: device 1 (LCMXO2_1200HC): IR length 8 described, 10 found", failure);
                Assert.Equal(new uint[] { 0x0362D093, 0x020F30DD }, new TestbusDetector(new TestbusController()).DetectIdcodes());
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANSAVEX_BOARD", null);
            }
        }

        [Fact]
        public void FindsSimilarDevices()
        {
            // Matching ignores case: "xczu" finds XCZU3EG; with no match the text says so.
            Testbus.FindSimilarDevices("xczu", out var similar);
            Assert.Equal(". Similar devices: XCZU3EG", similar);
            Testbus.FindSimilarDevices("QQ", out var none);
            Assert.Equal(". No similar devices in the library", none);
        }

        [Fact]
        public void DetectsTheChainDescribedOnTheController()
        {
            var controller = new TestbusController("Nul", null, 2);
            var detector = new TestbusDetector(controller);
            Assert.Equal(new uint[] { 0x0362D093 }, detector.DetectIdcodes(1));

            Console(() => new Testbus(new[] { "U1:XCZU3EG", "6" }, controller));
            var results = detector.DetectAll(out var report);
            // Chain 0 now holds the Testbus just opened; the device without an IDCODE reads as 0.
            Assert.Equal(new uint[] { 0x5BA00477, 0x04710093, 0 }, results[0].idcodes);
            Assert.Equal(new[] { "XC7A15T", "XC7A35T" }, detector.DetectDevicesNames(1)[0]);
            Assert.Equal(new[] { "ARM_DAP", "XCZU3EG", "" }, detector.DetectDevicesNamesCsv());
            Assert.Contains("IDCODE: 0x5BA00477", report);
            Assert.Contains("<device without idcode>", report);

            controller.Close();
            // Detect returns null once the controller is closed.
            Assert.Null(detector.Detect());
        }

        [Fact]
        public void ReportersWriteWhereTheyAreSet()
        {
            var path = Path.GetTempFileName();
            var file = new FileReporter(path);
            file.Report("SRC", 0, "first");
            // FileReporter with false appends, so both lines are kept; the plain constructor
            // truncates the file first.
            new FileReporter(path, false).Report("SRC", Reporter.LEVEL_ERROR, "second");
            Assert.Equal(new[] { "<SRC>: first", "<SRC>: [ERROR] second" }, File.ReadAllLines(path));
            new FileReporter(path).Report("SRC", 0, "again");
            Assert.Equal(new[] { "<SRC>: again" }, File.ReadAllLines(path));

            Assert.Equal("<SRC>: shown" + Environment.NewLine, Console(() => new ConsoleReporter().Report("SRC", 0, "shown")));
            Assert.Equal("", Console(() => new NulReporter().Report("SRC", 0, "hidden")));

            // The capacity here is 40; once five messages exceed it, the oldest text is dropped
            // and a marker is put first, while the newest line stays at the end.
            var strings = new StringReporter(40);
            strings.Report("A", 0, "0123456789");
            Assert.False(strings.IsTruncated);
            Assert.Equal("<A>: 0123456789" + Environment.NewLine, strings.GetReportAndClear());
            Assert.Equal("", strings.GetReport());
            for (var i = 0; i < 5; i++)
                strings.Report("A", 0, "message " + i);
            Assert.True(strings.IsTruncated);
            Assert.StartsWith("<!!!!!!REPORT IS TRUNCATED!!!!!!>", strings.GetReport());
            Assert.EndsWith("<A>: message 4" + Environment.NewLine, strings.GetReport());
            Assert.Throws<ArgumentOutOfRangeException>(() => new StringReporter(1));
        }
    }
}
