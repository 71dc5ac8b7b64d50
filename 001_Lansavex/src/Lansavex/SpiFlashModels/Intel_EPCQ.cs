/*
 * Generic SPI flash model with no overrides; every setting is inherited.
 */
namespace Lansavex.SpiFlashModels
{
    public class Intel_EPCQ: GenericSpiFlashModel
    {

    }
}
