/*
 * Abstract base for the Micron_N25 subclasses, holding the shared command codes, timeouts,
 * register list and flag-status polling; subclasses change only the 4-byte flag or timeouts.
 */
namespace Lansavex.SpiFlashModels
{
    public abstract class Micron_N25 : GenericSpiFlashModel
    {
        public byte DualInputFastProgramCmdCode => 0xA2;
        public byte ReadFlagStatusRegister => 0x70;
        public override byte ClearStatusRegisterCmdCode => 0x50;

        public override uint SubSectorEraseTimeout => 800;
        public override uint BlockEraseTimeout => 3000;
        public override uint ChipEraseTimeout => 480000;
        public override uint PageWriteTimeout => 5;

        /// <summary>
        /// Polling uses code 0x70, the same as ReadFlagStatusRegister and the second
        /// RegisterCmdCodes entry, paired with mask and value 0x80.
        /// </summary>
        public override byte PollingRegister => ReadFlagStatusRegister;
        public override byte PollingValue => 0x80;
        public override byte PollingMask => 0x80;

        public override byte PageProgram4ByteCmdCode => 0x2;
        public override byte QuadPageProgram4ByteCmdCode => 0x32;
        public override byte SubSectorErase4ByteCmdCode => 0x20;
        public override byte BlockErase4ByteCmdCode => 0xd8;

        public override byte[] RegisterCmdCodes => new byte[] { 0x05, 0x70, 0xB5, 0x85, 0x65 };

        public override string[] RegisterNames => new string[] {
            "Status Register", "Flag Status Register",  "Nonvolatile Configuration Register", "Volatile Configuration Register", "Enhanced Volatile Configuration Register"
        };

        public override void initAddSequence(SpiFlashProgrammer programmer)
        {
            //nothing to do
        }
    }
}
