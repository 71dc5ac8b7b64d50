/*
 * Generic SPI flash model whose initAddSequence override does nothing.
 */
namespace Lansavex.SpiFlashModels
{
    public class ISSI_IS25: GenericSpiFlashModel
    {
        public override void initAddSequence(SpiFlashProgrammer programmer)
        {
        }
    }
}
