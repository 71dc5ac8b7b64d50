using System.Collections.Generic;

namespace Lansavex
{
    /// <summary>
    /// API for the programming of the SOC MMC flash using the EMU run time controller.
    /// </summary>
    [A.A.ci(typeof(SocSpiFlashProgrammer))]
    public class SocMmcFlashProgrammer : SocFlashProgrammer
    {
        // This list is set for each different type of flash programmer, and tells EMU-VM which extra features it must enable
        List<string> instrumentExtraFeatures = new List<string>() {
        };

        // Production level testbus requires a "CmdProcessor" object constructor
        public SocMmcFlashProgrammer(Testbus testbus, string target, DataLinkType link = DataLinkType.Jtag) : base(testbus, target)
        {
            // Flash type and data link are fixed here for the object's lifetime. The link defaults
            // to JTAG when the caller passes none.
            SelectFlash(MMC_FLASH);
            // SelectFlash runs before SelectDataLink, and both run before Initialize, which is the
            // only method that uses instrumentExtraFeatures.
            SelectDataLink(link);
        }

        /// <summary>
        /// Starts the programming process. This disables the DCACHE and runs the MMC initialization
        /// </summary>
        /// <returns> None</returns>
        /// <remarks>
        /// </remarks>
        /// <example>
        /// <code>
        /// flashProgrammer.Initialize()
        /// </code>
        /// </example>
        public void Initialize()
        {
            // MMC overloads the initialize and passes no extra features
            Initialize(instrumentExtraFeatures);
        }
    }
}
