/*
 * Implements the flash hooks for MMC/SD storage by formatting qimmc TOS commands and sending them
 * through the instrument provider to the board. Each method sends one command, except
 * InitFlashMemory, which selects device 0 and then queries device and partition info in that
 * order. Results are mapped per method: zero is success, some methods accept an extra code, and
 * any other nonzero value throws LansavexException carrying the offsets and sizes involved.
 */
namespace Lansavex
{
    internal class MmcFlash : AbstractFlash
    {
        private readonly IEmuInstrumentProvider provider;
        private readonly EmuInstrument.QitosHost host;

        // TOS commands for the MMC flash
        private string qimmc_reportLevel = "qimmc report {0}";
        private string qimmc_info = "qimmc info";
        private string qimmc_partinfo = "qimmc part";
        private string qimmc_rescan = "qimmc rescan";
        private string qimmc_dev_show = "qimmc dev";
        private string qimmc_dev_set_dev = "qimmc dev {0} ";
        private string qimmc_dev_set_dev_part = "qimmc dev {0} {1}";
        /// <summary>
        /// Placeholders are buffer address, device offset and byte count in lowercase hex. This
        /// matches the argument order used by the read, write and blank check methods.
        /// </summary>
        private string qimmc_read = "qimmc read {0:x} {1:x} {2:x}";
        private string qimmc_blankcheck = "qimmc bc {0:x} {1:x} {2:x}";
        private string qimmc_erase = "qimmc erase {0:x} {1:x}";
        private string qimmc_program = "qimmc write {0:x} {1:x} {2:x}";
        /// <summary>
        /// The fourth placeholder carries the data address, so VerifyFlashMemory reorders its
        /// parameters to fit this layout.
        /// </summary>
        private string qimmc_verify = "qimmc verify {0:x} {1:x} {2:x} {3:x}";
        private string qimmc_success = "STATUS: SUCCESS!";
        private string qimmc_error = "ERROR:";

        public MmcFlash(IEmuInstrumentProvider provider, EmuInstrument.QitosHost host)
        {
            this.provider = provider;
            this.host = host;
        }

        /// <summary>
        /// Sends no command and always returns true; the data buffer is left untouched.
        /// </summary>
        protected override bool ReadFlashId( ulong bufferAddress)
        {
            return true;                    // NA for MMC
        }

        /// <summary>
        /// Only -85 yields true. A result of -238 and a zero result both return false, and any
        /// other nonzero result throws. bufferAddress2 is not placed in the command.
        /// </summary>
        protected override bool BlankCheckFlashMemory(ulong startAddress, ulong bytes, ulong bufferAddress, ulong bufferAddress2)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_blankcheck, bufferAddress, startAddress, bytes),
                                                   out result, qimmc_error, qimmc_success);
            if (result == -238) { return false; }
            else if (result == -85) { return true; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: blank check  MMC/SD memory \r\n                start offset 0x" + startAddress.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
            return false;
        }

        /// <summary>
        /// A result of -85 is accepted like zero. For example, offset 0x10000 and 0x8000 bytes send
        /// "qimmc erase 10000 8000".
        /// </summary>
        protected override void EraseFlashMemory(ulong startAddress, ulong bytes)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_erase, startAddress, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result == -85) { return; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: erase  MMC/SD memory \r\n                start offset 0x" + startAddress.ToString("X") + "\r\n                number of bytes " + bytes.ToString()); }
        }

        /// <summary>
        /// Device 0 is selected first so that the info and partition queries that follow apply to
        /// it. A failure at any step throws before the next command is sent.
        /// </summary>
        protected override void InitFlashMemory()
        {
            int result = 0;

            // Specify the device to use 
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_dev_set_dev, 0),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: MMC dev set"); }

            // Get device info
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_info),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: MMC info"); }

            // Get device partition info
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_partinfo),
                                                   out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: MMC partition info"); }
        }

        /// <summary>
        /// Called by Program after the data link has filled bufferAddress. A result of -85 is
        /// accepted like zero, and any other nonzero result throws with offset, size and buffer
        /// address in hex.
        /// </summary>
        protected override void ProgramFlashMemory(ulong offset, ulong bytes, ulong bufferAddress)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_program, bufferAddress, offset, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result == -85) { return; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: write MMC/SD memory \r\n                start offset 0x" + offset.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
        }

        /// <summary>
        /// Unlike program and erase, only zero counts as success here.
        /// </summary>
        protected override void ReadFlashMemory(ulong offset, ulong bytes, ulong bufferAddress)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_read, bufferAddress, offset, bytes),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: read MMC/SD memory \r\n                start offset 0x" + offset.ToString("X") + "\r\n                number of bytes " + bytes.ToString() + "\r\n                data buffer address 0x" + bufferAddress.ToString("X")); }
        }

        /// <summary>
        /// The level is inserted as given; for example, level "2" sends "qimmc report 2".
        /// </summary>
        protected override void SetReportLevel(string level)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_reportLevel, level),
                                                out result, "ERROR:", "STATUS: SUCCESS");
            if (result != 0) { throw new LansavexException("Failed TOS command: set reporting level"); }
        }

        /// <summary>
        /// Parameters arrive as offset, buffer, data, bytes but are formatted as buffer, offset,
        /// bytes, data. As in blank check, only -85 returns true and zero returns false.
        /// </summary>
        protected override bool VerifyFlashMemory(ulong offset, ulong bufferAddress, ulong dataAddress, ulong bytes)
        {
            int result = 0;
            provider.InvokeEmuInstrumentExecTOSCmd(host, string.Format(qimmc_verify, bufferAddress, offset, bytes, dataAddress),
                                                   out result, qimmc_error, qimmc_success);
            if (result == -238) { return false; }
            else if (result == -85) { return true; }
            else if (result != 0) { throw new LansavexException("Failed TOS command: verify MMC/SD memory \r\n                 start offset 0x" + offset.ToString("X") + "\r\n                 number of bytes " + bytes.ToString() + "\r\n                 data buffer address 0x" + bufferAddress.ToString("X")); }
            return false;
        }

        /// <summary>
        /// Always throws, whatever the arguments, so the programmer's Unprotect never gets a result
        /// for MMC.
        /// </summary>
        protected override bool UnprotectFlashMemory(ulong sectorNumber, ulong bytes)
        {
            throw new LansavexException("Not Supported TOS command: unprotect serial flash \r\n                start sector number " + sectorNumber.ToString() + "\r\n                number of bytes " + bytes.ToString());
        }

    }
}
