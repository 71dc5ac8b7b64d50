/*
 * Micron_N25 subclass that only turns 4-byte addressing support on.
 */
namespace Lansavex.SpiFlashModels
{
    public class Micron_N25X512: Micron_N25
    {
        public override bool Is4ByteAddressingSupported => true;
    }
}
