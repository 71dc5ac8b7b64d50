/*
 * Implements the flash hooks for serial flash through qis TOS commands sent by the instrument
 * provider. Each method formats one command with its arguments and maps the result code. Read,
 * program, erase, report level, probe and ID read accept only zero, while blank check, verify and
 * unprotect return a bool derived from the code. The buffer addresses passed in refer to the
 * board's data buffer, which SocFlashProgrammer fills or drains through its data link around these
 * calls.
 */
using System.Linq;

namespace Lansavex
{
    class QspiFlash : AbstractFlash
    {
        private readonly IEmuInstrumentProvider provider;
        private readonly EmuInstrument.QitosHost host;

        // TOS commands for the SPI flash
        private string probeCommand = "sf probe {0} {1} {2}";                    // u-boot command
        private string readCommand = "sf read {0:x} {1:x} {2:x}";               // u-boot command
        /// <summary>
        /// x8 pads to eight lowercase hex digits after the literal 0x; for example, 0x1000 becomes
        /// "0x00001000".
        /// </summary>
        private string memoryDisplayCommand = "md 0x{0:x8} 0x{1:x8}";           // u-boot command
        private string memoryCompareCommand = "cmp.b 0x{0:x8} 0x{1:x8} 0x{2:x8}";   // u-boot command
        private string memoryFillCommand = "mw.b 0x{0:x8} 0x{1:x8} 0x{2:x8}";       // u-boot command
        
        private string qis_reportLevel = "qis report {0}";                  // Set expected level of reporting from u-boot. 0 = none
        private string qis_read_id = "qis id {0:x}";                        // Read flash Id and write a 32-bit value to memory. BufferAddress[0]= manufacturerId, BufferAddress[4]=deviceId
        private string qis_probeCommand = "qis probe {0} {1} {2}";          // Scan flash chip select to activate configured CS. Connect using X configuration. 
        private string qis_eraseCommand = "qis e {0:x} {1:x}";              // Write a FLASH_ERASE_REQUEST to shared memory. TOS should reply with the expected 64k aligned byte requests.
        private string qis_unlockCommand = "qis p unlock {0:x} {1:x}";      // Unlock a region of the flash
        private string qis_programCommand = "qis w {0:x} {1:x} {2:x}";      // Write a FLASH_WRITE_REQUEST to shared memory, and call qspi_write(s,f) with requested args. TOS keeps write size <=256byte
        private string qis_readCommand = "qis r {0:x} {1:x} {2:x}";         // Read a FLASH_READ_REQUEST to shared memory, and call qspi_read(s,f) with requested args
        private string qis_blankCheckCommand = "qis b {0:x} {1:x} {2:x}";   // Write a FLASH_READ_REQUEST to shared memory, and call qspi_blankcheck(s,f) with requested args
        private string qis_verifyCommand = "qis v {0:x} {1:x} {2:x} {3:x}"; // Write addr, size, addr2, to shared memory, and call qspi_verify(s,f,s2) with requested args

        /// <summary>
        /// The filename placeholder {1} is plain text; the address and the two numbers after it are
        /// lowercase hex.
        /// </summary>
        private string qis_tftpProgramCommand = "qis we {0:x} {1} {2:x} {3:x}"; // Concatenation of tftp + qis_program
        private string qis_tftpReadCommand = "qis re {0:x} {1} {2:x} {3:x}";    // Concatenation of tftp + qis_read
        private string qis_tftpVerifyCommand = "qis ve {0:x} {1} {2:x} {3:x}";  // Concatenation of tftp + qis_verify

        /// <summary>
        /// Blank check, verify and unprotect pass these fields as the error and success markers.
        /// The other methods pass literal strings, whose success marker has no trailing exclamation
        /// mark.
        /// </summary>
        private string qis_success = "STATUS: SUCCESS!";
        private string qis_error = "ERROR:";
        
        public QspiFlash(IEmuInstrumentProvider provider, EmuInstrument.QitosHost host)
        {
            this.provider = provider;
            this.host = host;
        }

