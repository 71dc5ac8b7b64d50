/*
 * Exercises the SoC instruments on an XCZU3EG: DirectEmu for core control, registers and memory,
 * and the SPI and MMC flash programmers over JTAG and over Ethernet with TFTP. Images are written
 * to a folder and read back into files so whole contents can be compared byte for byte.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Lansavex.Tests
{
    public class SocTests
    {
        /// <summary>
        /// Writes a repeatable pattern where byte i is (i * 13 + seed) truncated to a byte, so seed
        /// 1 starts 1, 14, 27; different seeds give different images.
        /// </summary>
        static string Image(string folder, string name, int length, int seed)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 13 + seed)).ToArray());
            return path;
        }

        [Fact]
        public void DirectEmuControlsTheCoreAndItsMemory()
        {
            var folder = VideoRfPdnTests.Folder();
            var reporter = new StringReporter();
            var testbus = Board.Open(reporter, "U1:XCZU3EG", "U2:XC7A35T");
            // DirectEmu is refused on U2, an XC7A35T, and accepted on U1.
            Assert.Throws<LansavexException>(() => new DirectEmu(testbus, "U2"));
            var emu = new DirectEmu(testbus, "U1");
            emu.ExecTOSCmd("version", out var status, "ERROR:", "QITOS 3.30");
            Assert.Equal(-85, status);
            emu.ReadDebugPortId(out var chipId);
            Assert.Equal(0x5BA00477u, chipId);
            emu.ReportDeviceInfo();
            Assert.Contains("XCZU3EG: ARM Cortex-A53, core running, firmware QITOS 3.30", reporter.GetReport());

            // Register writes need a held core; continuing a core that is already running throws.
            Assert.Throws<LansavexException>(() => emu.WriteRegister(3, 1));
            emu.CoreHold();
            emu.WriteRegister(3, 0x1234);
            emu.ReadRegister(3, out var register);
            Assert.Equal(0x1234u, register);
            emu.CoreContinue();
            Assert.Throws<LansavexException>(() => emu.CoreContinue());
            // After CoreStop, CoreStart and CoreInit, register 32 reads 0 and firmware commands
            // are refused.
            emu.CoreStop();
            emu.CoreStart(0x100000);
            emu.CoreInit();
            emu.ReadRegister(32, out var pc);
            Assert.Equal(0u, pc);
            Assert.Throws<LansavexException>(() => emu.ExecTOSCmd("version", out _));

            emu.WriteMemory(0x2000, 0xCAFEF00D);
            emu.ReadMemory(0x2000, out var word);
            Assert.Equal(0xCAFEF00D, word);
            var image = Image(folder, "ram.bin", 70000, 1);
            emu.WriteMemory(0x100000, 70000, image);
            emu.ReadMemory(0x100000, 70000, Path.Combine(folder, "back.bin"));
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(folder, "back.bin")));
            // An 80000-byte write from the 70000-byte image throws.
            Assert.Throws<LansavexException>(() => emu.WriteMemory(0, 80000, image));
            emu.GetDataBufferAddress(out var buffer, out var size);
            Assert.True(size > 0);
        }

        [Fact]
        public void SocSpiFlashProgrammerProgramsOverJtag()
        {
            var folder = VideoRfPdnTests.Folder();
            var reporter = new StringReporter();
            var flash = new SocSpiFlashProgrammer(Board.Open(reporter, "U1:XCZU3EG"), "U1") { InfoLevel = "DEBUG" };
            // The first Initialize loads the firmware; the second finds the right version and
            // skips loading.
            flash.Initialize();
            Assert.Contains("reloading QITOS firmware", reporter.GetReport());
            flash.Initialize();
            Assert.Contains("Version is correct, skipping firmware loading.", reporter.GetReport());
            Assert.True(flash.VerifyID(0x20, 0xBA18));
            Assert.False(flash.VerifyID(0x20, 0xBA19));

            var image = Image(folder, "image.bin", 100000, 7);
            // Erase takes start and end addresses while BlankCheck takes start and length: erasing
            // 0x10000 to 0x40000 blanks 0x30000 bytes.
            flash.Erase(0, 0x60000);
            Assert.True(flash.BlankCheck(0, 0x60000));
            Assert.True(flash.Unprotect(0, 0x20000));
            flash.Program(image, 0);
            Assert.False(flash.BlankCheck(0, 0x10000));
            Assert.True(flash.Verify(image));
            Assert.False(flash.Verify(Image(folder, "other.bin", 100000, 8)));
            flash.Readback(Path.Combine(folder, "readback.bin"), 0, 100000);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(folder, "readback.bin")));

            // The copy at 0x40000 still verifies after erasing up to 0x40000, so that end address
            // is left untouched.
            flash.Program(image, 0x40000);
            flash.Erase(0x10000, 0x40000);
            Assert.True(flash.BlankCheck(0x10000, 0x30000));
            Assert.True(flash.Verify(image, 0x40000));

            var large = Image(folder, "large.bin", 300000, 9);
            // The arguments after the address are length and file offset; length 0 takes the rest
            // of the file, so 300000 - 1000 = 299000 bytes are written.
            flash.Program(large, 0x100000, 0, 1000);
            Assert.True(flash.Verify(large, 0x100000, 0, 1000));
            flash.Readback(Path.Combine(folder, "large-back.bin"), 0x100000, 299000);
            Assert.Equal(File.ReadAllBytes(large).Skip(1000), File.ReadAllBytes(Path.Combine(folder, "large-back.bin")));
        }

        [Fact]
        public void SocMmcFlashProgrammerProgramsOverJtag()
        {
            var folder = VideoRfPdnTests.Folder();
            var mmc = new SocMmcFlashProgrammer(Board.Open("U1:XCZU3EG"), "U1");
            mmc.Initialize();
            var image = Image(folder, "mmc.bin", 50000, 3);
            mmc.Erase(0x10000, 0x10000 + 50000);
            mmc.Program(image, 0x10000);
            Assert.True(mmc.Verify(image, 0x10000));
            mmc.Readback(Path.Combine(folder, "mmc-back.bin"), 0x10000, 50000);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(folder, "mmc-back.bin")));
            // Unprotect is not supported by the MMC programmer.
            Assert.Throws<LansavexException>(() => mmc.Unprotect(0, 1));
        }

        [Fact]
        public void SocSpiFlashProgrammerProgramsOverEthernetThroughTftp()
        {
            var folder = VideoRfPdnTests.Folder();
            var flash = new SocSpiFlashProgrammer(Board.Open("U1:XCZU3EG"), "U1", SocFlashProgrammer.DataLinkType.Ethernet)
            {
                HostIp = "127.0.0.1",
                TargetIp = "127.0.0.1",
                TargetMac = "00:0a:35:00:00:01",
            };
            flash.Initialize();
            var image = Image(folder, "net.bin", 90000, 5);
            // The readback file is pre-filled with 100 bytes so the assertion shows readback
            // replaces its content; 88500 bytes are 90000 minus the 1500-byte offset.
            File.WriteAllBytes(Path.Combine(folder, "net-back.bin"), new byte[100]);
            flash.Erase(0, 0x20000);
            // Console output during the transfer is captured so it does not reach the test log.
            TestbusTests.Console(() =>
            {
                flash.Program(image, 0, 88500, 1500);
                Assert.True(flash.Verify(image, 0, 88500, 1500));
                flash.Readback(Path.Combine(folder, "net-back.bin"), 0, 88500);
            });
            Assert.Equal(File.ReadAllBytes(image).Skip(1500), File.ReadAllBytes(Path.Combine(folder, "net-back.bin")));
        }
    }
}
