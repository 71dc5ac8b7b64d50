/*
 * Drives flash programming on a board through an emulator instrument. A subclass constructor picks
 * the flash implementation and the data link. Initialize then starts the board software with the
 * collected feature names, turns the data cache off and initializes the flash. The public
 * operations move data in chunks no larger than the board's data buffer, using the data link
 * between host file and buffer and the flash object between buffer and flash. Verify and
 * BlankCheck work with half the buffer per chunk. SelectFlash and SelectDataLink must run first,
 * since later calls dereference aFlash and aDataLink.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static Lansavex.TosStatus;

namespace Lansavex
{
    public abstract class SocFlashProgrammer : EmuInstrument
    {
        public enum DataLinkType { Jtag = 0, Ethernet = 1 };
        /// <summary>
        /// These strings are both feature names passed to InitializeQitos and the keys
        /// AbstractFlash.GetFlashSupport uses to choose the implementation.
        /// </summary>
        internal const string QSPI_FLASH = "CONFIG_CMD_QIS";
        internal const string MMC_FLASH = "CONFIG_CMD_QIMMC";
        private readonly QitosHost host;
        private readonly string target;
        private AbstractFlash aFlash;
        private DataLink aDataLink;
        /// <summary>
        /// EthernetDataLink reads these only on its first setup, so set them before the first
        /// Ethernet operation.
        /// </summary>
        public string HostIp { get; set; }
        public string TargetIp { get; set; }
        public string TargetMac { get; set; }


        // TOS commands
        private string disableDCacheCommand = "dcache off";
        private string enableDCacheCommand = "dcache on";

        // This list is set for every Programmer (both for production and debug testbuses), and determines which commands are available from TOS
        List<string> instrumentFeatures = new List<string>() {
             // No extra commands are needed, just use defaults config dirs
        };

        /// <summary>
        /// Resolves the QitosHost for target once; every later command here uses it.
        /// </summary>
        private protected SocFlashProgrammer(Testbus testbus, string target) : base(testbus)
        {   // This constructor allows running the programmer from command-line using the reduced functionality SocFlashProgrammerTestbus
            this.target = target;
            host = GetQitosHost(target);
        }

        private protected SocFlashProgrammer(IEmuInstrumentProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string target) :
            base(provider, testbus, instrumentProvider, new ReportHandler(reporterProvider, testbus.Reporter))
        {   // This constructor allows running the regular software stack without needing a testbus object, that way the VM can be synch with the tester
            this.target = target;
            host = GetQitosHost(target);
        }

        public void ReportDeviceInfo()                  // Get name of the device
        {
            ReportDeviceInfo(target);
        }

        public void ReadDebugPortId(out uint chipId)    // Get the JTAG IR chain
        {
            ReadDebugPortId(target, out chipId);
        }

        /// <summary>
        /// Appends the extra features after those added by SelectFlash and SelectDataLink, so
        /// InitializeQitos receives all of them. Each call appends again, so a second call leaves
        /// duplicates in the list.
        /// </summary>
        private protected void Initialize(List<string> instrumentExtraFeatures)
        {   /* API initialization Flow of the MMC:
             * Tell EMU's VM about data link selection testbus-file (QSPI vs MMC)
             * Read and report the VM's debug port Id (JTAG IR scan chain id)
             * Allow SocFlashProgrammer to serve u-boot. TOS commands to Qitos are concatenated to this.instrumentFeatures, which was defined on construct
             * Tell u-boot to disable the dcache
             * Start QIS or QIMMC. At this point we leave control to the specific flash type implementation 
             */

            int result = 0;
            uint debugPortIR = 0;
            instrumentFeatures.AddRange(instrumentExtraFeatures);

            // NOTE: Report the JTAG scan chain id
            ReadDebugPortId(out debugPortIR);
            Report(DebugInfoLevel.Debug, "Debug port IDCODE: " + debugPortIR.ToString("X"));

            // Initialize the SoC
            InitializeQitos(target, instrumentFeatures);

            // Disable the dcache
            _provider.InvokeEmuInstrumentExecTOSCmd(host, disableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            // A failed cache disable is only reported, unlike the other cache commands in this
            // class, and initialization continues.
            if (result != 0) { ReportError("Failed to disable DCACHE"); }

            // Enable the PLUSLib reporting
            aFlash.SetInfoLevel(InfoLevel);

            // Init the flash model by sending initialization commands
            aFlash.Init();
        }

        /// <summary>
        /// Reads the two IDs as 32-bit words at bufferAddress and bufferAddress + 4 after the flash
        /// object wrote them there. Both IDs are compared, so both mismatches are reported before
        /// false is returned.
        /// </summary>
        public bool VerifyID(uint manufacturerId, uint deviceId)
        {
            bool iSuccess = true;
            ulong bufferAddress = 0, bufferSize=0;
            uint manufacturerIdTest = 0xFFFF, deviceIdTest = 0xFFFF;

            _provider.InvokeEmuInstrumentDataBufferAddress(host, out bufferAddress, out bufferSize);

            ReportInfo("Verify Flash IDs ");
            aFlash.ReadId(bufferAddress);

            _provider.InvokeEmuInstrumentReadMemory(host, bufferAddress, out manufacturerIdTest);
            _provider.InvokeEmuInstrumentReadMemory(host, bufferAddress + 4, out deviceIdTest);

            if (manufacturerId != manufacturerIdTest)
            {
                ReportError("Flash Manufacturer Id\r\n    expected ID: 0x" + manufacturerId.ToString("X") +
                                        "\r\n    actual   ID: 0x" + manufacturerIdTest.ToString("X"));
                iSuccess = false;
            }
            if (deviceId != deviceIdTest)
            {
                ReportError("Flash Device Id\r\n    expected ID: 0x" + deviceId.ToString("X") +
                    "\r\n    actual   ID: 0x" + deviceIdTest.ToString("X"));
                iSuccess = false;
            }
            if (iSuccess == true) { ReportInfo("Flash IDs match, SUCCESS!"); }

            return iSuccess;
            
        }

        /// <summary>
        /// Adds the flash type to the features so that it is among those passed to InitializeQitos.
        /// </summary>
        private protected void SelectFlash(string flashType)
        {
            aFlash = AbstractFlash.GetFlashSupport(flashType, _provider, host);
            instrumentFeatures.Add(flashType);
        }

        /// <summary>
        /// Any enum value other than Jtag or Ethernet, such as a cast integer, throws before the
        /// features are extended.
        /// </summary>
        private protected void SelectDataLink(DataLinkType link)
        {
            if (link == DataLinkType.Jtag)
            {
                aDataLink = new JtagDataLink(_provider, host);
            }
            else if (link == DataLinkType.Ethernet)
            {
                aDataLink = new EthernetDataLink(_provider, host);
            }
            else { throw new LansavexException("Missing support for selected Data link type"); }
            instrumentFeatures.AddRange(aDataLink.getInstrumentFeatures());
        }

        /// <summary>
        /// When byteCount is 0, the length becomes the file size minus fileOffset. Example with a
        /// 10,000-byte file, offset 0 and a 4096-byte buffer: chunks of 4096, 4096 and 1808 bytes
        /// are loaded into the buffer. They are then programmed at start, start + 4096 and start +
        /// 8192.
        /// </summary>
        public void Program(string pathToFile, uint startAddress = 0, uint byteCount = 0, int fileOffset = 0)
        {
            ulong bytesTransferred = 0;
            ulong bufferAddress = 0, bufferSize = 0;
            _provider.InvokeEmuInstrumentDataBufferAddress(host, out bufferAddress, out bufferSize);

            if (byteCount == 0) { byteCount = (uint)(new FileInfo(pathToFile).Length - fileOffset); }
            ReportInfo("Program  file " + pathToFile + "\r\n    file offset:  0x" + fileOffset.ToString("X") + "\r\n    flash offset: 0x" + startAddress.ToString("X") + "\r\n    bytes: " + byteCount.ToString());

            while (bytesTransferred < byteCount)
            {
                // Shrinks the last chunk so no more than byteCount bytes are sent; bufferSize is
                // reused as the chunk length from here on.
                if ((byteCount - bytesTransferred) < bufferSize)
                {
                    bufferSize = (byteCount - bytesTransferred);
                }
                // The file position advances in step with the flash position, each offset by its
                // own start.
                aDataLink.writeMemory(this, bufferAddress, (uint)bufferSize, pathToFile, (uint)bytesTransferred + (uint)fileOffset);
                aFlash.ProgramFlash(startAddress + bytesTransferred, bufferSize, bufferAddress);
                bytesTransferred += bufferSize;
            }
        }

        /// <summary>
        /// Unlike Program, a byteCount of 0 is not replaced by a file size, so the loop does not
        /// run and nothing is read. Each chunk goes from flash to buffer first, then from buffer to
        /// the file at position bytesTransferred.
        /// </summary>
        public void Readback(string pathToFile, uint startAddress = 0, uint byteCount = 0)
        {
            ulong bufferAddress = 0, bufferSize = 0, bytesTransferred = 0; 
            _provider.InvokeEmuInstrumentDataBufferAddress(host, out bufferAddress, out bufferSize);

            ReportInfo("ReadBack to file " + pathToFile + "\r\n    flash offset: 0x" + startAddress.ToString("X") + "\r\n    bytes: " + byteCount.ToString());

            while (bytesTransferred < byteCount)
            {
                if ((byteCount - bytesTransferred) < bufferSize) { bufferSize = (byteCount - bytesTransferred); }
                aFlash.ReadFlash(startAddress + bytesTransferred, bufferSize, bufferAddress);
                aDataLink.readMemory(this, bufferAddress, (uint)bufferSize, pathToFile, (uint)bytesTransferred);
                bytesTransferred += bufferSize;
            }
        }

        public bool Verify(string pathToFile, uint startAddress = 0, uint byteCount = 0, int fileOffset = 0)
        {
            bool iResult = false;
            ulong bytesTransferred = 0, bufferAddress = 0, dataAddress = 0, bufferSize = 0, devIncrement = 0;

            _provider.InvokeEmuInstrumentDataBufferAddress(host, out bufferAddress, out bufferSize);

            if (byteCount == 0) { byteCount = (uint)(new FileInfo(pathToFile).Length - fileOffset); }
            ReportInfo("Verify  file " + pathToFile + " \r\n    file offset:  0x" + fileOffset.ToString("X") + "\r\n    flash offset: 0x" + startAddress.ToString("X") + "\r\n    bytes: " + byteCount.ToString());

            // Use upper half of data buffer for devolped data
            devIncrement = bufferSize / 2;
            // Example: a 0x10000-byte buffer gives 0x8000-byte chunks. File data goes to
            // bufferAddress + 0x8000, and the lower half is passed as the flash buffer.
            dataAddress = bufferAddress + devIncrement;

            // Stops at the first chunk that fails. If the byte count ends up 0, the loop is
            // skipped and false is returned.
            while (bytesTransferred < byteCount)
            {
                // Adjust buffer for the last transfer to exact byte count
                if ((byteCount - bytesTransferred) < devIncrement) { devIncrement = (byteCount - bytesTransferred); }

                // write data (load desired data from disk file)
                aDataLink.writeMemory(this, dataAddress, (uint)devIncrement, pathToFile, (uint)bytesTransferred + (uint)fileOffset);

                iResult = aFlash.VerifyFlash(startAddress + bytesTransferred, bufferAddress, dataAddress, devIncrement);
                if (iResult == false) { break; }

                bytesTransferred += devIncrement;
            }
            return iResult;
        }

        /// <summary>
        /// Turns the data cache on around the loop. The chunk is half the buffer because
        /// AbstractFlash.BlankCheckFlash also uses the region right after it; a 0x10000 buffer
        /// gives 0x8000-byte chunks at bufferAddress and bufferAddress + 0x8000.
        /// </summary>
        public bool BlankCheck(uint startAddress, uint byteCount)
        {
            ulong bufferAddress = 0, bufferSize = 0, bytesTransferred = 0;
            bool iResult = false;
            int result = 0;

            _provider.InvokeEmuInstrumentDataBufferAddress(host, out bufferAddress, out bufferSize);
            
            ReportInfo("BlankCheck  \r\n    flash offset: 0x" + startAddress.ToString("X") + " \r\n    bytes: " + byteCount.ToString());

            // Enable the dcache
            _provider.InvokeEmuInstrumentExecTOSCmd(host, enableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Enable DCACHE"); }

            bufferSize = bufferSize / 2;
            while (bytesTransferred < byteCount)
            {
                if ((byteCount - bytesTransferred) < bufferSize) { bufferSize = (byteCount - bytesTransferred); }
                iResult = aFlash.BlankCheckFlash(startAddress + bytesTransferred, bufferSize, bufferAddress);
                // The first non-blank chunk ends the loop, so the cache is turned off and false is
                // returned. A byteCount of 0 also returns false.
                if (iResult == false) { break; }
                bytesTransferred += bufferSize;
            }

            _provider.InvokeEmuInstrumentExecTOSCmd(host, disableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Enable DCACHE"); }

            return iResult;
        }

        /// <summary>
        /// The cache is enabled only around the flash call. If UnprotectFlash throws, as the MMC
        /// version always does, the disable command is not sent.
        /// </summary>
        public bool Unprotect(uint startSector, uint byteCount)
        {
            int result = 0;
            ReportInfo("Unprotect  \r\n    flash start sector: 0x" + startSector.ToString() + " \r\n    bytes: " + byteCount.ToString());

            // Enable the dcache
            _provider.InvokeEmuInstrumentExecTOSCmd(host, enableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Unprotect"); }

            bool iResult = aFlash.UnprotectFlash(startSector, byteCount);

            _provider.InvokeEmuInstrumentExecTOSCmd(host, disableDCacheCommand, out result, outputErrorStatus, outputSuccessStatus);
            if (result != 0) { throw new LansavexException("Failed TOS command: Disable DCACHE"); }

            return iResult;
        }

        /// <summary>
        /// endAddress is exclusive and must not be below startAddress, since the uint difference
        /// would wrap. For example, 0x10000 to 0x20000 erases 0x10000 bytes.
        /// </summary>
        public void Erase(uint startAddress, uint endAddress)
        {
            ReportInfo("Erase \r\n    flash region: 0x" + startAddress.ToString("X") + " : 0x" + endAddress.ToString("X"));
            aFlash.EraseFlash(startAddress, endAddress - startAddress);
        }
    }
}
