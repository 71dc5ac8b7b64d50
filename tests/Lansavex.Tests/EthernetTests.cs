/*
 * Drives the Ethernet instrument through PHY definition, link set-up, tests with raw data, frames
 * and packets, single frames and PHY registers. It then checks the stress tester's frame counts
 * and limits, all on the simulated board. Steps must come in order: PHYs before register access,
 * Init before Test, and a PC MAC address before a link to the PC.
 */
using System.Linq;
using Xunit;

namespace Lansavex.Tests
{
    public class EthernetTests
    {
        /// <summary>
        /// Pins(6, 4) gives IO_6 to IO_9; the device comes from the last argument of DefinePHY.
        /// </summary>
        static string[] Pins(int first, int count) => Enumerable.Range(first, count).Select(i => "IO_" + i).ToArray();

        [Fact]
        public void EthernetSendsRawDataFramesAndPacketsBetweenPhysAndToThePc()
        {
            var ethernet = new Ethernet(Board.Open("U1:XC7A35T"));
            Assert.Throws<LansavexException>(() => ethernet.WriteRegister("ETH0", 0, 0, 0));
            ethernet.DefinePHY("eth0", 1, "RGMII", new[] { "DELAY=2" }, Pins(0, 6), Pins(6, 4), Pins(10, 8), "U1");
            // PHY names are defined in lower case and used in upper case below, so they match
            // without regard to case. NC fills the unused data pins.
            ethernet.DefinePHY("eth1", 2, "mii", new string[0], Pins(20, 5), Pins(25, 4), Pins(30, 3).Concat(Enumerable.Repeat("NC", 5)).ToArray(), "U1");
            Assert.Throws<LansavexException>(() => ethernet.DefinePHY("eth2", 3, "RMII", new string[0], Pins(40, 2), Pins(42, 2), Pins(44, 8), "U1"));
            Assert.Throws<LansavexException>(() => ethernet.DefinePHY("eth2", 3, "SGMII", new string[0], Pins(40, 3), Pins(43, 2), Pins(45, 8), "U1"));
            Assert.Throws<LansavexException>(() => ethernet.Test("ETH0->ETH1"));

            ethernet.Init("ETH0->ETH1", 100);
            Assert.True(ethernet.Test("ETH0->ETH1"));
            Assert.True(ethernet.Test("ETH0->ETH1", new[] { "RAW_DATA", "00FF1234" }));
            Assert.True(ethernet.Test("ETH0->ETH1", new[] { "RAW_DATA", "00FF1234", "FFFF0000" }));
            Assert.True(ethernet.Test("ETH0->ETH1", new[] { "ETHERNET_FRAME" }));
            Assert.True(ethernet.Test("ETH0->ETH1", new[] { "ETHERNET_FRAME", "1234567890AB", "BA0987654321", "0800", "CAFE" }));
            Assert.True(ethernet.Test("ETH0->ETH1", new[] { "ETHERNET_PACKET" }));
            Assert.Throws<LansavexException>(() => ethernet.Test("ETH0->ETH1", new[] { "ETHERNET_PACKET", "PONG", "1234567890AB", "BA0987654321", "1.2.3.4", "1.2.3.5", "" }));

            ethernet.SendFrame("ETH0", "1234567890AB", "BA0987654321", "0800", "CAFE");
            // The payloads differ only in the lowest bit (0xCAFE ^ 0xCAFF = 0x0001). With an empty
            // last argument the check fails, and with FFF0, which leaves that bit out, it passes.
            // A fresh frame is sent before each check.
            Assert.False(ethernet.VerifyReceivedFrame("ETH1", "1234567890AB", "BA0987654321", "0800", "CAFF", ""));
            ethernet.SendFrame("ETH0", "1234567890AB", "BA0987654321", "0800", "CAFE");
            Assert.True(ethernet.VerifyReceivedFrame("ETH1", "1234567890AB", "BA0987654321", "0800", "CAFF", "FFF0"));

            Assert.Throws<LansavexException>(() => ethernet.Init("ETH0->PC", 1000));
            ethernet.DefinePC_Mac_address("00E04C680001");
            ethernet.Init("ETH0->PC", 1000);
            Assert.True(ethernet.Test("ETH0->PC", new[] { "ETHERNET_PACKET", "PING_REQUEST", "00E04C680001", "0A0B0C0D0E0F", "192.168.1.10", "192.168.1.2", "" }));
            Assert.False(ethernet.Test("ETH0->PC", new[] { "RAW_DATA" }));

            // With 0xFFFF as the last argument, all of 0x01E1 reads back from register 4.
            ethernet.WriteRegister("ETH1", 4, 0x01E1, 0xFFFF);
            ethernet.ReadRegister("ETH1", 4, out var advertised);
            Assert.Equal(0x01E1u, advertised);
            ethernet.WriteRegister("ETH1", 0, 0x0800, 0x0800);
            // After bit 0x0800 of register 0 is set on ETH1, the link test fails.
            Assert.False(ethernet.Test("ETH0->ETH1"));
        }

        [Fact]
        public void EthernetStressSendsFramesWithoutLoss()
        {
            var reporter = new StringReporter();
            var stress = new EthernetStress(Board.Open(reporter, "U1:XC7A35T", "U2:XC7A35T")) { LinkSpeed = EthernetStress.Speed.SPEED_1000MBPS, LinkCheck = true, AutoNegotiation = true };
            Assert.True(stress.Test("U1.@0", "U2.@0", 20000, out var dropped, out var corrupted));
            Assert.Equal(0, dropped);
            Assert.Equal(0, corrupted);
            Assert.Equal(20000, stress.LastFramesReceived);
            // Bytes count the 64-byte frame plus 38 per frame: 20,000 x 102 = 2,040,000.
            Assert.Equal(20000L * (64 + 38), stress.LastBytesReceived);
            Assert.True(stress.LastTestPerformanceEstimateMbps > 0);
            Assert.Contains("Ethernet PHY has ID: 0x1622:0022", reporter.GetReport());

            stress.LinkCheck = false;
            // The callback sets that same register bit on the receive PHY, and all 500 frames are
            // expected to be dropped.
            Assert.False(stress.Test("U1.@0", 0, "U2.@0", 0, 500, out dropped, out _, phys => phys.WriteRxPhyRegister(0, 0x0800, 0x0800)));
            Assert.Equal(500, dropped);
            stress.WritePhyRegister("U2.@0", 0, 4, 0x01E1);
            stress.ReadPhyRegister("U2.@0", 0, 4, out var advertised);
            Assert.Equal(0x01E1u, advertised);
            stress.WritePhyRegister("U2.@0", 0, 0, 0x8000, 0x8000);
            stress.ReadPhyRegister("U2.@0", 0, 4, out var reset);
            // Writing bit 0x8000 of register 0 is expected to clear the value written to register
            // 4.
            Assert.Equal(0u, reset);

            Assert.Throws<LansavexException>(() => stress.TestFrameSizeInBytes = 59);
            // 59 and 1501 are refused and 1500 is accepted.
            Assert.Throws<LansavexException>(() => stress.TestFrameSizeInBytes = 1501);
            stress.TestFrameSizeInBytes = 1500;
            Assert.True(stress.Test("U1.@0", "U2.@0", 100));
            // PHY index 5 is refused where 0 was accepted.
            Assert.Throws<LansavexException>(() => stress.Test("U1.@0", 5, "U2.@0", 5, 10));
        }
    }
}
