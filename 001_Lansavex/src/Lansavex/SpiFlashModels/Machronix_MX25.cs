/*
 * Generic SPI flash model that only replaces the quad page program code.
 */
namespace Lansavex.SpiFlashModels
{
    public class Machronix_MX25: GenericSpiFlashModel
    {
        public override byte QuadPageProgramCmdCode => 0x38;
    }
}
