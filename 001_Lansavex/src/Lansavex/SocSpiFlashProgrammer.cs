/*
 * Sets up a SoC flash programmer for QSPI flash over the given data link, JTAG by default, and
 * initializes it with an empty extra-feature list.
 */
using System.Collections.Generic;

namespace Lansavex
{
  public class SocSpiFlashProgrammer : SocFlashProgrammer
  {
    public SocSpiFlashProgrammer(Testbus testbus, string target, DataLinkType link = DataLinkType.Jtag) : base(testbus, target)
    {
      SelectFlash(QSPI_FLASH);
      SelectDataLink(link);
    }

    private List<string> instrumentExtraFeatures = new List<string>();

    public void Initialize()
    {
      Initialize(instrumentExtraFeatures);
    }
  }
}
