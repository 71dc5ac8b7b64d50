/*
 * Drives the boundary-scan instruments (utilities, pin access, bit-banged I2C and SPI, DDR4
 * connectivity and the boot SPI FIFO) against the simulated board from Board.Open. The board is
 * expected to loop U1.LOOP_A back to U1.LOOP_B and to answer an I2C memory at address 0x50. Most
 * checks write through one instrument and read the effect back, and some steps depend on earlier
 * ones in the same test, such as holds defined on the testbus reaching a separate PinTouch.
 */
using System;
using System.Linq;
using Xunit;

namespace Lansavex.Tests
{
    public class BoundaryScanTests
    {
        [Fact]
        public void InstrumentSettingsReportsAndLifetime()
        {
            var reporter = new StringReporter();
            var testbus = Board.Open(reporter, "U1:XC7A35T", "U2:EP4CE22");
            var utils = new Utils(testbus) { TestbyteEnabled = true, TckFrequency = 1000000, IpLibrary = "other.ipl" };
            // Zero is not taken: the frequency set in the initializer, 1,000,000, stays.
            utils.TckFrequency = 0;
            Assert.True(utils.TestbyteEnabled);
            Assert.Equal(1000000, utils.TckFrequency);
            Assert.Equal("other.ipl", utils.IpLibrary);
            utils.InfoLevel = "trace";
            Assert.Equal(DebugInfoLevel.Trace, utils.DebugInfoLevel);
            // An unknown level name falls back to Error rather than throwing.
            utils.InfoLevel = "loud";
            Assert.Equal(DebugInfoLevel.Error, utils.DebugInfoLevel);
            utils.DefineHoldValue("U1.LOOP_A", true);
            Assert.Throws<LansavexException>(() => utils.DefineHoldValue("U1.NOPE", true));

            utils.EraseFpga("U2", Utils.EraseType.INTEL);
            Assert.Contains("<[]>: EP4CE22 erased", reporter.GetReport());
            var replaced = new StringReporter();
            // Swapping the reporter takes effect at once: the error for the XC7A35T, which does
            // not take the INTEL erase type, goes to the new reporter.
            utils.Reporter = replaced;
            Assert.Throws<LansavexException>(() => utils.EraseFpga("U1", Utils.EraseType.INTEL));
            Assert.Contains("[ERROR] Erase type INTEL does not fit device XC7A35T", replaced.GetReport());
            utils.Dispose();

            var flash = new SpiFlashProgrammer("U2.@0", testbus) { FlashModel = new GenericSpiFlashModel() };
            flash.Initialize();
            Assert.Equal("IP FLASH_SPI initialized from the IP library\nIP FLASH_SPI active\n", flash.FetchDebugJtagOutput());
            // A second fetch, this time for the location U2.@0, gives nothing.
            Assert.Equal("", flash.FetchDebugJtagOutput("U2.@0"));
            flash.Dispose();
        }
    
        [Fact]
        public void PinTouchDrivesReadsAndTestsConnections()
        {
            var pins = new PinTouch(Board.Open("U1:XC7A35T"));
            pins.Write("U1.LOOP_A", false);
            pins.Read("U1.LOOP_B", out var looped);
            Assert.False(looped);
            pins.WriteMultiple(new[] { "U1.LOOP_A", "U1.IO_0" }, new[] { true, false });
            pins.ReadMultiple(new[] { "U1.LOOP_B", "U1.IO_0", "U1.IO_1" }, out var levels);
            // IO_1 was never written and reads high, while LOOP_B follows the true written to
            // LOOP_A.
            Assert.Equal(new[] { true, false, true }, levels);
            pins.WriteRead("U1.LOOP_A", "U1.LOOP_B", false, out var readBack);
            Assert.False(readBack);

            Assert.True(pins.TestConnection("U1.LOOP_A", "U1.LOOP_B", true));
            Assert.False(pins.TestConnection("U1.IO_2", "U1.IO_3"));

            pins.Write("U1.LOOP_A", false);
            // After Stop, the earlier low on LOOP_A no longer drives LOOP_B, which reads high
            // again.
            pins.Stop();
            pins.Read("U1.LOOP_B", out var released);
            Assert.True(released);
            pins.Dispose();
            // A second Dispose must not throw.
            pins.Dispose();
        }

