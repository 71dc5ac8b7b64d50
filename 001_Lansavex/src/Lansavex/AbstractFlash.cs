/*
 * Gives the programmer one flash interface whose public methods each forward straight to a
 * protected abstract hook, so the QSPI and MMC classes only have to supply the device commands.
 * GetFlashSupport picks the implementation from a feature string. The only logic added here is the
 * second buffer address that blank check derives.
 */
using System;

namespace Lansavex
{
    abstract class AbstractFlash
    {
        protected abstract void SetReportLevel(String level);
        protected abstract void InitFlashMemory();
        protected abstract bool ReadFlashId(ulong bufferAddress);
        protected abstract void ProgramFlashMemory(ulong offset, ulong bytes, ulong bufferAddress);
        protected abstract void ReadFlashMemory(ulong offset, ulong bytes, ulong bufferAddress);
        protected abstract bool VerifyFlashMemory(ulong offset, ulong bufferAddress, ulong dataAddress, ulong bytes);
        protected abstract void EraseFlashMemory(ulong startAddress, ulong bytes);
        protected abstract bool BlankCheckFlashMemory(ulong startAddress, ulong bytes, ulong bufferAddress, ulong bufferAddress2);
        protected abstract bool UnprotectFlashMemory(ulong startAddress, ulong bytes);

        /// <summary>
        /// Matches flashType by string value against the two programmer constants. Any other
        /// string, null included, ends in LansavexException, so callers never receive null.
        /// </summary>
        internal static AbstractFlash GetFlashSupport(string flashType, IEmuInstrumentProvider provider, EmuInstrument.QitosHost host)
        {
            if (flashType == SocFlashProgrammer.QSPI_FLASH) { return new QspiFlash(provider, host); }
            else if (flashType == SocFlashProgrammer.MMC_FLASH) { return new MmcFlash(provider, host); }
            throw new LansavexException("Missing support for selected flash type");
        }

        public void SetInfoLevel(string level)
        {
            SetReportLevel(level);
        }

        public void Init()
        {
            InitFlashMemory();
        }

        public bool ReadId(ulong bufferAddress)
        {
            return ReadFlashId(bufferAddress);
        }

        public void ProgramFlash(ulong offset, ulong bytes, ulong bufferAddress)
        {
            ProgramFlashMemory(offset, bytes, bufferAddress);
        }

        public void ReadFlash(ulong offset, ulong bytes, ulong bufferAddress)
        {
            ReadFlashMemory(offset, bytes, bufferAddress);
        }

        public bool VerifyFlash(ulong offset, ulong bufferAddress, ulong dataAddress, ulong bytes)
        {
            return VerifyFlashMemory(offset, bufferAddress, dataAddress, bytes);
        }

        public void EraseFlash(ulong startAddress, ulong bytes)
        {
            EraseFlashMemory(startAddress, bytes);
        }

        /// <summary>
        /// The second buffer starts right after the first. With bufferAddress 0x80000000 and bytes
        /// 0x8000 it is 0x80008000, so the two regions together span 2 × bytes from bufferAddress.
        /// </summary>
        public bool BlankCheckFlash(ulong startAddress, ulong bytes, ulong bufferAddress)
        {
            return BlankCheckFlashMemory(startAddress, bytes, bufferAddress, bufferAddress+bytes);
        }

        public bool UnprotectFlash(ulong startAddress, ulong bytes)
        {
            return UnprotectFlashMemory(startAddress, bytes);
        }
    }
}
