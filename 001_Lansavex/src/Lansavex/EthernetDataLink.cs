/*
 * Moves file data between the host and board memory over Ethernet by running a TFTP server on the
 * host and sending TOS commands that make the board fetch or send the file. Both transfer methods
 * run setupTftpParams once per instance and switch the data cache on. They then adjust block size
 * or timeout for the transfer, start the server with the chunk's directory, offset and size, and
 * issue the board command. Finally they restore the cache to off and the default block size or
 * timeout. Every TOS command is checked, and any nonzero result throws LansavexException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Lansavex.TosStatus;
using System.IO;

namespace Lansavex
{
    internal class EthernetDataLink : DataLink
    {
        private readonly IEmuInstrumentProvider _provider;
        private EmuInstrument.QitosHost _host;
        override public List<string> getInstrumentFeatures() { return instrumentFeatures; }
        /// <summary>
        /// Returned by getInstrumentFeatures. SocFlashProgrammer.SelectDataLink appends these names
        /// to the features it passes to InitializeQitos.
        /// </summary>
        List<string> instrumentFeatures = new List<string>() {
           "CONFIG_ARM_DCC",    			// Used to read dcc status register when tftp finishes
           "CONFIG_CMD_TFTPPUT",			// Used to read from memory to file via ethernet
           "CONFIG_CMD_TFTPBOOT", 			// Used to write to memory from file via ethernet
        };

        /// <summary>
        /// {0:x} writes the address as lowercase hex without a prefix, so address 0x80000000 and
        /// file image.bin give "qistftpb 80000000 image.bin". Only the file name is sent; the
        /// directory goes to TftpHelper.
        /// </summary>
        private String tftpbootCommand = "qistftpb {0:x} {1}";          // Tftp write command
        private String tftpputCommand = "qistftpp {0:x} {1:x} {2}";      // Tftp read command

        private String netretryCommandNo = "setenv netretry no";        // Do not retry after link down
        private String netretryCommandYes = "setenv netretry yes";      // Do retry after link down

        private String setTftpTimeoutms = "setenv tftptimeout {0}";     // Set desired tftp timeout

        private String setipCommand = "setenv ipaddr {0}";              // Set board IP address
        private String setmacCommand = "setenv ethaddr {0}";            // Set board MAC address
        private String setserveripCommand = "setenv serverip {0}";      // Set tftp server IP address
        private String setblocksizeCommand = "setenv tftpblocksize {0}";// Set the tftp packet size

        private String disableDCacheCommand = "dcache off";             // Disable board cache
        private String enableDCacheCommand = "dcache on";               // Enable board cache

        /// <summary>
        /// Set true only after all six setup commands succeed, so a failed setup is retried on the
        /// next transfer. It is never reset, so the setup commands run at most once per instance.
        /// </summary>
        private bool isTftpConfigured;
        internal EthernetDataLink(IEmuInstrumentProvider provider, EmuInstrument.QitosHost host)
        {
            _provider = provider;
            _host = host;
            isTftpConfigured = false;
        }

        /// <summary>
        /// Reads TargetIp, TargetMac and HostIp from the programmer only on the first successful
        /// setup; changing them later has no effect on this instance.
        /// </summary>
        private void setupTftpParams(SocFlashProgrammer programmer)
        {
            int result = 0;
            if (isTftpConfigured == true) { return; }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setipCommand,programmer.TargetIp), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting target IP address"); }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setmacCommand,programmer.TargetMac), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting target MAC address"); }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setserveripCommand,programmer.HostIp), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting server IP address"); }

            // The default block size is 1472 - 4 = 1468. writeFileToMemory raises it to 14680 for
            // its transfer and sets it back to this value afterwards.
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setblocksizeCommand, 1472-4), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftp blocksize"); }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(netretryCommandNo), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting netretry to NO"); }

            // The default timeout is 5000. readMemoryToFile scales it to the transfer size and
            // restores this value when done.
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setTftpTimeoutms,5000), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftptimeout "); }

            isTftpConfigured = true;
        }

        protected override void writeFileToMemory(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            int result = 0;
            string filename = Path.GetFileName(filepath);
            setupTftpParams(programmer);

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, enableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Enable DCACHE"); }

            // A throw anywhere before the final commands leaves the data cache on and this block
            // size in place, because the restoring commands are only reached on success.
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setblocksizeCommand, 14680), out result, outputErrorStatus, outputSuccessStatus);  
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftp blocksize"); }

            // NOTE Workaround for .NET TFTP lib to read only the requested file contents (not the whole file)
            TftpHelper.ServerDirectory = Path.GetDirectoryName(filepath);
            // TftpHelper is configured through static properties, so directory, offset and size
            // are set anew before each server is created. For Program these are the current
            // chunk's file position and buffer length.
            TftpHelper.FileOffset = fileOffset;
            TftpHelper.TransferSize = bytes;

            using (var server = TftpHelper.GetTftpServer(programmer.HostIp, 69))    //  Port 69 is TFTP default
            {
                // StartTransfer returning true is treated as failure. The board command is sent
                // only after the server has started, while it is still inside the using block.
                if (TftpHelper.StartTransfer(server))  { throw new LansavexException("TftpServer: file transfer ERROR! Solution hint: check ethernet connection."); }

                _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(tftpbootCommand, address, filename), out result, outputErrorStatus, outputSuccessStatus);
                if (result != 0)
                {
                    throw new LansavexException("Failed TOS command: write file to memory via ethernet");
                }
            }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, disableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Disable DCACHE"); }
           
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setblocksizeCommand, 1472-4), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftp blocksize"); }
        }

        /// <summary>
        /// Mirrors writeFileToMemory for the other direction: the board sends memory to the host
        /// file over TFTP. The timeout is scaled to the size, and the block size is left at its
        /// default.
        /// </summary>
        protected override void readMemoryToFile(SocFlashProgrammer programmer, ulong address, uint bytes, string filepath, uint fileOffset = 0)
        {
            int result = 0;
            string filename = Path.GetFileName(filepath);
            setupTftpParams(programmer);

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, enableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Enable DCACHE"); }

            // The timeout is (bytes / 500) * 1000 with integer division. For example, 1,000,000
            // bytes give 2,000,000, while fewer than 500 bytes give 0.
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setTftpTimeoutms,(bytes/500)*1000), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftptimeout "); }

            TftpHelper.ServerDirectory = Path.GetDirectoryName(filepath);
            TftpHelper.FileOffset = fileOffset;
            TftpHelper.TransferSize = bytes;
            using (var server = TftpHelper.GetTftpServer(programmer.HostIp, 69))    //  Port 69 is TFTP default
            {
                // Start transfer if needed
                if (TftpHelper.StartTransfer(server)) { throw new LansavexException("TftpServer: file transfer ERROR! Solution hint: check ethernet connection."); }

                // Address and byte count are formatted in hex. For example, 0x80000000 and 4096
                // bytes give "qistftpp 80000000 1000 dump.bin".
                _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(tftpputCommand, address, bytes, filename), out result, outputErrorStatus, outputSuccessStatus);
                if (result != 0)
                {
                    throw new LansavexException("Failed TOS command: read memory to file via ethernet");
                }
            }

            _provider.InvokeEmuInstrumentExecTOSCmd(_host, disableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Disable DCACHE"); }

            // Puts the timeout back to the 5000 set in setupTftpParams. As with the cache, this is
            // skipped if an earlier step throws.
            _provider.InvokeEmuInstrumentExecTOSCmd(_host, string.Format(setTftpTimeoutms,5000), out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: setting tftptimeout "); }
        }

    }
}