        protected override void SetReportLevel(string level)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_reportLevel, level),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: set reporting level"); }
        }

        protected override void InitFlashMemory()
        {
            int result = 0;
            // The three arguments are fixed, giving "qis probe 0 50000000 0". Any nonzero result
            // throws.
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_probeCommand, 0, 50000000, 0),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: enable serial flash access"); }
        }

        /// <summary>
        /// Returns true or throws, never false. SocFlashProgrammer.VerifyID then reads the IDs back
        /// from bufferAddress and bufferAddress + 4.
        /// </summary>
        protected override bool ReadFlashId(ulong bufferAddress)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_read_id, bufferAddress),
                                                   out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: Read serial flash JEDEC IDs"); }
            return true;
        }

        protected override void ProgramFlashMemory(ulong offset, ulong bytes, ulong bufferAddress)
        {
            int result = 0;
            // Example: buffer 0x80000000, offset 0x20000 and 0x1000 bytes give "qis w 80000000
            // 20000 1000".
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_programCommand, bufferAddress, offset, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: write serial flash \r\n                start offset 0x" + offset.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
        }

        /// <summary>
        /// Arguments follow the same buffer, offset, byte count order as programming. Readback
        /// calls this before the data link copies the buffer to the file.
        /// </summary>
        protected override void ReadFlashMemory(ulong offset, ulong bytes, ulong bufferAddress)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_readCommand, bufferAddress, offset, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: read serial flash \r\n                start offset 0x" + offset.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
        }

        /// <summary>
        /// Any nonzero result throws with the start offset and length in the message.
        /// SocFlashProgrammer.Erase supplies the length as end minus start.
        /// </summary>
        protected override void EraseFlashMemory(ulong startAddress, ulong bytes)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_eraseCommand, startAddress, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: erase serial flash \r\n                start offset 0x" + startAddress.ToString("X") + "\r\n                number of bytes " + bytes.ToString()); }
        }

        /// <summary>
        /// Result mapping: -238 returns false, -85 returns true, zero also returns false, and other
        /// codes throw. bufferAddress2 is computed by AbstractFlash but not sent.
        /// </summary>
        protected override bool BlankCheckFlashMemory(ulong startAddress, ulong bytes, ulong bufferAddress, ulong bufferAddress2)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_blankCheckCommand, bufferAddress, startAddress, bytes),
                                                   out result, qis_error, qis_success);
            if (result == -238) { return false; }
            else if (result == -85) { return true; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: blank check serial flash \r\n                start offset 0x" + startAddress.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
            return false;
        }

        /// <summary>
        /// Parameters are reordered to buffer, offset, bytes, data for the command. The programmer
        /// passes the lower half of its data buffer as bufferAddress and the upper half, holding
        /// file data, as dataAddress.
        /// </summary>
        protected override bool VerifyFlashMemory(ulong offset, ulong bufferAddress, ulong dataAddress, ulong bytes)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_verifyCommand, bufferAddress, offset, bytes, dataAddress),
                                                   out result, qis_error, qis_success);
            if (result == -238) { return false; }
            else if (result == -85) { return true; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: verify serial flash \r\n                 start offset 0x" + offset.ToString("X") + "\r\n                 number of bytes " + bytes.ToString() + "\r\n                 data buffer address 0x" + bufferAddress.ToString("X")); }
            return false;
        }

        /// <summary>
        /// The first argument is a sector number, formatted in lowercase hex. Result codes map as
        /// in blank check and verify, so only -85 returns true.
        /// </summary>
        protected override bool UnprotectFlashMemory(ulong sectorNumber, ulong bytes)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qis_unlockCommand, sectorNumber, bytes),
                                                   out result, qis_error, qis_success);
            if (result == -238) { return false; }
            else if (result == -85) { return true; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: unprotect serial flash \r\n                start sector number " + sectorNumber.ToString() + "\r\n                number of bytes " + bytes.ToString()); }
            return false;
        }
    }
}
