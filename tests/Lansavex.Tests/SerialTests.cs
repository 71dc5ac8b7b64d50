/*
 * Drives the serial and measurement instruments against boards opened with Board.Open: a UART link
 * between two devices, an I2C/SMBus master, a direct command channel, a frequency counter and a
 * system monitor. Each test checks that use before Initialize or configuration throws, that
 * written data reads back unchanged, and that out-of-range settings raise LansavexException.
 */
using System.Linq;
using Xunit;

namespace Lansavex.Tests
{
    public class SerialTests
    {
        [Fact]
        public void UartLinkCarriesBytesBothWays()
        {
            // Port "@0" on U1 and on U2 form the two ends; PortA sends to PortB and back.
            var link = new UartLink(Board.Open("U1:XC7A35T", "U2:XC7A35T"), "U1.@0", "U2.@0");
            Assert.Throws<LansavexException>(() => link.PortA.WriteData(new byte[] { 1 }));
            link.Initialize();
            // Initialize with no argument falls back to 115200 baud.
            Assert.Equal(115200, link.PortA.DefaultBaudRate);
            link.PortA.WriteData(new byte[] { 0x48, 0x69 });
            link.PortB.ReadData(out var received);
            Assert.Equal(new byte[] { 0x48, 0x69 }, received);
            link.PortB.WriteData(new byte[] { 0x21 });
            link.PortA.ReadData(out var back);
            Assert.Equal(new byte[] { 0x21 }, back);
            // The earlier read drained the byte from PortB, so a second read yields an empty
            // array, not an exception.
            link.PortA.ReadData(out var empty);
            Assert.Empty(empty);

            link.Initialize(9600);
            link.PortA.WriteData(new byte[] { 7 });
            link.PortB.ReadData(out var slow);
            Assert.Equal(new byte[] { 7 }, slow);
            Assert.False(link.PortB.ReceiveErrors);

            // Both ends are first set alike, then PortB alone is re-initialized with its second
            // flag false, so the two ends disagree and the byte from PortA arrives garbled:
            // nothing is delivered and ReceiveErrors is set.
            link.Initialize(19200, true, true, true);
            link.PortB.Initialize(19200, true, false, true);
            link.PortA.WriteData(new byte[] { 9 });
            link.PortB.ReadData(out var garbled);
            Assert.Empty(garbled);
            Assert.True(link.PortB.ReceiveErrors);
            // A 257-byte write and a 100 baud rate are both rejected.
            Assert.Throws<LansavexException>(() => link.PortA.WriteData(new byte[257]));
            Assert.Throws<LansavexException>(() => link.Initialize(100));
        }

