/*
 * Ranks report verbosity from 1 to 6. No member has the value 0, so default(DebugInfoLevel)
 * matches no named level.
 */
namespace Lansavex
{
    public enum DebugInfoLevel : int
    {
        Error = 1,
        Info = 2,
        Debug = 3,
        Trace = 4,
        Jtag = 5,
        JtagDeep = 6,
    }
}
