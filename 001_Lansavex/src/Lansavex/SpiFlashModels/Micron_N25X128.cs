/*
 * Micron_N25 subclass with a longer subsector erase timeout and a shorter chip erase timeout.
 */
namespace Lansavex.SpiFlashModels
{
    public class Micron_N25X128: Micron_N25
    {
        public override uint SubSectorEraseTimeout => 3000;
        public override uint ChipEraseTimeout => 250000;
    }
}