        [Fact]
        public void I2cSmbusWritesReadsAndScans()
        {
            var reporter = new StringReporter();
            // 0x50 is the slave addressed by every call until SlaveAddress changes.
            var i2c = new I2cSmbus(Board.Open(reporter, "U1:XC7A35T"), "U1.@0", 0x50);
            Assert.Throws<LansavexException>(() => i2c.WriteByte(1));
            Assert.True(i2c.Initialize(400));
            Assert.True(i2c.WriteByte(0x10, 0x5A));
            Assert.True(i2c.ReadByte(0x10, out var value));
            Assert.Equal(0x5A, value);
            Assert.True(i2c.WriteBurst(0x20, new[] { 1, 2, 3 }));
            Assert.True(i2c.ReadBurst(0x20, 3, out var burst));
            Assert.Equal(new[] { 1, 2, 3 }, burst);
            // WriteByte with one argument only sets the register pointer to 0x21; ReadByte without
            // a register then reads there, giving 2, the second byte of the burst 1, 2, 3 written
            // from 0x20.
            Assert.True(i2c.WriteByte(0x21));
            Assert.True(i2c.ReadByte(out var pointed));
            Assert.Equal(2, pointed);

            Assert.Equal(I2cSmbus.CommandsStatus.Error.OK, i2c.ExecuteWriteRegCommands(new[] { new I2cSmbus.RegWriteCommand(0x30, new[] { 0xAA, 0xBB }) }).Status);
            // Read commands are batched and each fills its own out array: two bytes from 0x30 and
            // one from 0x10.
            var status = i2c.ExecuteReadRegCommands(new[] { new I2cSmbus.RegReadCommand(0x30, 2, out var regs), new I2cSmbus.RegReadCommand(0x10, 1, out var single) });
            Assert.Equal(I2cSmbus.CommandsStatus.Error.OK, status.Status);
            Assert.Equal(new[] { 0xAA, 0xBB }, regs);
            Assert.Equal(new[] { 0x5A }, single);

            var other = new I2cSmbus.Command(0x68, true, false, new[] { 0x00, 0x11 });
            var read = new I2cSmbus.Command(0x68, true, false, 1, out var otherData);
            var missing = new I2cSmbus.Command(0x51, true, false, new[] { 0x00 });
            Assert.Equal(I2cSmbus.CommandsStatus.Error.OK, i2c.ExecuteCommands(new[] { other, I2cSmbus.Command.WriteNoStop(new[] { 0x00 }) }).Status);
            // The batch stops at the first failure: Write at the current slave (index 0) succeeds,
            // the command to 0x51 gets no acknowledge, so CmdNumber is 1 and the read after it is
            // not counted.
            var failed = i2c.ExecuteCommands(new[] { I2cSmbus.Command.Write(new[] { 0x00 }), missing, read });
            Assert.Equal(I2cSmbus.CommandsStatus.Error.ACK_FAIL, failed.Status);
            Assert.Equal(1, failed.CmdNumber);
            i2c.SlaveAddress = 0x51;
            Assert.False(i2c.ReadByte(0x10, out _));

            // Scan returns 2, the slaves at 0x50 and 0x68, and reports each address it finds.
            Assert.Equal(2, i2c.Scan());
            Assert.Contains("Found slave with address = 0x68", reporter.GetReport());
            Assert.True(i2c.IsBusAvailable());
            // A register address size of 16 is accepted but 12 is not, and 0x500 is refused as a
            // slave address.
            i2c.AddressRegSize = 16;
            Assert.Throws<LansavexException>(() => i2c.AddressRegSize = 12);
            Assert.Throws<LansavexException>(() => i2c.SlaveAddress = 0x500);
        }

        [Fact]
        public void DirectCommSendsAndReceivesCommandData()
        {
            var testbus = Board.Open("U1:XC7A35T");
            // The Custom type throws on sendCommand until configureCustomAccess has been called;
            // the XilinxUser34 type at the end needs no such call.
            var custom = new DirectComm(testbus, "U1", DirectComm.DirectCommDeviceType.Custom);
            Assert.Throws<LansavexException>(() => custom.sendCommand(4));
            custom.configureCustomAccess(34, 35);
            custom.WaitForReady = true;
            custom.sendCommand(4);
            custom.sendCommandGetStatus(out var busy, out var code);
            Assert.False(busy);

            // The data sent with command 7 is echoed back; a later one-word receive with the same
            // command returns the first of the stored words.
            custom.sendCommandData(7, 2, new uint[] { 0x24680000, 1 }, out var echoed);
            Assert.Equal(new uint[] { 0x24680000, 1 }, echoed);
            custom.sendCommandDataReceive(7, 1, out var kept);
            Assert.Equal(new uint[] { 0x24680000 }, kept);
            custom.sendCommandDataHex(8, 2, "1234ABCD00000005");
            custom.sendCommandDataReceiveHex(8, 2, out var hex);
            Assert.Equal("1234ABCD00000005", hex);
            // One word of hex comes back zero-padded to eight digits, so "FF" returns "000000FF";
            // text that is not hex raises InstrumentException instead.
            custom.sendCommandDataHex(9, 1, "FF", out var hexBack);
            Assert.Equal("000000FF", hexBack);
            Assert.Throws<InstrumentException>(() => custom.sendCommandDataHex(9, 1, "XYZ"));

            // The received buffer is longer than the three words sent; everything past them reads
            // as zero.
            custom.sendLongData(300, new uint[] { 1, 2, 3 }, 64);
            custom.recieveLongData(300, out var longData, 64);
            Assert.Equal(new uint[] { 1, 2, 3 }, longData.Take(3));
            Assert.All(longData.Skip(3), word => Assert.Equal(0u, word));
            custom.reset();
            new DirectComm(testbus, "U1", DirectComm.DirectCommDeviceType.XilinxUser34).sendCommand(1);
        }

