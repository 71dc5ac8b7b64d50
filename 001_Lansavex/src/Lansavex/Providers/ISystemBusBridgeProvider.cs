/*
 * Reads and writes 32-bit values at 64-bit system bus addresses through a host. Every call returns
 * an int result.
 */
namespace Lansavex
{
    internal interface ISystemBusBridgeProvider
    {
        int InvokeSystemBusBridgeInit(LansavexInstrument.LansavexHost lansavexHost);
        int InvokeSystemBusBridgeResume(LansavexInstrument.LansavexHost lansavexHost);
        int InvokeSystemBusBridgeRead32(LansavexInstrument.LansavexHost lansavexHost, ulong address, out uint data);
        /// <summary>
        /// The byte mask is passed along with the 32-bit data.
        /// </summary>
        int InvokeSystemBusBridgeWrite32(LansavexInstrument.LansavexHost lansavexHost, ulong address, uint data, byte mask);
        /// <summary>
        /// isCheckWrite is the only option this call sets.
        /// </summary>
        int InvokeSystemBusBridgeSetOptions(LansavexInstrument.LansavexHost lansavexHost, bool isCheckWrite);
    }
}
