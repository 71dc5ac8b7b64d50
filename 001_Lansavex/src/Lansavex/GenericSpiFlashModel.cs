/*
 * Supplies a default SPI flash model as read-only virtual properties that implement
 * ISpiFlashModel: command opcodes for 3-byte and 4-byte addressing, status polling settings,
 * timeouts, page size, dummy cycles and capability flags. A derived model overrides only the
 * values that differ. Each property returns a constant or another property, so an instance holds
 * no state. getModelParameters reads every one of these properties and formats them into a single
 * text report. readAllRegisters returns only a header, and initAddSequence is an empty hook that
 * receives a SpiFlashProgrammer.
 */
using System;

namespace Lansavex
{
  public class GenericSpiFlashModel : ISpiFlashModel
  {
    /// <summary>
    /// Read opcodes for 3-byte addresses: plain, fast, dual-output and quad-output read; the report
    /// lists them under the 3-byte instructions heading.
    /// </summary>
    public virtual byte ReadCmdCode
    { get { return 0x03; } }
    public virtual byte FastReadCmdCode
    { get { return 0x0B; } }
    public virtual byte ReadDualOutCmdCode
    { get { return 0x3B; } }
    public virtual byte ReadQuadOutCmdCode
    { get { return 0x6B; } }

    public virtual byte PageProgramCmdCode
    { get { return 0x02; } }
    public virtual byte QuadPageProgramCmdCode
    { get { return 0x32; } }

    public virtual byte ReadIdCmdCode
    { get { return 0x9F; } }

    /// <summary>
    /// The report labels these opcodes 4KB subsector erase, 64KB block erase and whole-chip erase;
    /// each is matched by its own timeout below.
    /// </summary>
    public virtual byte SubSectorEraseCmdCode
    { get { return 0x20; } }
    public virtual byte BlockEraseCmdCode
    { get { return 0xD8; } }
    public virtual byte ChipEraseCmdCode
    { get { return 0xC7; } }

    public virtual byte ReadStatusRegisterCmdCode
    { get { return 0x05; } }
    public virtual byte WriteRegisterCmdCode
    { get { return 0x01; } }
    public virtual byte WriteEnableCmdCode
    { get { return 0x06; } }
    public virtual byte WriteDisableCmdCode
    { get { return 0x04; } }
    public virtual byte ClearStatusRegisterCmdCode
    { get { return 0xFF; } }
    /// <summary>
    /// Each get builds a new empty array, so the generic model names no extra registers and a
    /// caller cannot change a shared array.
    /// </summary>
    public virtual byte[] RegisterCmdCodes
    { get { return new byte[] { }; } }
    public virtual string[] RegisterNames
    { get { return new string[] { }; } }

    public virtual byte SoftwareResetEnableCmdCode
    { get { return 0x66; } }
    public virtual byte SoftwareResetCmdCode
    { get { return 0x99; } }

    /// <summary>
    /// These 4-byte defaults are still printed in the report even though Is4ByteAddressingSupported
    /// returns false in this model.
    /// </summary>
    public virtual byte Enter4ByteAddressCmdCode
    { get { return 0xB7; } }
    public virtual byte Exit4ByteAddressCmdCode
    { get { return 0xE9; } }

    public virtual byte Read4ByteCmdCode
    { get { return 0x13; } }
    public virtual byte FastRead4ByteCmdCode
    { get { return 0x0C; } }
    public virtual byte ReadDualOut4ByteCmdCode
    { get { return 0x3C; } }
    public virtual byte ReadQuadOut4ByteCmdCode
    { get { return 0x6C; } }

    public virtual byte PageProgram4ByteCmdCode
    { get { return 0x12; } }
    public virtual byte QuadPageProgram4ByteCmdCode
    { get { return 0x34; } }

    public virtual byte SubSectorErase4ByteCmdCode
    { get { return 0x21; } }
    public virtual byte BlockErase4ByteCmdCode
    { get { return 0xDC; } }

    /// <summary>
    /// PollingRegister defers to ReadStatusRegisterCmdCode, so a subclass that overrides only the
    /// status opcode also changes the polling register. The report calls the next two values the
    /// expected value and the mask; for example, mask 0x01 applied to a status byte of 0x03 leaves
    /// 0x01, which differs from the expected 0x00.
    /// </summary>
    public virtual byte PollingRegister
    { get { return ReadStatusRegisterCmdCode; } }
    public virtual byte PollingValue
    { get { return 0x00; } }
    public virtual byte PollingMask
    { get { return 0x01; } }

    /// <summary>
    /// Page size is in bytes; each timeout is in milliseconds, so the chip erase limit of 250000 is
    /// 250 seconds and the page write limit is 20 ms.
    /// </summary>
    public virtual UInt32 PageSize
    { get { return 256; } }
    public virtual UInt32 ChipEraseTimeout
    { get { return 250000; } } //millisec
    public virtual UInt32 BlockEraseTimeout
    { get { return 5000; } } //millisec
    public virtual UInt32 SubSectorEraseTimeout
    { get { return 1000; } } //millisec
    public virtual UInt32 PageWriteTimeout
    { get { return 20; } } //millisec

    /// <summary>
    /// The report prints this as the number of dummy clock cycles.
    /// </summary>
    public virtual UInt32 DummyCycles
    { get { return 8; } }

    public virtual bool IsQuadProgrammingSupported
    { get { return true; } }

    public virtual bool Is4ByteAddressingSupported
    { get { return false; } }

    public virtual bool Is4ByteAddressingModeByDefault
    { get { return false; } }

