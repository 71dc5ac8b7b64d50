/*
 * Opens, writes and reads single bytes over, and closes a boot SPI link on a host. Byte values
 * travel as int.
 */
namespace Lansavex
{
    internal interface IBootSpiProvider
    {
        void InvokeBootSpiInit(LansavexInstrument.LansavexHost lansavexHost);
        void InvokeBootSpiWriteByte(LansavexInstrument.LansavexHost lansavexHost, int regData);
        void InvokeBootSpiReadByte(LansavexInstrument.LansavexHost lansavexHost, out int regData);
        void InvokeBootSpiStop(LansavexInstrument.LansavexHost lansavexHost);
    }
}
