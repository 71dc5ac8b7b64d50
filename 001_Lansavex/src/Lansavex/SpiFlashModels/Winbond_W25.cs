/*
 * Generic SPI flash model with 4-byte addressing supported and on by default, and
 * ReadQuadOutCmdCode set to 0.
 */
namespace Lansavex.SpiFlashModels
{
    public class Winbond_W25: GenericSpiFlashModel
    {
        public override bool Is4ByteAddressingSupported => true;
        public override bool Is4ByteAddressingModeByDefault => true;

        public override byte ReadQuadOutCmdCode => 0;
    }
}
