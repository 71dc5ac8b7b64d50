/*
 * Names three license states by integer. The numbers leave a gap.
 */
namespace FENDANIA.Licensing
{
    internal enum LicenseMode : int
    {
        Unlicensed = 0,
        Trial = 1,
        /// <summary>
        /// Full is 10 rather than 2, so numeric order still puts it above Trial and leaves the
        /// values 2 through 9 unused.
        /// </summary>
        Full = 10,
    }
}
