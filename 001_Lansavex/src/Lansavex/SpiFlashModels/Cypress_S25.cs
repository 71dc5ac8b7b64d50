/*
 * Generic SPI flash model with 4-byte addressing on, its own clear-status code, and five register
 * command codes listed in the order of the five RegisterNames.
 */
namespace Lansavex.SpiFlashModels
{
    public class Cypress_S25: GenericSpiFlashModel
    {
        public override bool Is4ByteAddressingSupported => true;

        public override byte ClearStatusRegisterCmdCode => 0x30;

        public override byte[] RegisterCmdCodes => new byte[] { 0x05, 0x07, 0x35, 0x15, 0x33 };

        public override string[] RegisterNames => new string[] {
            "Status Register 1", "Status Register 2", "Configuration Register 1", "Configuration Register 2", "Configuration Register 3"
        };
    }
}