    /// <summary>
    /// Does nothing in the generic model; a derived model can override it to act on the programmer
    /// it is given.
    /// </summary>
    public virtual void initAddSequence(SpiFlashProgrammer programmer)
    { }

    /// <summary>
    /// Not virtual, and it reads no registers: it returns only the header line.
    /// </summary>
    public string readAllRegisters()
    {
      string response = "Register values:\n";
      return response;
    }

    /// <summary>
    /// The method is not virtual, but it reads the virtual properties, so a subclass's overrides
    /// appear in the output. The "X" format does not pad, so 0x05 prints as "0x5" and 0xD8 as
    /// "0xD8". Timeouts, page size and dummy cycles print in decimal, and the flags print as "True"
    /// or "False".
    /// </summary>
    public string getModelParameters()
    {
      string response = "Model Parameters:\n" +
        "3-BYTE INSTRUCTIONS:\n" +
        "READ: 0x" + ReadCmdCode.ToString("X") + "\n" +
        "FAST READ: 0x" + FastReadCmdCode.ToString("X") + "\n" +
        "DUAL READ: 0x" + ReadDualOutCmdCode.ToString("X") + "\n" +
        "QUAD READ: 0x" + ReadQuadOutCmdCode.ToString("X") + "\n" +
        "\n" +
        "PAGE PROGRAM: 0x" + PageProgramCmdCode.ToString("X") + "\n" +
        "QUAD PAGE PROGRAM: 0x" + QuadPageProgramCmdCode.ToString("X") + "\n" +
        "\n" +
        "READ ID: 0x" + ReadIdCmdCode.ToString("X") + "\n" +
        "\n" +
        "SUBSECTOR (4KB) ERASE: 0x" + SubSectorEraseCmdCode.ToString("X") + "\n" +
        "BLOCK (64KB) ERASE: 0x" + BlockEraseCmdCode.ToString("X") + "\n" +
        "CHIP ERASE: 0x" + ChipEraseCmdCode.ToString("X") + "\n" +
        "\n" +
        "READ STATUS REGISTER: 0x" + ReadStatusRegisterCmdCode.ToString("X") + "\n" +
        "WRITE STATUS REGISTER: 0x" + WriteRegisterCmdCode.ToString("X") + "\n" +
        "WRITE ENABLE: 0x" + WriteEnableCmdCode.ToString("X") + "\n" +
        "WRITE DISABLE: 0x" + WriteDisableCmdCode.ToString("X") + "\n" +
        "\n" +
        "SOFTWARE RESET: 0x" + SoftwareResetCmdCode.ToString("X") + "\n" +
        "SOFTWARE RESET ENABLE: 0x" + SoftwareResetEnableCmdCode.ToString("X") + "\n" +
        "\n" +
        "4-BYTE INSTRUCTIONS:\n" +
        "ENTER 4-BYTE MODE: 0x" + Enter4ByteAddressCmdCode.ToString("X") + "\n" +
        "EXIT 4-BYTE MODE: 0x" + Exit4ByteAddressCmdCode.ToString("X") + "\n" +
        "\n" +
        "READ (4-BYTE): 0x" + Read4ByteCmdCode.ToString("X") + "\n" +
        "FAST READ (4-BYTE): 0x" + FastRead4ByteCmdCode.ToString("X") + "\n" +
        "DUAL READ (4-BYTE): 0x" + ReadDualOut4ByteCmdCode.ToString("X") + "\n" +
        "QUAD READ (4-BYTE): 0x" + ReadQuadOut4ByteCmdCode.ToString("X") + "\n" +
        "\n" +
        "PAGE PROGRAM (4-BYTE): 0x" + PageProgram4ByteCmdCode.ToString("X") + "\n" +
        "QUAD PAGE PROGRAM (4-BYTE): 0x" + QuadPageProgram4ByteCmdCode.ToString("X") + "\n" +
        "\n" +
        "SUBSECTOR (4KB) ERASE (4-BYTE): 0x" + SubSectorErase4ByteCmdCode.ToString("X") + "\n" +
        "BLOCK (64KB) ERASE (4-BYTE): 0x" + BlockErase4ByteCmdCode.ToString("X") + "\n" +
        "\n" +
        "REGISTER FOR POLLING: 0x" + PollingRegister.ToString("X") + "\n" +
        "EXPECTED POLLING VALUE: 0x" + PollingValue.ToString("X") + "\n" +
        "MASK FOR POLLING: 0x" + PollingMask.ToString("X") + "\n" +
        "\n" +
        "TIMEOUTS IN MSEC:\n" +
        "CHIP ERASE TIMEOUT: " + ChipEraseTimeout.ToString() + "\n" +
        "BLOCK (64KB) ERASE TIMEOUT: " + BlockEraseTimeout.ToString() + "\n" +
        "SUBSECTOR (4KB) ERASE TIMEOUT: " + SubSectorEraseTimeout.ToString() + "\n" +
        "PAGE PROGRAM TIMEOUT: " + PageWriteTimeout.ToString() + "\n" +
        "\n" +
        "PAGE SIZE: " + PageSize.ToString() + "\n" +
        "DUMMY CLOCK CYCLES: " + DummyCycles.ToString() + "\n" +
        "\n" +
        "QUAD PROGRAMMING SUPPORT: " + IsQuadProgrammingSupported.ToString() + "\n" +
        "4-BYTE ADDRESSING SUPPORT: " + Is4ByteAddressingSupported.ToString() + "\n" +
        "4-BYTE ADDRESSING BY DEFAULT: " + Is4ByteAddressingModeByDefault.ToString() + "\n";
      return response;
    }
  }
}
