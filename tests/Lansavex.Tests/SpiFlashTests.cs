/*
 * Exercises SpiFlashProgrammer on port "@0" of an XC7A35T with several flash models:
 * identification, erase and blank check, programming with CRC or full verification, readback,
 * register access and a transfer speed test. Most tests use the Programmer helper, which returns
 * an initialized programmer expecting manufacturer 0x20 and device 0x18BA.
 */
using System;
using System.IO;
using Lansavex.SpiFlashModels;
using Xunit;

namespace Lansavex.Tests
{
    public class SpiFlashTests
    {
        static SpiFlashProgrammer Programmer(ISpiFlashModel model, StringReporter reporter = null)
        {
            var flash = new SpiFlashProgrammer("U1.@0", Board.Open(reporter ?? new StringReporter(), "U1:XC7A35T"), 0x20, 0x18BA) { FlashModel = model };
            flash.Initialize();
            return flash;
        }

        /// <summary>
        /// The same seed gives the same random bytes, so two files made with seed 1 hold equal
        /// data.
        /// </summary>
        static string Image(int length, int seed)
        {
            var path = Path.GetTempFileName();
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void IdentifiesTheFlash()
        {
            var flash = new SpiFlashProgrammer("U1.@0", Board.Open("U1:XC7A35T")) { FlashModel = new GenericSpiFlashModel() };
            // ReadID throws before Initialize.
            Assert.Throws<LansavexException>(() => flash.ReadID(out _, out _));
            flash.Initialize();
            flash.ReadID(out var manufacturer, out var device);
            Assert.Equal(0x20, manufacturer);
            Assert.Equal(0x18BA, device);
            Assert.True(flash.VerifyID(0x20, 0x18BA));
            Assert.False(flash.VerifyID(0xEF, 0x18BA));
            // VerifyID with no arguments throws here because this programmer was built without
            // expected IDs; the helper supplies them, so its VerifyID succeeds.
            Assert.Throws<LansavexException>(() => flash.VerifyID());
            Assert.True(Programmer(new GenericSpiFlashModel()).VerifyID());
        }

        [Fact]
        public void ErasesAndChecksBlank()
        {
            var flash = Programmer(new GenericSpiFlashModel());
            flash.Program(Image(300, 1), 0);
            flash.Program(Image(300, 1), 0x10000);
            Assert.False(flash.BlankCheck(0x10000, 0x10000));
            // Erasing 0x10000 to 0x20000 blanks the second copy but leaves the first 300 bytes at
            // 0 programmed.
            flash.Erase(0x10000, 0x20000);
            Assert.True(flash.BlankCheck(0x10000, 0x10000));
            Assert.False(flash.BlankCheck(0, 300));
            flash.Program(Image(300, 1), 0x30000);
            flash.ChipErase();
            Assert.True(flash.BlankCheck(0x30000, 300));
        }

        [Fact]
        public void ProgramsAndVerifiesByCrcAndInFull()
        {
            var image = Image(70000, 3);
            var flash = Programmer(new GenericSpiFlashModel());
            // Writes 1000 bytes taken from offset 100 of the file; verifying from offset 101
            // compares shifted data and fails.
            flash.Program(image, 0x1000, 1000, 100);
            Assert.True(flash.Verify(image, 0x1000, 1000, 100));
            Assert.False(flash.Verify(image, 0x1000, 1000, 101));
            Assert.True(flash.ProgramAndVerify(image, 0x100000));
            flash.VerificationMethod = SpiFlashProgrammer.VerificationStyle.FULL;
            Assert.True(flash.Verify(image, 0x1000, 1000, 100));
            // With full comparison, offset 0 puts file bytes 0 to 999 against flash holding bytes
            // 100 to 1099, so it fails.
            Assert.False(flash.Verify(image, 0x1000, 1000, 0));

            // 70000 bytes from offset 1 run one byte past the end of the 70000-byte file and
            // throw.
            Assert.Throws<LansavexException>(() => flash.Program(image, 0, 70000, 1));
            Assert.True(Programmer(new SmallPages()).ProgramAndVerify(image, 0x200000, 1000));
        }

        /// <summary>
        /// Only the page size is changed, so programming has to split the image into 128-byte
        /// pages.
        /// </summary>
        class SmallPages : GenericSpiFlashModel
        {
            public override uint PageSize => 128;
        }

        [Fact]
        public void ReadsBackWhatWasProgrammed()
        {
            var image = Image(1000, 5);
            var flash = Programmer(new GenericSpiFlashModel());
            flash.Program(image, 0x200);
            flash.Readback(0x200, 1000, out var data);
            Assert.Equal(File.ReadAllBytes(image), data);
            var copy = Path.GetTempFileName();
            flash.Readback(copy, 0x200, 1000);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(copy));
            // The 24 bytes after the programmed range stay blank.
            Assert.True(flash.BlankCheck(0x200 + 1000, 24));
        }

        [Fact]
        public void FlashModelsDriveTheChip()
        {
            var reporter = new StringReporter();
            var micron = Programmer(new Micron_N25X128(), reporter);
            micron.PrintModelParameters();
            micron.PrintRegisterValues();
            var report = reporter.GetReport();
            Assert.Contains("READ ID: 0x9F", report);
            Assert.Contains("Flag Status Register: 0x80", report);
            // A value written through 0x81 is read back through 0x85.
            micron.WriteRegister(0x81, new byte[] { 0xFB });
            micron.ReadRegister(0x85, out var configuration);
            Assert.Equal((byte)0xFB, configuration);
            // Reading three bytes with 0x9F gives 0x20, 0xBA, 0x18, the manufacturer followed by
            // the bytes of device 0x18BA.
            micron.ReadRegister(0x9F, 3, out var id);
            Assert.Equal(new byte[] { 0x20, 0xBA, 0x18 }, id);

            var sst = Programmer(new Microchip_SST26());
            sst.ReadRegister(0x05, out var status);
            Assert.Equal((byte)0x00, status);
            // The status read through 0x05 goes from 0x00 to 0x02 after command 0x06 is sent.
            sst.SendCommand(0x06);
            sst.ReadRegister(0x05, 0u, out byte enabled);
            Assert.Equal((byte)0x02, enabled);

            var winbond = Programmer(new Winbond_W25());
            // Programming and verifying are repeated with 4-byte addressing.
            winbond.AddressByteMode = SpiFlashProgrammer.AddressMode._4_BYTE;
            Assert.True(winbond.ProgramAndVerify(Image(512, 9), 0x20000));
            winbond.ReadRegister(0x70, out var flags);
            Assert.Equal((byte)0x81, flags);

            Programmer(new Machronix_MX25(), reporter).PrintModelParameters();
            Assert.Contains("QUAD PAGE PROGRAM: 0x38", reporter.GetReport());
        }

        [Fact]
        public void TestsTheTransferSpeed()
        {
            var reporter = new StringReporter();
            Programmer(new GenericSpiFlashModel(), reporter).TestTransferSpeed();
            // The speed test moves 1048576 bytes and checks the buffer it gets back.
            Assert.Contains("1048576 bytes transferred in", reporter.GetReport());
            Assert.Contains("Buffer transfer check OK", reporter.GetReport());
        }
    }
}
