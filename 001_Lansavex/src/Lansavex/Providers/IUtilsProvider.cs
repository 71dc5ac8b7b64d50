/*
 * Erases the FPGA on a host using the given Utils.EraseType.
 */
namespace Lansavex
{
    internal interface IUtilsProvider
    {
        void InvokeUtilsEraseFpga(LansavexInstrument.LansavexHost lansavexHost, Utils.EraseType type);
    }
}
