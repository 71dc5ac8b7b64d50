/*
 * Describes one SPI flash chip for a SpiFlashProgrammer. It exposes the chip's command opcodes,
 * with separate 3-byte and 4-byte address variants for read, program and erase. It also gives a
 * status polling rule made of a register, a value and a mask, plus page size, timeouts and feature
 * flags. A programmer can read these properties to build its transfers. initAddSequence receives
 * the programmer itself, so a model can also add steps of its own. getModelParameters returns the
 * parameters as a single string.
 */
namespace Lansavex
{
    public interface ISpiFlashModel
    {
        byte ReadCmdCode { get; }
        byte FastReadCmdCode { get; }
        byte ReadDualOutCmdCode { get; }
        byte ReadQuadOutCmdCode { get; }
        byte PageProgramCmdCode { get; }
        byte QuadPageProgramCmdCode { get; }
        byte ReadIdCmdCode { get; }
        byte SubSectorEraseCmdCode { get; }
        byte SubSectorErase4ByteCmdCode { get; }
        byte BlockEraseCmdCode { get; }
        byte BlockErase4ByteCmdCode { get; }
        byte ChipEraseCmdCode { get; }
        byte ReadStatusRegisterCmdCode { get; }
        byte WriteRegisterCmdCode { get; }
        byte WriteEnableCmdCode { get; }
        byte WriteDisableCmdCode { get; }
        byte ClearStatusRegisterCmdCode { get; }
        /// <summary>
        /// RegisterCmdCodes and RegisterNames are separate arrays. Nothing here enforces that they
        /// have the same length.
        /// </summary>
        byte[] RegisterCmdCodes { get; }
        string[] RegisterNames { get; }
        byte SoftwareResetEnableCmdCode { get; }
        byte SoftwareResetCmdCode { get; }
        byte Read4ByteCmdCode { get; }
        byte FastRead4ByteCmdCode { get; }
        byte ReadDualOut4ByteCmdCode { get; }
        byte ReadQuadOut4ByteCmdCode { get; }
        byte PageProgram4ByteCmdCode { get; }
        byte QuadPageProgram4ByteCmdCode { get; }
        byte Enter4ByteAddressCmdCode { get; }
        byte Exit4ByteAddressCmdCode { get; }
        /// <summary>
        /// These three bytes together define the busy-wait condition: which register to read, which
        /// bits to mask and which value to expect.
        /// </summary>
        byte PollingRegister { get; }
        byte PollingValue { get; }
        byte PollingMask { get; }
        uint PageSize { get; }
        /// <summary>
        /// The timeout properties are uint values. Their unit is not stated in this interface.
        /// </summary>
        uint ChipEraseTimeout { get; }
        uint BlockEraseTimeout { get; }
        uint SubSectorEraseTimeout { get; }
        uint PageWriteTimeout { get; }
        uint DummyCycles { get; }
        bool IsQuadProgrammingSupported { get; }
        /// <summary>
        /// The two 4-byte flags are separate. A chip can support 4-byte addressing without starting
        /// in that mode.
        /// </summary>
        bool Is4ByteAddressingSupported { get; }
        bool Is4ByteAddressingModeByDefault { get; }

        void initAddSequence(SpiFlashProgrammer programmer);
        string getModelParameters();
    }
}