        [Fact]
        public void HoldValuesOverrideTheWrittenLevel()
        {
            var testbus = Board.Open("U1:XC7A35T");
            var pins = new PinTouch(testbus);
            // A hold defined on the testbus by ball name is expected to win over the PinTouch
            // write and keep LOOP_B low.
            testbus.DefineHoldValue("U1.#A1", false);
            pins.Write("U1.LOOP_A", true);
            pins.Read("U1.LOOP_B", out var held);
            Assert.False(held);

            pins.DefineHoldValue("U1.IO_7", false);
            pins.Read("U1.IO_7", out var heldByPins);
            Assert.False(heldByPins);
            testbus.DefineHoldValue("U1.@27", true);
            pins.Read("U1.#B2", out var releasedByCell);
            Assert.True(releasedByCell);
            // With false as its third argument, this hold does not keep IO_5 low: the pin reads
            // high after the low write.
            testbus.DefineHoldValue("U1.IO_5", false, false);
            pins.Write("U1.IO_5", false);
            pins.Read("U1.IO_5", out var heldReleased);
            Assert.True(heldReleased);
        }

        [Fact]
        public void BitBangedI2cReachesTheMemory()
        {
            var testbus = Board.Open("U1:XC7A35T");
            var i2c = new I2C(testbus, "U1.I2C_SCL", "U1.I2C_SDA", 0x50);
            Assert.Equal(1, i2c.Scan());
            Assert.Equal(1, new I2C(testbus, "U1.I2C_SCL", "U1.I2C_SDA", 0x50) { AddressRegSize = 16 }.Scan());
            Assert.True(i2c.WriteByte(0x10, 0xA5));
            Assert.True(i2c.ReadByte(0x10, out var value));
            Assert.Equal(0xA5, value);
            Assert.True(i2c.WriteBurst(0x20, new[] { 1, 2, 0xFE }));
            Assert.True(i2c.ReadBurst(0x20, 3, out var burst));
            Assert.Equal(new[] { 1, 2, 0xFE }, burst);
            // Without an address the read continues after the burst. Since 0x20 to 0x22 were read,
            // this reads 0x23, which was never written and gives 0xFF.
            Assert.True(i2c.ReadByte(out var next));
            Assert.Equal(0xFF, next);
            Assert.True(i2c.ReadByte(0x20, out _));
            // -1 continues from the current address: the read of 0x20 above leaves it at 0x21, so
            // the burst gives the bytes at 0x21 and 0x22.
            Assert.True(i2c.ReadBurst(-1, 2, out var rest));
            Assert.Equal(new[] { 2, 0xFE }, rest);

            var absent = new I2C(testbus, "U1.I2C_SCL", "U1.I2C_SDA", 0x51);
            Assert.False(absent.ReadByte(0x10, out _));
            Assert.False(absent.WriteByte(0x10, 1));
            // An I2C built without a device address cannot read.
            Assert.Throws<LansavexException>(() => new I2C(testbus, "U1.I2C_SCL", "U1.I2C_SDA").ReadByte(0, out _));
            // Register 0x100 is refused with the default address size.
            Assert.Throws<LansavexException>(() => i2c.WriteByte(0x100, 1));
        }

        [Theory]
        [InlineData(SpiByteOrder.MSBFirst, 0)]
        [InlineData(SpiByteOrder.LSBFirst, 3)]
        public void BitBangedSpiReadsBackWhatItWrote(SpiByteOrder order, int mode)
        {
            var spi = new Spi(Board.Open("U1:XC7A35T"), "U1.SPI_SCK", "U1.SPI_MISO", "U1.SPI_MOSI", "U1.SPI_CS", (int)order) { SpiMode = mode };
            spi.WriteByte(0x4B);
            spi.ReadByte(out var value);
            Assert.Equal(0x4B, value);
            spi.Stop();
            Assert.Throws<LansavexException>(() => spi.WriteByte(1, 17));
        }