        [Fact]
        public void FrequencyMeasuresExpectsAndScans()
        {
            var reporter = new StringReporter();
            var frequency = new Frequency(Board.Open(reporter, "U1:XC7A35T", "U2:XC7A50T"));
            frequency.Measure("U1.IO_62", out var measured);
            Assert.Equal(100000000, measured);
            frequency.Measure("U2.SYSCLK", out var internalClock);
            Assert.Equal(200000000, internalClock);
            frequency.Measure("U2.#V2", out var reference);
            Assert.Equal(50000000, reference);
            // Results come back in the order of the given pins; a pin with no clock gives 0 rather
            // than throwing.
            frequency.MeasureMultiple(new[] { "U2.IO_60", "U1.IO_63", "U1.IO_0" }, out var values);
            Assert.Equal(new long[] { 10000000, 156250000, 0 }, values);

            // The last argument is the tolerance in ppm: 20 Hz off 25000000 is under 1 ppm and
            // passes, 30 Hz off is over it and fails with the deviation in the report.
            Assert.True(frequency.Expect("U1.IO_61", 25000020, 1));
            Assert.False(frequency.Expect("U1.IO_61", 25000030, 1));
            Assert.Contains("measured: 25000000 (2 ppm) --> FAIL", reporter.GetReport());
            Assert.False(frequency.ExpectMultiple(new[] { "U1.IO_60", "U2.IO_62" }, new long[] { 10000000, 99000000 }, 10));
            // Mismatched pin and expectation counts and an unknown port both throw.
            Assert.Throws<LansavexException>(() => frequency.ExpectMultiple(new[] { "U1.IO_60" }, new long[0], 1));
            Assert.Throws<LansavexException>(() => frequency.Measure("U1.NOCLOCK", out _));

            // Scan reports each detected clock with its pin, port and rounded frequency in MHz.
            frequency.Scan("U1");
            Assert.Contains("Clock detected at Pin: #E15 / Port: IO_62  - Detected frequency approx. : 100 MHz", reporter.GetReport());
        }

        [Fact]
        public void SystemMonitorReadsConfiguresAndHelps()
        {
            var reporter = new StringReporter();
            // Three device families are opened so that channels present on one device and absent
            // on another can be tested.
            var monitor = new SystemMonitor(Board.Open(reporter, "U1:XC7A35T", "U2:XCZU3EG", "U3:EP4CE22"));
            monitor.Temperature("U1", out var temperature);
            Assert.Equal(45.2, temperature);
            monitor.VoltageCoreMin("U1", out var coreMin);
            monitor.VoltageCoreMax("U1", out var coreMax);
            Assert.True(coreMin < 1.0 && coreMax > 1.0);
            monitor.VoltagePsAux("U2", out var psAux);
            Assert.Equal(1.799, psAux);
            // VoltagePsAux works on U2 only; on U1 it throws, and so does Temperature on U3.
            Assert.Throws<LansavexException>(() => monitor.VoltagePsAux("U1", out _));
            Assert.Throws<LansavexException>(() => monitor.Temperature("U3", out _));
            // Read takes the channel name directly, here in lower case.
            monitor.Read("U1", "vccbram", out var bram);
            Assert.Equal(1.001, bram);

            monitor.Configure("U1", "AVERAGING", "16");
            monitor.ConfigureChannel("U1", "VCCINT", "ALARM_HIGH", "1.05");
            // An unknown setting name and a channel setting on a channel the device lacks are both
            // refused.
            Assert.Throws<LansavexException>(() => monitor.Configure("U1", "SPEED", "1"));
            Assert.Throws<LansavexException>(() => monitor.ConfigureChannel("U1", "VCC_PSAUX", "ALARM_LOW", "1.7"));
            monitor.Help("U1");
            Assert.Contains("System monitor measurements: TEMP, MAXTEMP", reporter.GetReport());
        }
    }
}
