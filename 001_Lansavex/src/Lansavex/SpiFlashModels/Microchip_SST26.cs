/*
 * Generic SPI flash model with its own timeouts and polling mask, 4-byte addressing off, and an
 * extra command sequence run from initAddSequence.
 */
namespace Lansavex.SpiFlashModels
{
    public class Microchip_SST26: GenericSpiFlashModel
    {
        public override uint ChipEraseTimeout => 50;
        public override uint BlockEraseTimeout => 25;
        public override uint SubSectorEraseTimeout => 25;
        public override uint PageWriteTimeout => 2;

        public override bool Is4ByteAddressingSupported => false;

        public override byte PollingMask => 0x81;

        public override void initAddSequence(SpiFlashProgrammer programmer)
        {
            // The register write comes first, then two single-byte raw commands in this order.
            programmer.WriteRegister(WriteRegisterCmdCode, new byte[] { 0x2, 0xA});
            programmer.SendRawCommand((byte)0x06);
            programmer.SendRawCommand((byte)0x98);
        }
    }
}