        [Fact]
        public void Ddr4FindsTheDataLinesNotAnswering()
        {
            var testbus = Board.Open("U1:XC7A35T");
            var ddr = new DDR4(testbus, DDR4.MemoryType.X16, "U1.IO_29", "U1.IO_31", "U1");
            var inputs = new[] { "A1", "A6", "Parity", "A8", "Alert_n", "A9", "A2", "A5", "A13", "A0", "A7", "A11", "CLK_c", "ODT", "A15", "CKE", "A16", "A10", "ACT_n", "A4", "BA1", "DBIU_n", "DBIL_n", "CLK_t", "A14", "A12", "BA0", "BG0", "A3", "RESET_n", "TEN", "CS_n" };
            var outputs = new[] { "DQ0", "DQ1", "DQ2", "DQ3", "DQ4", "DQ5", "DQ6", "DQ7", "DQ8", "DQ9", "DQ10", "DQ11", "DQ12", "DQ13", "DQ14", "DQ15", "DQSU_t", "DQSU_c", "DQSL_t", "DQSL_c" };
            // The 32 inputs go to IO_0 to IO_31 in list order, so the constructor's IO_29 and
            // IO_31 are the pins of RESET_n and CS_n.
            ddr.MapMemoryInputs(inputs.Select((name, i) => name + "=U1.IO_" + i).ToArray());
            // Outputs start at IO_32, so DQ8 lands on IO_40, the line the report below names as
            // failing. MapMemoryIO puts DQ0 to DQ3 on the same IO_32 to IO_35.
            ddr.MapMemoryOutputs(outputs.Select((name, i) => name + "=U1.IO_" + (32 + i)).ToArray());
            ddr.MapMemoryIO(outputs.Take(4).Select((name, i) => name + "=U1.IO_" + (32 + i)).ToArray());
            // A data line cannot be mapped as an input, and an entry without '=LOCATION' is
            // refused.
            Assert.Throws<LansavexException>(() => ddr.MapMemoryInputs(new[] { "DQ0=U1.IO_1" }));
            Assert.Throws<LansavexException>(() => ddr.MapMemoryInputs(new[] { "A1" }));
            Assert.Throws<LansavexException>(() => ddr.MapMemoryOutputs(new[] { "DQ0" }));

            var printed = TestbusTests.Console(() => Assert.False(ddr.TestConnectivity()));
            Assert.Contains("U1.IO_40\t\t11111111 ", printed);
            Assert.Contains("SAF1@ DQ8(U1.IO_40)", printed);

            var x8 = new DDR4(testbus, DDR4.MemoryType.X8, "U1.IO_29", "U1.IO_31", "U1");
            // Every input except DBIU_n keeps its x16 pin through Array.IndexOf, and the four
            // outputs move to IO_52 to IO_55.
            x8.MapMemoryInputs(inputs.Where(name => name != "DBIU_n").Select(name => name + "=U1.IO_" + Array.IndexOf(inputs, name)).ToArray());
            x8.MapMemoryOutputs(outputs.Take(4).Select((name, i) => name + "=U1.IO_" + (52 + i)).ToArray());
            printed = TestbusTests.Console(() => x8.TestConnectivity());
            Assert.Contains("U1.IO_52\t\t11111111 ", printed);
        }

        [Fact]
        public void BootSpiPassesBytesThroughItsFifo()
        {
            var boot = new BootSPI(Board.Open("U1:XC7A35T"));
            // Writes before Init are refused.
            Assert.Throws<LansavexException>(() => boot.WriteByte(1));
            boot.Init("U1");
            boot.WriteByte(0x3C);
            boot.ReadByte(out var data);
            Assert.Equal(0x3C, data);
            boot.ReadByte(out var idle);
            // After its one byte the FIFO is empty and reads 0xFF.
            Assert.Equal(0xFF, idle);
            boot.Stop();
        }
    }
}
