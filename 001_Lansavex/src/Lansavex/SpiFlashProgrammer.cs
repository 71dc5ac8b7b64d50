/*
 * Drives a SPI flash chip through a controller instrument. Each flash operation is packed by
 * SpiFlashCmdBuilder into eight 32-bit words and sent with SendCommandOpCode. Payloads move
 * separately through two controller data buffers, which have their own write and read opcodes.
 * After a command, Wait4Cmd polls the four-word controller status until the ready value appears;
 * on timeout it aborts the controller and throws. FlashModel must be assigned before Initialize,
 * and Initialize must run before any operation guarded by CheckInit. The address width is applied
 * lazily by SetAddressMode, which reads, erases and programming call first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Lansavex
{
    public class SpiFlashProgrammer : LansavexSiInstrument
    {
        /// <summary>
        /// Holds BaudRateDivider minus one (0 to 15) and is packed raw into the command's 4-bit
        /// baud field. Plain commands and register reads raise it to at least 4, and
        /// WriteDataRegister raises it to at least 5. Data reads and page programming use it
        /// unchanged.
        /// </summary>
        private uint _baudRateDivider;

        /// <summary>
        /// The address width last applied to the chip by SetAddressMode. It starts at _3_BYTE, the
        /// enum default. Every opcode choice and 4-byte address flag in the command builders is
        /// made from this field, not from AddressByteMode.
        /// </summary>
        private AddressMode flashAdrByteMode;

        /// <summary>
        /// AUTO is resolved in RawDataRead by taking the first read opcode that FlashModel defines
        /// as nonzero, in the order quad, dual, fast read, then plain read.
        /// </summary>
        public enum ReadMode
        {
            AUTO = 0,
            QUAD = 1,
            DUAL = 2,
            SINGLE_FASTREAD = 3,
            SINGLE = 4
        }

        /// <summary>
        /// AUTO picks quad page program when FlashModel.IsQuadProgrammingSupported is true and
        /// single otherwise. QUAD forces quad without checking the model.
        /// </summary>
        public enum WriteMode
        {
            AUTO = 0,
            QUAD = 1,
            SINGLE = 2
        }

        public enum AddressMode
        {
            _3_BYTE = 0,
            _4_BYTE = 1
        }

        /// <summary>
        /// CRC compares a host-computed CRC-32 with the value the controller reports after one read
        /// command. FULL reads the data back in chunks of up to 16384 bytes and compares byte by
        /// byte, reporting the first mismatch.
        /// </summary>
        public enum VerificationStyle
        {
            CRC = 0,
            FULL = 1
        }

        /// <summary>
        /// SPI Flash Controller OpCodes
        /// </summary>
        private const int SendCommandOpCode = 0x90;
        /// <summary>
        /// Returns four status words, unpacked by GetStatusCmd.
        /// </summary>
        private const int ReadStatusOpCode = 0x91;
        /// <summary>
        /// Fill one of the two controller buffers with 32-bit words. Program alternates between
        /// them so one buffer can be loaded while the other is being programmed.
        /// </summary>
        private const int WriteBuffer0OpCode = 0x92;
        private const int WriteBuffer1OpCode = 0x93;
        /// <summary>
        /// Fetch words from a controller buffer. Every readback in this class uses buffer 0.
        /// </summary>
        private const int ReadBuffer0OpCode = 0x94;
        private const int ReadBuffer1OpCode = 0x95;
        /// <summary>
        /// Value of status word 0 that Wait4Cmd treats as "controller idle and ready".
        /// </summary>
        private const uint Ready4NextCmd = 0xAA;
        /// <summary>
        /// Set in Initialize to bufferMaxPageNumber times FlashModel.PageWriteTimeout. It is the
        /// millisecond budget ProgramWaitTimeout allows for one whole buffer of page programs. For
        /// example, a PageWriteTimeout of 5 gives 320 ms.
        /// </summary>
        private uint BufferWriteTimeout;
        /// <summary>
        /// Default Wait4Cmd budget in milliseconds. It is also the minimum used for CRC
        /// verification and the budget for each readback chunk.
        /// </summary>
        private const int CmdTimeout = 500;

        /// <summary>
        /// Pages per buffer assumed for the timeout. With 256-byte pages, one 16384-byte Program
        /// chunk is exactly 64 pages.
        /// </summary>
        private const uint bufferMaxPageNumber = 64;

        /// <summary>
        /// Expected manufacturer ID. Only the four-argument constructor sets it, and isIdSet
        /// records that it was set so that the parameterless VerifyID can refuse to run otherwise.
        /// </summary>
        private int manufacturerId_;
        private int productId_;
        private bool isIdSet;
        /// <summary>
        /// Set only by Initialize and checked by CheckInit, so most public operations throw until
        /// Initialize has run.
        /// </summary>
        private bool isInitDone;
        /// <summary>
        /// Performs every controller transfer. It is supplied through the internal constructor so
        /// it can be replaced.
        /// </summary>
        private readonly IBasicSiProvider _provider;
        private readonly LansavexInstrument.LansavexHost lansavexHost;
        /// <summary>
        /// Resolved from the location string at construction. Each transfer converts it to an
        /// instrument index through GetInstrumentIndexByResolvedLocation.
        /// </summary>
        private readonly Testbus.InstrumentLocator flashLocator;

        /// <summary>
        /// Packed into bits 23 to 25 of command word 1 for reads and page programs. Only values 0
        /// to 7 fit before the polling flag at bit 26.
        /// </summary>
        public uint DelayCycles { get; set; } = 1;

        /// <summary>
        /// Feature name passed to both instrument initialisation and location resolution in
        /// Initialize.
        /// </summary>
        private const string spiFlashFeatures = "FLASH_SPI";

        /// <summary>
        /// SpiSystemProgrammer constructor
        /// </summary>
        /// <param name="location">LANSAVEX testbus location of SPI controller</param>
        /// <param name="testbus">Testbus instance created by user</param>
        public SpiFlashProgrammer(string location, Testbus testbus)
            : this(new BasicSiProvider(), testbus, new InstrumentProvider(testbus.lc), new ReporterProvider(), location)
        {
        }

        /// <summary>
        /// SpiSystemProgrammer constructor
        /// </summary>
        /// <param name="location">LANSAVEX testbus location of SPI controller</param>
        /// <param name="testbus">Testbus instance created by user</param>
        /// <param name="manufacturerId">Flash manufacturer ID</param>
        /// <param name="productId">Flash product ID</param>
        public SpiFlashProgrammer(string location, Testbus testbus, int manufacturerId, int productId)
            : this(location, testbus)
        {
            // These assignments run after the chained constructors have finished building the
            // instrument, and isIdSet enables VerifyID().
            manufacturerId_ = manufacturerId;
            productId_ = productId;
            isIdSet = true;
        }

        /// <summary>
        /// Takes the provider interfaces as parameters so they can be substituted. The host and
        /// locator are resolved here, before Initialize, and are then reused by every transfer.
        /// </summary>
        internal SpiFlashProgrammer(IBasicSiProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string location)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
            lansavexHost = GetLansavexHostByFullLocation(location);
            flashLocator = Testbus.GetInstrumentLocator(location);
        }

        public void Initialize()
        {
            // Initialize reads FlashModel for timeouts and command codes, so a missing model is
            // rejected before any hardware access.
            if (FlashModel == null)
            {
                throw new LansavexException("FlashModel has not been assigned");
            }
            BufferWriteTimeout = bufferMaxPageNumber * FlashModel.PageWriteTimeout;
            InitializeLansavexSiInstrument(spiFlashFeatures, flashLocator);
            ResolveInstrumentLocation(spiFlashFeatures, flashLocator);
            // The flag is set before FlashModel.initAddSequence receives this instance, so any
            // guarded command the sequence issues through it passes CheckInit.
            isInitDone = true;
            FlashModel.initAddSequence(this);
            // flashAdrByteMode still holds its default _3_BYTE here. Sending the exit command
            // makes the chip match that tracked state. If AddressByteMode is _4_BYTE instead, the
            // first SetAddressMode call will enter 4-byte mode.
            if ((FlashModel.Is4ByteAddressingModeByDefault) && (AddressByteMode != AddressMode._4_BYTE))
            {
                // If Flash is 4 BYTE Device and AddressByteMode is not set to 4 byte, Exit 4-byte mode
                SendRawCommand(FlashModel.Exit4ByteAddressCmdCode);
            }
        }

        /// <summary>
        /// Gets SPI Flash Manufacturer and ID information
        /// </summary>
        /// <param name="manufacturerId">Manufacturer ID space for output</param>
        /// <param name="deviceId">Device ID space for outout</param>
        public void ReadID(out int manufacturerId, out int deviceId)
        {
            CheckInit();
            // Reads three ID bytes with no address phase. The read goes through RawDataRead, so it
            // may first send an address-mode change.
            ReadReg(FlashModel.ReadIdCmdCode, 3, false);
            Wait4Cmd(CmdTimeout);
            // The three bytes arrive in the low three bytes of word 0. The first byte is the
            // manufacturer ID, and the next two form the device ID with the second byte in the low
            // position. For example, word 0x00ABCD12 gives manufacturer 0x12 and device 0xABCD.
            uint[] readVal = ReadBuffer0(1);
            manufacturerId = (int)(readVal[0] & 0xFF);
            deviceId = (int)((readVal[0] >> 8) & 0xFFFF);
        }

        /// <summary>
        /// Read flash ID and compare it with expected ID supplied in instrument constructor
        /// </summary>
        /// <returns>True if IDs match, false otherwise</returns>
        public bool VerifyID()
        {
            if (!isIdSet)
            {
                throw new LansavexException("Can't verify flash ID, expected ID is not set");
            }
            return VerifyID(manufacturerId_, productId_);
        }

        /// <summary>
        /// Read flash ID and compare it with expected ID supplied as function argument
        /// </summary>
        /// <param name="manufacturerId">Expected manufacturer ID</param>
        /// <param name="deviceId">Expected device ID</param>
        /// <returns>True if and devices match, false otherwise</returns>
        public bool VerifyID(int manufacturerId, int deviceId)
        {
            // CheckInit is applied inside ReadID, so this overload needs no separate check.
            ReadID(out int actualManufacturerId, out int actualDeviceId);
            return ((actualManufacturerId == manufacturerId) && (actualDeviceId == deviceId));
        }

        /// <summary>
        /// Erases entire flash
        /// </summary>
        public void ChipErase()
        {
            CheckInit();
            // The controller sends write enable first, then polls the model's status register for
            // the ready value. Wait4Cmd then waits up to the model's full chip-erase timeout.
            SendRawCommand(FlashModel.ChipEraseCmdCode, true, true);
            Wait4Cmd(FlashModel.ChipEraseTimeout);
        }

        /// <summary>
        /// Erases specified blocks in flash
        /// </summary>
        /// <param name="startAddress">Start address of the erase operation. For 3-, 32-, 3- byte addressing, must be a multiple of 64K (0x10000). For 4-byte addressing, must be multiple of 64K * 256</param> 
        /// <param name="endAddress">End address of the erase operation. For 3-, 32-, 3- byte addressing: End address of last 64K block to be erased, not the actual finishing point. For 4-byte addressing: End address of last 64K * 256 block to be erased, not the actual finishing point.</param>
        public void Erase(uint startAddress, uint endAddress)
        {
            CheckInit();
            SetAddressMode();
            try
            {

                // Steps through 64K blocks while i is below endAddress. For example, start 0x00000
                // and end 0x20000 erase the blocks at 0x00000 and 0x10000. If endAddress is not
                // above startAddress, nothing is erased.
                for (uint i = startAddress; i < endAddress; i = i + 0x00010000)
                {
                    // BitConverter returns the address little-endian on little-endian hosts. Each
                    // branch below reverses it so the most significant byte is sent first.
                    byte[] bytesAddress = BitConverter.GetBytes(i);
                    if (flashAdrByteMode == AddressMode._4_BYTE)
                    {
                        Array.Reverse(bytesAddress);
                        WriteDataRegister(FlashModel.BlockErase4ByteCmdCode, bytesAddress, true, FlashModel.BlockEraseTimeout);
                    }
                    else if (flashAdrByteMode == AddressMode._3_BYTE)
                    {
                        // Drops the top byte before reversing. For example, 0x00120000 becomes the
                        // three bytes 12 00 00, so any address bits above 24 are discarded.
                        byte[] eraseAddrBytes = bytesAddress.Take(bytesAddress.Length - 1).ToArray();
                        Array.Reverse(eraseAddrBytes);
                        WriteDataRegister(FlashModel.BlockEraseCmdCode, eraseAddrBytes, true, FlashModel.BlockEraseTimeout);
                    }
                }
            }
            catch (LansavexException)
            {
                // Every LansavexException from the loop is reported as a timeout. A Wait4Cmd
                // timeout has already sent the abort and clear-status commands before this point.
                throw new LansavexException("Timeout occured during Erase command \n" +
                    "Check that SPI Flash IC is in an unprotected state!\n");
            }
        }

        /// <summary>
        /// Programs data from file into flash
        /// </summary>
        /// <param name="pathToFile">File path</param>
        /// <param name="startAddress">Start address of operation</param>
        /// <param name="byteCount">Byte count for operation. If default value of 0 received, will program whole file until end</param>
        /// <param name="fileOffset">Offset within file for programming. By default programing will start from the beginning of the file.</param>
        public void Program(string pathToFile, uint startAddress = 0, int byteCount = 0, int fileOffset = 0)
        {
            CheckInit();
            byte[] data = GetFileData(pathToFile, fileOffset, byteCount);
            // Pads with 0xFF up to a whole page. For example, 1000 bytes with 256-byte pages gives
            // 1000 % 256 = 232, so 24 bytes are added for a total of 1024. Data that already ends
            // on a page boundary gets (256 - 0) % 256 = 0 bytes of padding.
            data = data.Concat(Enumerable.Repeat((byte)0xFF, (int)((FlashModel.PageSize - data.Length % FlashModel.PageSize) % FlashModel.PageSize))).ToArray();
            // Ensures the controller is idle before buffer 0 is overwritten.
            Wait4Cmd(CmdTimeout);

            SetAddressMode();
            int totalLength = data.Length;
            // Staging area of 4096 words, which is 16384 bytes, matching the largest chunk copied
            // per buffer.
            uint[] programWordData = new uint[4096];
            int dataLeft = totalLength;
            uint currentAddress = 0;
            // The initial value only matters when the data is empty. The loop is then skipped, and
            // this value feeds the address in the final wait's error message.
            int dataProgrammed = 256;
            bool bufferFree = true;
            // Each pass loads and starts buffer 0, then loads buffer 1 while buffer 0 programs,
            // waits, and starts buffer 1. For example, 40960 bytes run as 16384 bytes from buffer
            // 0, 16384 from buffer 1, then 8192 from buffer 0 (32 pages of 256), followed by the
            // return.
            while (!(dataLeft == 0))
            {
                dataProgrammed = dataLeft > 16384 ? 16384 : dataLeft;
                Buffer.BlockCopy(data, (int)currentAddress, programWordData, 0, dataProgrammed);
                dataLeft = dataLeft - dataProgrammed;
                // number of words to be programmed 
                int wordCnt = dataProgrammed % 4 == 0 ? dataProgrammed / 4 : (dataProgrammed / 4) + 1;
                WriteLongBuffer0WithData(programWordData, wordCnt);
                // number of pages to be programmed
                int pageCnt = dataProgrammed % (int)FlashModel.PageSize == 0 ? (dataProgrammed / (int)FlashModel.PageSize) : (dataProgrammed / (int)FlashModel.PageSize) + 1;
                // From the second pass on, buffer 1 may still be programming. Buffer 0 can already
                // be loaded, but starting its program must wait for buffer 1 to finish.
                if (bufferFree == false)
                {
                    // The address passed here is used only in the timeout message.
                    ProgramWaitTimeout(currentAddress - dataProgrammed + startAddress);
                }
                ProgramBuffer((uint)pageCnt, 0, currentAddress + startAddress);
                currentAddress = currentAddress + (uint)dataProgrammed;
                // When buffer 0 took the last chunk, its program is awaited here and the method
                // returns, so buffer 1 is not used.
                if (dataLeft == 0) //Check if there is more data to be programmed
                {
                    ProgramWaitTimeout(currentAddress - dataProgrammed + startAddress);
                    return;
                }
                bufferFree = false;
                dataProgrammed = dataLeft > 16384 ? 16384 : dataLeft;
                Buffer.BlockCopy(data, (int)currentAddress, programWordData, 0, dataProgrammed);
                dataLeft = dataLeft - dataProgrammed;
                // number of words to be programmed 
                wordCnt = dataProgrammed % 4 == 0 ? dataProgrammed / 4 : (dataProgrammed / 4) + 1;
                WriteLongBuffer1WithData(programWordData, wordCnt);
                // number of pages to be programmed
                pageCnt = dataProgrammed % (int)FlashModel.PageSize == 0 ? dataProgrammed / (int)FlashModel.PageSize : (dataProgrammed / (int)FlashModel.PageSize) + 1;
                // Buffer 1 is already loaded by now, but its program must wait for buffer 0's page
                // programs to finish.
                ProgramWaitTimeout(currentAddress - dataProgrammed + startAddress);
                ProgramBuffer((uint)pageCnt, 1, currentAddress + startAddress);
                currentAddress = currentAddress + (uint)dataProgrammed;
            }
            // Reached when buffer 1 took the last chunk, or when the data was empty. It waits for
            // any outstanding program to finish.
            ProgramWaitTimeout(currentAddress - dataProgrammed + startAddress);
        }


        /// <summary>
        /// Programs and verifies data at the startAddress with the contents of the file
        /// </summary>
        /// <param name="pathToFile">The file path</param>
        /// <param name="startAddress">The first address that will be programmed</param>
        /// <param name="byteCount">Number of bytes to be programmed from the beginning of the file</param>
        /// <param name="fileOffset">Number of bytes programming will be offset from beginning of file. By default programming will start from the beginning of the file</param>
        /// <returns>True if verify matches, false otherwise</returns>
        public bool ProgramAndVerify(string pathToFile, uint startAddress = 0, int byteCount = 0, int fileOffset = 0)
        {
            CheckInit();
            // Verify re-reads the file without Program's 0xFF page padding, so only the file's own
            // bytes are compared.
            Program(pathToFile, startAddress, byteCount, fileOffset);
            return Verify(pathToFile, startAddress, byteCount, fileOffset);
        }

        /// <summary>
        /// Reads contents of flash and stores it in a byte array
        /// </summary>
        /// <param name="startAddress">Start address of operation</param>
        /// <param name="byteCount">Byte count for operation</param>
        /// <param name="data">Readback data output</param>
        public void Readback(uint startAddress, int byteCount, out byte[] data)
        {
            CheckInit();
            // Data read with the address phase, split into chunks of up to 16384 bytes by
            // ReadbackData.
            ReadbackData(startAddress, byteCount, true, true, 0, out data);
        }

        /// <summary>
        /// Reads contents of flash and stores it in the file specified
        /// </summary>
        /// <param name="pathToFile">File path</param>
        /// <param name="startAddress">Start address of operation</param>
        /// <param name="byteCount">Byte count for operation</param>
        public void Readback(string pathToFile, uint startAddress, int byteCount)
        {
            CheckInit();
            Readback(startAddress, byteCount, out byte[] data);
            try
            {
                // Any failure to write the file is replaced with this LansavexException, and the
                // original exception is not kept.
                File.WriteAllBytes(pathToFile, data);
            }
            catch
            {
                throw new LansavexException("Can't get write access to file for flash readback");
            }
        }

        /// <summary>
        /// Performs a full read of specified flash memory to check if everything is blank (contains only 0xFF)
        /// </summary>
        /// <param name="startAddress">Start address of operation</param>
        /// <param name="byteCount">Byte count for operation</param>
        public bool BlankCheck(uint startAddress, int byteCount)
        {
            CheckInit();
            // A negative byteCount makes this allocation throw OverflowException before the flash
            // is touched.
            byte[] blank = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                blank[i] = 0xFF;
            }
            // In CRC mode the host CRC of the all-0xFF buffer is compared with the controller's,
            // so no flash data is moved to the host.
            return VerifyData(startAddress, blank);
        }

        /// <summary>
        /// Verifies the content of flash with the contents of the file.
        /// </summary>
        /// <param name="pathToFile">File path</param>
        /// <param name="startAddress">Start address of operation</param>
        /// <param name="byteCount">Byte count for operation</param>
        /// <param name="fileOffset">Number of bytes verification will be offset from beginning of file. By default verification will start from the beginning of the file</param>
        public bool Verify(string pathToFile, uint startAddress = 0, int byteCount = 0, int fileOffset = 0)
        {
            CheckInit();
            // No padding is applied, and the byte count and offset rules of GetFileData are the
            // same as in Program.
            byte[] expectedData = GetFileData(pathToFile, fileOffset, byteCount);
            return VerifyData(startAddress, expectedData);
        }

        /// <summary>
        /// Reads contents of a register and stores it in a byte array
        /// </summary>
        /// <param name="commandOpcode">Read register command instruction to be sent with no specified address</param>
        /// <param name="readValue">Readback data output</param>
        public void ReadRegister(byte commandOpcode, out byte readValue)
        {
            CheckInit();
            // Register read without an address phase. It uses the given opcode on a single data
            // line with a baud value of at least 4.
            ReadbackData(0, 1, false, false, commandOpcode, out byte[] data);
            // BitConverter.GetBytes widens the byte. On a little-endian host, element 0 is the
            // original byte, so readValue equals data[0].
            readValue = BitConverter.GetBytes(data[0])[0];
        }

        /// <summary>
        /// Reads contents of a register and stores it in a byte array
        /// </summary>
        /// <param name="commandOpcode">Read register command instruction to be sent with specified address</param>
        /// <param name="readValue">Readback data output</param>
        public void ReadRegister(byte commandOpcode, uint address, out byte readValue)
        {
            CheckInit();
            // The address phase also adds the model's dummy cycles and the current 4-byte address
            // flag.
            ReadbackData(address, 1, false, true, commandOpcode, out byte[] data);
            readValue = BitConverter.GetBytes(data[0])[0];
        }

        /// <summary>
        /// Reads contents of a register and stores it in a byte array
        /// </summary>
        /// <param name="commandOpcode">Read register command instruction to be sent with no specified address</param>
        /// <param name="readDataByteCount">Number of data bytes that will be read from the register</param>
        /// <param name="readValues">Readback data output</param>
        public void ReadRegister(byte commandOpcode, int readDataByteCount, out byte[] readValues)
        {
            CheckInit();
            // Counts above 16384 are split into several register reads, and the address field
            // advances by each chunk's length.
            ReadbackData(0, readDataByteCount, false, false, commandOpcode, out readValues);
        }

        /// <summary>
        /// Reads contents of a register and stores it in a byte array
        /// </summary>
        /// <param name="commandOpcode">Read register command instruction to be sent with specified address</param>
        /// <param name="readDataByteCount">Number of data bytes that will be read from the register</param>
        /// <param name="readValues">Readback data output</param>
        public void ReadRegister(byte commandOpcode, uint address, int readDataByteCount, out byte[] readValues)
        {
            CheckInit();
            ReadbackData(address, readDataByteCount, false, true, commandOpcode, out readValues);
        }

        /// <summary>
        /// Writes contents of a register
        /// </summary>
        /// <param name="commandOpcode">Write register command instruction to be sent</param>
        /// <param name="writeValues">Write data</param>
        public void WriteRegister(byte commandOpcode, Byte[] writeValues)
        {
            CheckInit();
            // Always sends write enable and polls the chip's status register. A timeout of 0 makes
            // WriteDataRegister wait CmdTimeout.
            WriteDataRegister(commandOpcode, writeValues, true, 0);
        }

        /// <summary>
        /// Send a command
        /// </summary>
        /// <param name="commandOpcode">Command instruction</param>
        public void SendCommand(byte commandOpcode)
        {
            CheckInit();
            // Unlike WriteRegister, this sends no write enable, does no polling and does not wait
            // for the controller. The caller must wait itself if needed.
            SendRawCommand(commandOpcode, false, false);
        }

        /// <summary>
        /// Print flash model parameters defined by FlashModel interface
        /// </summary>
        public void PrintModelParameters()
        {
            // There is no CheckInit here, but a null FlashModel throws NullReferenceException.
            ReportAlways(FlashModel.getModelParameters());
        }

        /// <summary>
        /// Print flash registers values defined by FlashModel interface
        /// </summary>
        public void PrintRegisterValues()
        {
            // Names and command codes are paired by index, so unequal lengths would misalign the
            // report.
            if (FlashModel.RegisterCmdCodes.Length != FlashModel.RegisterNames.Length)
            {
                throw new LansavexException("Flash Model ERROR: Register commands and names are not equal!");
            }
            ReportAlways("Register values:");
            for (int i = 0; i < FlashModel.RegisterCmdCodes.Length; i++)
            {
                // Each register is read as one byte without an address phase, so Initialize must
                // have run.
                ReadRegister(FlashModel.RegisterCmdCodes[i], out byte value);
                ReportAlways(FlashModel.RegisterNames[i] + ": 0x" + value.ToString("X"));
            }
        }

        /// <summary>
        /// Perform transfer bandwidth test, print result and exit.
        /// </summary>
        public void TestTransferSpeed()
        {
            uint[] txBuffer0 = new uint[4096];
            uint[] txBuffer1 = new uint[4096];
            byte counter0 = 0;
            byte counter1 = 0;
            for (int i = 0; i < 4096; i++)
            {
                // Each word packs four consecutive values of a byte counter that wraps at 256. The
                // first words are 0x01020304 and 0x05060708.
                txBuffer0[i] = (uint)((++counter0 << 24) 
                     | (++counter0 << 16) | (++counter0 << 8) | ++counter0);
                // Post-decrement starting from 0 yields 0, 255, 254, 253, so the first word is
                // 0x00FFFEFD and the second is 0xFCFBFAF9.
                txBuffer1[i] = (uint)((counter1-- << 24) 
                     | (counter1-- << 16) | (counter1-- << 8) | counter1--);
            }
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            const int passCount = 32;
            for (int i = 0; i < passCount; i++)
            {
                WriteLongBuffer0WithData(txBuffer0, 4096);
                WriteLongBuffer1WithData(txBuffer1, 4096);
            }
            stopwatch.Stop();
            // 4 bytes × 4096 words × 2 buffers × 32 passes = 1,048,576 bytes. The speed is that
            // number divided by seconds and by 1024 × 1024.
            const int bufferSize = 4 * 4096 * 2 * passCount;
            ReportAlways(string.Format("{0} bytes transferred in {1:F2} s, speed is {2:F3} MB/s",
                bufferSize,
                stopwatch.Elapsed.TotalSeconds,
                bufferSize / stopwatch.Elapsed.TotalSeconds / (1024 * 1024)
            ));
            uint[] rxBuffer0 = new uint[4096];
            uint[] rxBuffer1 = new uint[4096];
            // After the timing, each buffer should hold the pattern written in the last pass.
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), ReadBuffer0OpCode, 4096, null, rxBuffer0);
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), ReadBuffer1OpCode, 4096, null, rxBuffer1);
            for (int i = 0; i < 4096; i++)
            {
                // Reports only the first mismatch and returns. At a given index, buffer 0 is
                // checked before buffer 1.
                if (txBuffer0[i] != rxBuffer0[i])
                {
                    ReportAlways($"Buffer_0 mismatch at {i}: {txBuffer0[i]} != {rxBuffer0[i]}");
                    return;
                }
                if (txBuffer1[i] != rxBuffer1[i])
                {
                    ReportAlways($"Buffer_1 mismatch at {i}: {txBuffer1[i]} != {rxBuffer1[i]}");
                    return;
                }
            }
            ReportAlways("Buffer transfer check OK");
        }

        private void CheckInit()
        {
            if (!isInitDone)
            {
                throw new LansavexException("Initialize() function should be called before");
            }
        }

        private SpiFlashProgrammerStatus GetStatusCmd()
        {
            uint[] statusWords = new uint[4];
            // Word 0 is the ready value, bit 0 of word 1 is the CRC-match flag, word 2 is the
            // controller's CRC and word 3 is a byte count.
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), ReadStatusOpCode, 4, null, statusWords);
            return new SpiFlashProgrammerStatus
            {
                ReadyVal = statusWords[0],
                CrcMatched = statusWords[1] & 1,
                CrcVal = statusWords[2],
                ByteCnt = statusWords[3]
            };
        }

        /// <summary>
        /// Returns the ready status so callers such as VerifyData can read the CRC it carries.
        /// </summary>
        private SpiFlashProgrammerStatus Wait4Cmd(long timeoutMs = CmdTimeout)
        {
            SpiFlashProgrammerStatus status;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // This is a busy loop with no sleep. It polls at least once even with a zero timeout.
            do
            {
                status = GetStatusCmd();
                if (status.ReadyVal == Ready4NextCmd)
                {
                    stopwatch.Stop();
                    return status;
                }
            } while (stopwatch.ElapsedMilliseconds < timeoutMs);
            stopwatch.Stop();
            // The abort command has only bit 2 set in word 0 besides the always-set bit 0, so the
            // word is 0x5 and all other words are 0.
            SpiFlashCmdBuilder abortCmd = new SpiFlashCmdBuilder();
            abortCmd.SetAbort(1);
            SendRawCommand(abortCmd);
            // Goes through public SendCommand, so CheckInit applies on this path too.
            SendCommand(FlashModel.ClearStatusRegisterCmdCode);
            throw new LansavexException("SpiFlashProgrammer did not respond to the last command within a defined timeout\n");
        }

        private void WriteLongBuffer0WithData(uint[] data, int wordCnt)
        {
            // Sends the first wordCnt words of data. Program passes a staging array that can be
            // longer than wordCnt.
            _provider.InvokeSendCommandDataLong(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), WriteBuffer0OpCode, wordCnt, data);
        }

        private void WriteLongBuffer1WithData(uint[] data, int wordCnt)
        {
            _provider.InvokeSendCommandDataLong(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), WriteBuffer1OpCode, wordCnt, data);
        }

        private uint[] ReadBuffer0(int wordCnt)
        {
            // Always returns 4096 words whatever wordCnt is. ReadbackData copies out only the
            // chunk's bytes.
            uint[] readData = new uint[4096];
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), ReadBuffer0OpCode, wordCnt, null, readData);
            return readData;
        }

        private uint[] ReadBuffer1(int wordCnt)
        {
            uint[] readData = new uint[4096];
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), ReadBuffer1OpCode, wordCnt, null, readData);
            return readData;
        }

        private void ProgramWaitTimeout(long errorAddress)
        {
            try
            {
                // Waits up to the full buffer budget. The exception below replaces the generic
                // timeout message with one that includes the address.
                Wait4Cmd(BufferWriteTimeout);
            }
            catch (LansavexException)
            {
                throw new LansavexException("Timeout occured during Program command at address: 0x" + errorAddress.ToString("x") +
                    "\nCheck that SPI Flash IC is in an unprotected state!\n");
            }
        }

        private bool VerifyData(uint startAddress, byte[] expectedData)
        {
            switch (VerificationMethod)
            {
                case VerificationStyle.CRC:
                    // Host CRC-32 of the expected bytes, which ReadData also places into word 7 of
                    // the read command.
                    uint crc = CalculateCRC(expectedData);
                    // A single read covers the whole length, unlike FULL mode.
                    ReadData(startAddress, (uint)expectedData.Length, crc);
                    // Integer division, then a floor of CmdTimeout. For example, 1,048,576 bytes
                    // with BaudRateDivider 4 gives 1048 × 4 = 4192 ms, while 100,000 bytes with
                    // divider 1 gives 100, which is raised to 500.
                    int timeout = expectedData.Length / 1000 * BaudRateDivider;
                    if (timeout <= CmdTimeout)
                    {
                        timeout = CmdTimeout;
                    }
                    SpiFlashProgrammerStatus status = Wait4Cmd(timeout);
                    // Only the returned CRC word is compared, and the CrcMatched flag is not used.
                    return crc == status.CrcVal;
                case VerificationStyle.FULL:
                    uint chunkSize = 16384;
                    // Chunk size is 16384, or the whole length when that is shorter. Empty data
                    // skips the loop and returns true.
                    if (expectedData.Length < chunkSize)
                    {
                        chunkSize = (uint)expectedData.Length;
                    }
                    uint offset = 0;
                    while (offset < expectedData.Length)
                    {
                        uint count = Math.Min(chunkSize, (uint)expectedData.Length - offset);
                        ReadbackData(startAddress + offset, (int)count, true, true, 0, out byte[] readData);
                        for (int i = 0; i < count; i++)
                        {
                            if (readData[i] != expectedData[offset + i])
                            {
                                ReportError("Verification failed at address 0x" + (startAddress + offset + i).ToString("X") +
                                    ". Expected data: 0x" + expectedData[offset + i].ToString("X") +
                                    " Read data: 0x" + readData[i].ToString("X"));
                                return false;
                            }
                        }
                        offset += count;
                    }
                    return true;
                // Reached for values outside the two defined styles.
                default:
                    return false;
            }
        }

        internal void SendRawCommand(byte commandOpcode, bool isWriteEnRequired = false, bool isPollingRequired = false)
        {
            SpiFlashCmdBuilder cmd = new SpiFlashCmdBuilder();
            cmd.SetOpCode(commandOpcode).SetIsReadCmd(0).SetDataLineNum(0).SetIsDataAccess(0).SetByteCnt(0).SetCmdCount(1);
            // Plain commands never use a stored divider below 4. For example, BaudRateDivider 2
            // stores 1, and 4 is sent instead.
            if (_baudRateDivider < 4)
            {
                cmd.SetBaudRate(4);
            }
            else
            {
                cmd.SetBaudRate(_baudRateDivider);
            }
            if (isPollingRequired)
            {
                // The controller polls the model's status register until the masked value equals
                // the model's ready value.
                cmd.SetRequiresPolling(1)
                    .SetPollingOpCode(FlashModel.PollingRegister)
                    .SetPollingReadyValue(FlashModel.PollingValue)
                    .SetPollingMask(FlashModel.PollingMask);
            }
            else
            {
                cmd.SetRequiresPolling(0);
            }
            if (isWriteEnRequired)
            {
                cmd.SetRequiresWren(1);
            }
            else
            {
                cmd.SetRequiresWren(0);
            }
            // For example, opcode 0x06 with stored divider 0 packs command word 1 as 0x06 | (4 <<
            // 13) = 0x8006, and word 5 as 1.
            SendRawCommand(cmd);
        }

        private void ProgramBuffer(uint cmdCount, uint bufferNum, uint address)
        {
            SpiFlashCmdBuilder cmd = new SpiFlashCmdBuilder();
            // One command makes the controller issue cmdCount page programs of PageSize bytes each
            // from the chosen buffer. The flash address advances by PageSize between them, and
            // each page has write enable and status polling.
            cmd.SetIsReadCmd(0)
                .SetBaudRate(_baudRateDivider)
                .SetIsDataAccess(1)
                .SetByteCnt(FlashModel.PageSize)
                .SetRequiresPolling(1)
                .SetPollingOpCode(FlashModel.PollingRegister)
                .SetPollingReadyValue(FlashModel.PollingValue)
                .SetPollingMask(FlashModel.PollingMask)
                .SetFlashAddressIncrement(FlashModel.PageSize)
                .SetFlashAddress(address)
                .SetRequiresWren(1)
                .SetCmdCount(cmdCount)
                .SetDelayCycles(DelayCycles)
                .SetBufNum(bufferNum);
            // Data line values are 2 for quad and 0 for single, matching the read path, which uses
            // 1 for dual.
            if (WriteDataMode == WriteMode.QUAD || (WriteDataMode == WriteMode.AUTO && FlashModel.IsQuadProgrammingSupported))
            {
                if (flashAdrByteMode == AddressMode._4_BYTE)
                {
                    cmd.SetOpCode(FlashModel.QuadPageProgram4ByteCmdCode);
                }
                else if (flashAdrByteMode == AddressMode._3_BYTE)
                {
                    cmd.SetOpCode(FlashModel.QuadPageProgramCmdCode);
                }
                cmd.SetDataLineNum(2);
            }
            else if (WriteDataMode == WriteMode.SINGLE || WriteDataMode == WriteMode.AUTO)
            {
                if (flashAdrByteMode == AddressMode._4_BYTE)
                {
                    cmd.SetOpCode(FlashModel.PageProgram4ByteCmdCode);
                }
                else if (flashAdrByteMode == AddressMode._3_BYTE)
                {
                    cmd.SetOpCode(FlashModel.PageProgramCmdCode);
                }
                cmd.SetDataLineNum(0);
            }
            // The address flag follows flashAdrByteMode, which Program has already synced through
            // SetAddressMode.
            if (flashAdrByteMode == AddressMode._4_BYTE)
            {
                cmd.SetIs4ByteAddress(1);
            }
            else if (flashAdrByteMode == AddressMode._3_BYTE)
            {
                cmd.SetIs4ByteAddress(0);
            }
            SendRawCommand(cmd);
        }

        private void ReadbackData(uint startAddress, int byteCount, bool isDataRead, bool isAddrUsed, byte opCode, out byte[] data)
        {
            // A byteCount of 0 returns an empty array without sending any command.
            byte[] readData = new byte[byteCount];
            int dataLeft = byteCount;
            int offset = 0;
            int chunkSize = 0;
            // Works in chunks of up to 16384 bytes. For example, 20000 bytes take a 16384-byte
            // chunk, then 3616 bytes read as 904 words.
            while (dataLeft != 0)
            {
                chunkSize = dataLeft > 16384 ? 16384 : dataLeft;
                if (isDataRead)
                {
                    ReadData((uint)(offset + startAddress), (uint)chunkSize, 0);
                }
                else
                {
                    ReadReg(opCode, (uint)chunkSize, isAddrUsed, (uint)(offset + startAddress));
                }
                // Each chunk gets only CmdTimeout, however long the read takes.
                Wait4Cmd(CmdTimeout);
                int wordCnt = chunkSize % 4 == 0 ? chunkSize / 4 : (chunkSize / 4) + 1;
                // Copies exactly chunkSize bytes, so rounding up to whole words does not put extra
                // bytes into the result.
                Buffer.BlockCopy(ReadBuffer0(wordCnt), 0, readData, offset, chunkSize);
                dataLeft = dataLeft - chunkSize;
                offset = offset + chunkSize;
            }
            data = readData;
        }

        private void ReadData(uint address, uint byte_cnt, uint crc = 0)
        {
            // Data read with an address. A nonzero crc asks the controller to check the data
            // against it.
            RawDataRead(true, true, byte_cnt, 0, address, crc);
        }

        private void ReadReg(byte opCode, uint byte_cnt, bool isAddrUsed, uint address = 0)
        {
            RawDataRead(false, isAddrUsed, byte_cnt, opCode, address, 0);
        }

        private void RawDataRead(bool isDataRead, bool isAddrUsed, uint byte_cnt, byte opCode = 0, uint address = 0, uint crc = 0)
        {
            // Runs before the builder reads flashAdrByteMode, so the opcodes below match the
            // chip's current address width.
            SetAddressMode();
            SpiFlashCmdBuilder cmd = new SpiFlashCmdBuilder();
            // A read command always carries the crc argument, which is zero except for CRC
            // verification.
            cmd.SetIsReadCmd(1).SetByteCnt(byte_cnt).SetCmdCount(1).SetDelayCycles(DelayCycles).SetCrcValue(crc);
            if (isAddrUsed)
            {
                cmd.SetIsDataAccess(1);
                cmd.SetFlashAddress(address);
                cmd.SetDummyCycles(FlashModel.DummyCycles);
                if (flashAdrByteMode == AddressMode._4_BYTE)
                {
                    cmd.SetIs4ByteAddress(1);
                }
                else if (flashAdrByteMode == AddressMode._3_BYTE)
                {
                    cmd.SetIs4ByteAddress(0);
                }
            }
            else
            {
                cmd.SetIsDataAccess(0);
            }
            if (isDataRead)
            {
                cmd.SetBaudRate(_baudRateDivider);
                ReadMode mode = ReadDataMode;
                // AUTO tests only the 3-byte opcodes from FlashModel, and the branches below then
                // pick the matching 4-byte variant.
                if (mode == ReadMode.AUTO)
                {
                    if (FlashModel.ReadQuadOutCmdCode != 0)
                    {
                        mode = ReadMode.QUAD;
                    }
                    else if (FlashModel.ReadDualOutCmdCode != 0)
                    {
                        mode = ReadMode.DUAL;
                    }
                    else if (FlashModel.FastReadCmdCode != 0)
                    {
                        mode = ReadMode.SINGLE_FASTREAD;
                    }
                    else
                    {
                        mode = ReadMode.SINGLE;
                    }
                }
                switch (mode)
                {
                    case ReadMode.QUAD:
                        if (flashAdrByteMode == AddressMode._4_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.ReadQuadOut4ByteCmdCode);
                        }
                        else if (flashAdrByteMode == AddressMode._3_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.ReadQuadOutCmdCode);
                        }
                        cmd.SetDataLineNum(2);
                        break;
                    case ReadMode.DUAL:
                        if (flashAdrByteMode == AddressMode._4_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.ReadDualOut4ByteCmdCode);
                        }
                        else if (flashAdrByteMode == AddressMode._3_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.ReadDualOutCmdCode);
                        }
                        cmd.SetDataLineNum(1);
                        break;
                    case ReadMode.SINGLE_FASTREAD:
                        if (flashAdrByteMode == AddressMode._4_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.FastRead4ByteCmdCode);
                        }
                        else if (flashAdrByteMode == AddressMode._3_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.FastReadCmdCode);
                        }
                        cmd.SetDataLineNum(0);
                        break;
                    // The plain read ends with no dummy cycles and a baud value of at least 4,
                    // unlike the faster modes, which keep the model's dummy cycles and the raw
                    // divider.
                    case ReadMode.SINGLE:
                        if (flashAdrByteMode == AddressMode._4_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.Read4ByteCmdCode);
                        }
                        else if (flashAdrByteMode == AddressMode._3_BYTE)
                        {
                            cmd.SetOpCode(FlashModel.ReadCmdCode);
                        }
                        cmd.SetDataLineNum(0);
                        cmd.SetDummyCycles(0);
                        if (_baudRateDivider < 4)
                        {
                            cmd.SetBaudRate(4);
                        }
                        else
                        {
                            cmd.SetBaudRate(_baudRateDivider);
                        }
                        break;
                }
            }
            else
            {
                // Register reads use the caller's opcode on a single line. Dummy cycles are added
                // only when an address was set above.
                cmd.SetOpCode(opCode);
                cmd.SetDataLineNum(0);
                if (_baudRateDivider < 4)
                {
                    cmd.SetBaudRate(4);
                }
                else
                {
                    cmd.SetBaudRate(_baudRateDivider);
                }
            }
            SendRawCommand(cmd);
        }

        private void WriteDataRegister(byte opcode, byte[] writeValues, bool isPollingRequired, long cmdTimeout)
        {
            // Rounds up to whole words. For example, 3 bytes need 1 word and 5 bytes need 2. An
            // empty array gives (−1)/4 + 1 = 1 word, since C# truncates toward zero.
            int wordCnt = (writeValues.Length - 1) / 4 + 1;
            int byteIndex = 0;
            uint[] words = new uint[wordCnt];
            // Packs bytes little-endian within each word. For 5 bytes, word 0 is b0 | b1<<8 |
            // b2<<16 | b3<<24 and word 1 is b4. The breaks leave the unused high bytes at zero.
            for (int i = 0; i < wordCnt && byteIndex < writeValues.Length; i++)
            {
                words[i] |= writeValues[byteIndex++];
                if (byteIndex >= writeValues.Length)
                {
                    break;
                }
                words[i] |= (uint)writeValues[byteIndex++] << 8;
                if (byteIndex >= writeValues.Length)
                {
                    break;
                }
                words[i] |= (uint)writeValues[byteIndex++] << 16;
                if (byteIndex >= writeValues.Length)
                {
                    break;
                }
                words[i] |= (uint)writeValues[byteIndex++] << 24;
            }
            // The payload is placed in buffer 0 first, and the command below then sends
            // writeValues.Length bytes from it after the opcode.
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), WriteBuffer0OpCode, wordCnt, words, null);
            SpiFlashCmdBuilder cmd = new SpiFlashCmdBuilder();
            // Every register write gets write enable from the controller, which differs from
            // SendCommand.
            cmd.SetOpCode(opcode).SetIsReadCmd(0).SetDataLineNum(0).SetIsDataAccess(0).SetByteCnt((uint)writeValues.Length).SetRequiresWren(1).SetCmdCount(1);
            if (_baudRateDivider < 5)
            {
                cmd.SetBaudRate(5);
            }
            else
            {
                cmd.SetBaudRate(_baudRateDivider);
            }
            if (isPollingRequired)
            {
                cmd.SetRequiresPolling(1)
                    .SetPollingOpCode(FlashModel.PollingRegister)
                    .SetPollingReadyValue(FlashModel.PollingValue)
                    .SetPollingMask(FlashModel.PollingMask);
            }
            else
            {
                cmd.SetRequiresPolling(0);
            }
            SendRawCommand(cmd);
            // Zero means "use the default", so WriteRegister waits CmdTimeout. Erase passes the
            // model's block erase timeout instead.
            if (cmdTimeout == 0)
            {
                Wait4Cmd(CmdTimeout);
                return;
            }
            Wait4Cmd(cmdTimeout);
        }

        private void SetAddressMode()
        {
            // Nothing is sent while the two modes match. A change to AddressByteMode takes effect
            // at the next read, erase or program. ChipErase, SendCommand and WriteRegister do not
            // apply it.
            if (AddressByteMode != flashAdrByteMode)
            {
                switch (AddressByteMode)
                {
                    case AddressMode._3_BYTE:
                        SendRawCommand(FlashModel.Exit4ByteAddressCmdCode, false, false);
                        AddressByteMode = AddressMode._3_BYTE;
                        flashAdrByteMode = AddressMode._3_BYTE;
                        break;
                    case AddressMode._4_BYTE:
                        // Write enable is sent just before the enter-4-byte command, while leaving
                        // 4-byte mode uses the exit command alone.
                        SendRawCommand(FlashModel.WriteEnableCmdCode, false, false);
                        SendRawCommand(FlashModel.Enter4ByteAddressCmdCode, false, false);
                        AddressByteMode = AddressMode._4_BYTE;
                        flashAdrByteMode = AddressMode._4_BYTE;
                        break;
                }
            }
        }

        private byte[] GetFileData(string pathToFile, int fileOffset, int byteCount)
        {
            byte[] fileData;
            try
            {
                // The whole file is read into memory even when only a slice is used. Any read
                // failure becomes a LansavexException naming the path.
                fileData = File.ReadAllBytes(pathToFile);
            }
            catch
            {
                throw new LansavexException("Can't open or access file: " + pathToFile);
            }
            int count = byteCount;
            // byteCount 0 takes the count as the full file length. For example, a 100-byte file
            // with offset 0 yields all 100 bytes.
            if (byteCount == 0)
            {
                count = fileData.Length;
            }
            // The slice must lie inside the file. For example, offset 16 with count 100 on a
            // 100-byte file throws, because 116 exceeds 100.
            if (fileData.Length < fileOffset + count)
            {
                throw new LansavexException("Flash image file size (" + fileData.Length + " bytes) is smaller than specified byte count (" +
                    byteCount + ") with respect to file offset (" + fileOffset + ")");
            }
            byte[] data = new byte[count];
            Buffer.BlockCopy(fileData, fileOffset, data, 0, count);
            return data;
        }

        private void SendRawCommand(SpiFlashCmdBuilder cmdBuilder)
        {
            uint[] rawCmd = cmdBuilder.BuildRawCmd();
            // Every flash operation passes through here as eight words sent with
            // SendCommandOpCode.
            _provider.InvokeSendCommandData(lansavexHost, GetInstrumentIndexByResolvedLocation(flashLocator), SendCommandOpCode, rawCmd.Length, rawCmd, null);
        }

        private uint CalculateCRC(byte[] data)
        {
            // Table-driven reflected CRC-32 starting from 0xFFFFFFFF. reverse_crc then inverts it
            // and swaps its byte order. For example, data whose standard CRC-32 is 0x11223344
            // yields 0x44332211.
            return CRC32.reverse_crc(CRC32.rc_crc32(uint.MaxValue, data));
        }

        public int BaudRateDivider
        {
            // The public value is the stored value plus one. The default stored 0 reads as 1.
            get { return (int)(_baudRateDivider + 1); }
            set
            {
                // Accepts 1 to 16, so the stored value 0 to 15 fits the 4-bit baud field at bits
                // 13 to 16.
                if ((value > 16) || (value == 0))
                {
                    throw new LansavexException(string.Format("SPI flash baud rate divider value {0} is out of range. Select a value between 1 and 16", value));
                }
                // For example, setting 4 stores 3. Commands that raise the baud to at least 4
                // would then send 4.
                _baudRateDivider = (uint)(value - 1);
            }
        }

        /// <summary>
        /// Defaults to CRC, the enum's zero value.
        /// </summary>
        public VerificationStyle VerificationMethod { get; set; }

        public ReadMode ReadDataMode { get; set; }

        public WriteMode WriteDataMode { get; set; }

        /// <summary>
        /// The requested address width. SetAddressMode compares it with flashAdrByteMode and sends
        /// the chip commands when they differ.
        /// </summary>
        public AddressMode AddressByteMode { get; set; }

        /// <summary>
        /// Must be assigned before Initialize. It supplies every opcode, timeout, page size and
        /// polling setting used here.
        /// </summary>
        public ISpiFlashModel FlashModel { get; set; }

        /// <summary>
        /// Fluent builder. Each setter stores its value unchecked and returns the same instance,
        /// and fields that are never set stay 0.
        /// </summary>
        internal class SpiFlashCmdBuilder
        {
            private uint bufNum_ = 0;
            private uint isAbort_ = 0;
            private uint opCode_ = 0;
            private uint isReadCmd_ = 0;
            private uint isDataAccess_ = 0;
            private uint is4ByteAddress_ = 0;
            private uint dataLineNum_ = 0;
            private uint baudRate_ = 0;
            private uint dummyCycles_ = 0;
            private uint delayCycles_ = 0;
            private uint requiresPolling_ = 0;
            private uint requiresWren_ = 0;
            private uint flashAddress_ = 0;
            private uint byteCnt_ = 0;
            private uint pollingOpCode_ = 0;
            private uint pollingMask_ = 0;
            private uint pollingReadyVal_ = 0;
            private uint cmdCount_ = 0;
            private uint flashAddressIncrement_ = 0;
            private uint crcValue_ = 0;
            private uint addressFormat_ = 0;

            public SpiFlashCmdBuilder SetBufNum(uint bufNum)
            {
                this.bufNum_ = bufNum;
                return this;
            }

            public SpiFlashCmdBuilder SetOpCode(uint opCode)
            {
                this.opCode_ = opCode;
                return this;
            }

            public SpiFlashCmdBuilder SetIsReadCmd(uint isReadCmd)
            {
                this.isReadCmd_ = isReadCmd;
                return this;
            }

            public SpiFlashCmdBuilder SetIsDataAccess(uint isDataAccess)
            {
                this.isDataAccess_ = isDataAccess;
                return this;
            }

            public SpiFlashCmdBuilder SetIs4ByteAddress(uint is4ByteAddress)
            {
                this.is4ByteAddress_ = is4ByteAddress;
                return this;
            }

            public SpiFlashCmdBuilder SetDataLineNum(uint dataLineNum)
            {
                this.dataLineNum_ = dataLineNum;
                return this;
            }

            public SpiFlashCmdBuilder SetBaudRate(uint baudRate)
            {
                this.baudRate_ = baudRate;
                return this;
            }

            public SpiFlashCmdBuilder SetDummyCycles(uint dummyCycles)
            {
                this.dummyCycles_ = dummyCycles;
                return this;
            }

            public SpiFlashCmdBuilder SetDelayCycles(uint delayCycles)
            {
                this.delayCycles_ = delayCycles;
                return this;
            }

            public SpiFlashCmdBuilder SetRequiresPolling(uint requiresPolling)
            {
                this.requiresPolling_ = requiresPolling;
                return this;
            }

            public SpiFlashCmdBuilder SetRequiresWren(uint requiresWren)
            {
                this.requiresWren_ = requiresWren;
                return this;
            }

            public SpiFlashCmdBuilder SetFlashAddress(uint flashAddress)
            {
                this.flashAddress_ = flashAddress;
                return this;
            }

            public SpiFlashCmdBuilder SetByteCnt(uint byteCnt)
            {
                this.byteCnt_ = byteCnt;
                return this;
            }

            public SpiFlashCmdBuilder SetPollingOpCode(uint pollingOpCode)
            {
                this.pollingOpCode_ = pollingOpCode;
                return this;
            }

            public SpiFlashCmdBuilder SetPollingMask(uint pollingMask)
            {
                this.pollingMask_ = pollingMask;
                return this;
            }

            public SpiFlashCmdBuilder SetPollingReadyValue(uint pollingReadyVal)
            {
                this.pollingReadyVal_ = pollingReadyVal;
                return this;
            }

            public SpiFlashCmdBuilder SetCmdCount(uint cmdCount)
            {
                this.cmdCount_ = cmdCount;
                return this;
            }

            public SpiFlashCmdBuilder SetFlashAddressIncrement(uint flashAddressIncrement)
            {
                this.flashAddressIncrement_ = flashAddressIncrement;
                return this;
            }

            public SpiFlashCmdBuilder SetCrcValue(uint crcValue)
            {
                this.crcValue_ = crcValue;
                return this;
            }

            public SpiFlashCmdBuilder SetAddressFormat(uint addressFormat)
            {
                this.addressFormat_ = addressFormat;
                return this;
            }

            public SpiFlashCmdBuilder SetAbort(uint isAbort)
            {
                this.isAbort_ = isAbort;
                return this;
            }

            /// <summary>
            /// Word 0 has bit 0 always set, the buffer number at bit 1 and abort at bit 2. Word 1
            /// holds the opcode in bits 0 to 7, then read at 8, data access at 9, 4-byte address at
            /// 10, data lines at 11 to 12, baud at 13 to 16, dummy cycles at 17 to 22, delay at 23
            /// to 25, polling at 26, write enable at 27 and address format from 28. No field is
            /// masked, so an oversized value spills into the next field.
            /// </summary>
            public uint[] BuildRawCmd()
            {
                uint[] value = new uint[8];
                value[0] = 0x01U;
                value[0] |= (bufNum_ << 1);
                value[0] |= (isAbort_ << 2);
                value[1] = opCode_;
                value[1] |= (isReadCmd_ << 8);
                value[1] |= (isDataAccess_ << 9);
                value[1] |= (is4ByteAddress_ << 10);
                value[1] |= (dataLineNum_ << 11);
                value[1] |= (baudRate_ << 13);
                value[1] |= (dummyCycles_ << 17);
                value[1] |= (delayCycles_ << 23);
                value[1] |= (requiresPolling_ << 26);
                value[1] |= (requiresWren_ << 27);
                value[1] |= (addressFormat_ << 28);
                value[2] = flashAddress_;
                value[3] = byteCnt_;
                // Word 4 packs the polling opcode in bits 0 to 7, the mask in bits 8 to 15 and the
                // ready value from bit 16.
                value[4] = pollingOpCode_;
                value[4] |= (pollingMask_ << 8);
                value[4] |= (pollingReadyVal_ << 16);
                // Words 5 to 7 hold the repeat count, the address step between repeats and the
                // expected CRC.
                value[5] = cmdCount_;
                value[6] = flashAddressIncrement_;
                value[7] = crcValue_;
                return value;
            }
        }

        /// <summary>
        /// Mirrors the four words returned by ReadStatusOpCode. CrcMatched keeps only bit 0 of its
        /// word.
        /// </summary>
        internal class SpiFlashProgrammerStatus
        {
            public uint ReadyVal { get; set; }
            public uint CrcMatched { get; set; }
            public uint CrcVal { get; set; }
            public uint ByteCnt { get; set; }
        }

        internal class CRC32
        {

            /// <summary>
            /// The table is filled lazily on the first rc_crc32 call, and hasTable prevents it
            /// being rebuilt.
            /// </summary>
            static uint[] table = new uint[256];
            static bool hasTable = false;

            static void tableCalc()
            {
                uint tmp;
                for (uint i = 0; i < 256; i++)
                {
                    tmp = i;
                    // Eight shift-and-xor steps with the reflected polynomial 0xEDB88320 give the
                    // table entry for byte i.
                    for (uint bit = 0; bit < 8; bit++)
                    {
                        if ((tmp & 1) == 1)
                        {
                            tmp = tmp >> 1;
                            tmp = tmp ^ 0xEDB88320;
                        }
                        else
                        {
                            tmp = tmp >> 1;
                        }

                    }
                    table[i] = tmp;
                }
                hasTable = true;
            }

            /// <summary>
            /// Takes the running CRC as input, so a CRC can be continued across several buffers.
            /// The result is neither inverted nor byte-swapped; reverse_crc does that.
            /// </summary>
            public static uint rc_crc32(uint crc, byte[] buf)
            {
                if (!hasTable) tableCalc();
                byte data;
                for (int i = 0; i < buf.Length; i++)
                {
                    data = (byte)buf[i];
                    crc = (crc >> 8) ^ table[((crc & 0xff) ^ data)];
                }
                return crc;
            }

            public static uint reverse_crc(uint crc)
            {
                // The four masks pick bytes 0 to 3 and swap their order, and the complement
                // supplies the final CRC-32 inversion.
                return ~(((255 & crc) << 24) | ((65280 & crc) << 8) | ((16711680 & crc) >> 8) | ((4278190080 & crc) >> 24));
            }
        }
    }
}
