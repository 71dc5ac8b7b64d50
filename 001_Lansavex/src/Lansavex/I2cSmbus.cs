using System;
using System.Collections.Generic;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Provides access to LANSAVEX/SI I2C/SMBus instrumentation.
    /// </summary>
    public class I2cSmbus : LansavexSiInstrument
    {
        private readonly II2cSmbusProvider _provider;
        private readonly LansavexInstrument.LansavexHost _lansavexHost;
        private readonly Testbus.InstrumentLocator _i2cLocator;

        /// <summary>
        /// The same feature name is used both to initialize and to resolve the instrument location.
        /// </summary>
        private const string _i2cSmbusFeatures = "I2C";
        private int _slaveAddress;
        /// <summary>
        /// This is false until an address is supplied, and commands without their own address throw
        /// while it stays false.
        /// </summary>
        private bool _slaveAdressIsSet;
        /// <summary>
        /// This stays null until Initialize succeeds. Every public operation checks it first.
        /// </summary>
        private Info _info = null;

        /// <summary>
        /// Equals 0x7800. It marks the 11110 header bits of a 10-bit address that is held as header
        /// byte plus second byte.
        /// </summary>
        private const int _adress10BitSizeMask = 0b11110 << 10;

        // dig into weep.i2c_smbus.sequence_...._done interface for exact semantic of status...

        private const int _statusNoError = 0;
        /// <summary>
        /// The low byte of a sequence status holds the error code.
        /// </summary>
        private const int _statusErrorCodeMask = 0xFF;
        private const int _statusArbitrationLost = 0b100000;
        private const int _statusAckWasNotReceived = 0b10000000;
        /// <summary>
        /// The command number sits above bit 16 of the status. The same value also serves as the
        /// 16-bit register width.
        /// </summary>
        private const int _statusDataOffset = 16;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Lansavex.I2cSmbus"/> class.
        /// </summary>
        /// <param name="testbus">Testbus.</param>
        /// <param name="location">Location (see <see cref="Lansavex.Testbus.GetInstrumentLocator"/>).</param>
        /// <param name="slaveAddress"> set the slave I2C/SMBus address that should be used for next commands</param>
        public I2cSmbus(Testbus testbus, string location, int slaveAddress)
            : this(new I2cSmbusProvider(), testbus, location)
        {
            // Going through the property validates the address and throws on an out-of-range
            // value.
            SlaveAddress = slaveAddress;
            _slaveAdressIsSet = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Lansavex.I2cSmbus"/> class.
        /// Slave address is not set - must be explicitly set later or by passing <see cref="Lansavex.I2cSmbus.Command"/> class object.
        /// </summary>
        /// <param name="testbus">Testbus.</param>
        /// <param name="location">Location (see <see cref="Lansavex.Testbus.GetInstrumentLocator"/>).</param>
        public I2cSmbus(Testbus testbus, string location)
            : this(new I2cSmbusProvider(), testbus, location)
        {
            // Commands without their own slave address will throw until SlaveAddress is set.
            _slaveAdressIsSet = false;
        }

        internal I2cSmbus(II2cSmbusProvider provider, Testbus testbus, string location)
            : base(testbus)
        {
            _provider = provider;
            _lansavexHost = GetLansavexHostByFullLocation(location);
            _i2cLocator = Testbus.GetInstrumentLocator(location);
        }

        internal I2cSmbus(II2cSmbusProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string location)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
            _lansavexHost = GetLansavexHostByFullLocation(location);
            _i2cLocator = Testbus.GetInstrumentLocator(location);
        }

        private readonly int _adr8RegSize = Constants.DefaultI2C10BitAddressRegSize;
        /// <summary>
        /// 32511 is 0x7EFF, the highest value accepted before the 10-bit header check.
        /// </summary>
        private readonly int _max10BitAddress = 32511;
        private int _adrRegSize = Constants.DefaultI2CAddressRegSize;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>True if bus is free after the initialization, otherwise - false.</returns>
        /// <param name="baudRateKhz">Baud rate in kHz (set to 100 kHz by default).</param>
        public bool Initialize(int baudRateKhz = 100)
        {
            // This must run first, since SetBaudRate and IsBusAvailable throw until _info exists.
            InitializeI2cSmbusInstrument();
            SetBaudRate(baudRateKhz);

            // Returns whether the bus is free after the baud rate change. It does not report
            // whether that change succeeded.
            return IsBusAvailable();
        }

        /// <summary>
        /// Sets the baud rate.
        /// </summary>
        /// <param name="baudRateKhz">Baud rate in kHz.</param>
        public void SetBaudRate(int baudRateKhz)
        {
            CheckInitialized();
            // The rate is passed in kHz unchanged, with no range check here.
            _provider.InvokeI2cSmbusSetBaudRate(_lansavexHost, _info._instrumentIndex, baudRateKhz);
        }

        /// <summary>
        /// Writes one byte without adding register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="data">Data.</param>
        public bool WriteByte(int data)
        {
            CheckInitialized();
            return WriteBytes(regAddress: -1, size: 1, regData: new[] { data });
        }

        /// <summary>
        /// Writes one byte to given register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="regAddress">Device register Address.</param>
        /// <param name="regData">Register data.</param>
        public bool WriteByte(int regAddress, int regData)
        {
            CheckInitialized();
            ValidateRegAddress(regAddress);
            return WriteBytes(regAddress: regAddress, size: 1, regData: new[] { regData });
        }

        /// <summary>
        /// Writes burst data to given register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="regAddress">Device register Address.</param>
        /// <param name="regData">Register data.</param>
        public bool WriteBurst(int regAddress, int[] regData)
        {
            CheckInitialized();
            ValidateRegAddress(regAddress);
            return WriteBytes(regAddress: regAddress, size: regData.Length, regData: regData);
        }

        /// <summary>
        /// Reads one byte from given register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="regAddress">Register address.</param>
        /// <param name="regData">Register data.</param>
        public bool ReadByte(int regAddress, out int regData)
        {
            CheckInitialized();
            ValidateRegAddress(regAddress);
            bool success = ReadBytes(regAddress, 1, out int[] result);
            // A failed read also yields 0, so only the return value tells a real zero from a
            // failure.
            regData = success ? result.First() : 0;
            return success;
        }

        /// <summary>
        /// Reads one byte without adding register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="data">Register data.</param>
        public bool ReadByte(out int data)
        {
            CheckInitialized();
            bool success = ReadBytes(regAddress: -1, size: 1, regData: out int[] result);
            // result is the array created by Command.Read and filled by ExecuteCommands, which
            // holds one byte here.
            data = success ? result.First() : 0;
            return success;
        }

        /// <summary>
        /// Reads burst data from given register address.
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="regAddress">Register address.</param>
        /// <param name="size">Number of bytes to read.</param>
        /// <param name="regData">Register "size" bytes of data.</param>
        public bool ReadBurst(int regAddress, int size, out int[] regData)
        {
            CheckInitialized();
            ValidateRegAddress(regAddress);
            return ReadBytes(regAddress: regAddress, size: size, regData: out regData);
        }

        /// <summary>
        /// Executes multiple write register commands in one sequence (non-blocking).
        /// </summary>
        /// <returns>Status structure.</returns>
        /// <param name="commands">Write register commands.</param>
        public CommandsStatus ExecuteWriteRegCommands(RegWriteCommand[] commands)
        {
            CheckInitialized();

            // The sequence must start empty, because the read-data calls below address commands by
            // their position in this call only.
            ResetCmdSequence();

            foreach (var cmd in commands)
            {
                ValidateRegAddress(cmd._regAddr);
                AddI2cCommand(Command.Write(SplitRegAddr(cmd._regAddr).Concat(cmd._data).ToArray()));
            }

            // Errors are reported through the returned status, not by exceptions.
            _provider.InvokeI2cSmbusExecuteCmdSequence(_lansavexHost, _info._instrumentIndex, out int status);
            // Status is read before read data, otherwise status will be overwritten.
            // See ICSG-1645.
            return GetStatus(status);
        }

        /// <summary>
        /// Executes multiple read register commands in one sequence (non-blocking).
        /// </summary>
        /// <returns>Status structure.</returns>
        /// <param name="regCommands">Read register commands.</param>
        public CommandsStatus ExecuteReadRegCommands(RegReadCommand[] regCommands)
        {
            CheckInitialized();

            ResetCmdSequence();

            foreach (var command in regCommands)
            {
                ValidateRegAddress(command._regAddr);
                AddI2cCommand(Command.Write(SplitRegAddr(command._regAddr)));
                AddI2cCommand(Command.ReadInternal(ref command._data));
            }

            _provider.InvokeI2cSmbusExecuteCmdSequence(_lansavexHost, _info._instrumentIndex, out int status);

            var executionStatus = GetStatus(status);
            // On any error no read data is fetched, so the caller's read arrays are not filled.
            if (executionStatus.Status != CommandsStatus.Error.OK)
            {
                return executionStatus;
            }

            for (var cmdIndex = 0; cmdIndex < regCommands.Length; cmdIndex++)
            {
                // Each register command appended two entries to the sequence, a write of the
                // address and then the read, so reads sit at the odd slots. For example, the third
                // command (index 2) reads slot 5.
                var readCommandIndex = cmdIndex * 2 + 1;

                var expectedRxCount = regCommands[cmdIndex]._data.Length;
                var actualRxBuf = new byte[expectedRxCount];

                _provider.InvokeI2cSmbusGetReadData(_lansavexHost, _info._instrumentIndex, readCommandIndex, out int actualRxCount, actualRxBuf);

                // A short or long reply throws instead of returning a status, after the bus
                // transfer has already completed.
                if (actualRxCount != expectedRxCount)
                {
                    throw new LansavexException("I2C/SMBus command expected data size mismatch, expected: " + expectedRxCount + " got: " + actualRxCount);
                }

                // Array.Copy widens each byte to int and writes into the array the caller got from
                // RegReadCommand. On an early error return these arrays keep their previous
                // contents.
                Array.Copy(actualRxBuf, regCommands[cmdIndex]._data, expectedRxCount);
            }

            return executionStatus;
        }

        /// <summary>
        /// Scans the bus for I2C slaves.
        /// 
        /// Warning! Sending a slave address to a bus is essentially a write operation.
        /// This can have unexpected effects on slaves, e.g.setting device to sleep mode
        /// or resetting it.
        /// </summary>
        /// <returns>Number of found slaves.</returns>
        public int Scan()
        {
            CheckInitialized();
            // The scan result shares the read buffer size. Element 0 holds the count and flag, and
            // elements 1 to count hold addresses.
            var slaveRxBuf = new int[_info._maxCmdReadSize];
            _provider.InvokeI2cSmbusScanBus(_lansavexHost, _info._instrumentIndex, slaveRxBuf);

            // first byte contains an amount of detected slaves
            const int bufferOverflowedMask = 1 << 27; // (sizeof(uint32_t) * BITS_IN_ONE_BYTE - 5)
            // Clearing the overflow flag leaves only the slave count. For example, 0x08000003
            // gives 3 slaves with the overflow flag set.
            int bufferOverFlowFreeMask = ~bufferOverflowedMask;
            int slaveNumber = slaveRxBuf[0] & bufferOverFlowFreeMask;
            ReportInfo("Found " + slaveNumber + " I2C slaves");

            if ((slaveRxBuf[0] & bufferOverflowedMask) == bufferOverflowedMask)
            {
                ReportError("Not all slaves were found because IP buffer was overflown");
            }

            for (int slaveIndex = 0; slaveIndex < slaveNumber; slaveIndex++)
            {
                // ToString("X") yields hex without a prefix, so "0x" is added in the message.
                string address = slaveRxBuf[slaveIndex + 1].ToString("X");
                ReportInfo("Found slave with address = 0x" + address);
            }

            return slaveNumber;
        }

        /// <summary>
        /// Executes multiple commands in one sequence (non-blocking).
        /// </summary>
        /// <returns>True if transfer was successful, false otherwise.</returns>
        /// <param name="commands">Collection of commands.</param>
        public CommandsStatus ExecuteCommands(Command[] commands)
        {
            CheckInitialized();

            ResetCmdSequence();
            // Copy tx data to ips
            foreach (Command cmd in commands)
            {
                AddI2cCommand(cmd);
            }

            _provider.InvokeI2cSmbusExecuteCmdSequence(_lansavexHost, _info._instrumentIndex, out int status);

            // Need to read status before reading out read data, otherwise status will be overwritten!
            var executionStatus = GetStatus(status);

            if (executionStatus.Status != CommandsStatus.Error.OK)
            {
                return executionStatus;
            }

            // Copy read commands data
            for (var cmdIndex = 0; cmdIndex < commands.Length; cmdIndex++)
            {
                // Only READ entries fetch data, but cmdIndex still counts every command, because
                // the sequence slot equals the position in the array.
                if (commands[cmdIndex].rw == Command.OpType.READ)
                {
                    int expectedRxCount = commands[cmdIndex].data.Length;
                    byte[] actualRxBuf = new byte[expectedRxCount];

                    _provider.InvokeI2cSmbusGetReadData(_lansavexHost, _info._instrumentIndex, cmdIndex, out int actualRxCount, actualRxBuf);

                    if (actualRxCount != expectedRxCount)
                    {
                        throw new LansavexException("I2C/SMBus command expected data size mismatch, expected: " + expectedRxCount + " got: " + actualRxCount);
                    }

                    for (var i = 0; i < actualRxBuf.Length; i++)
                    {
                        // This fills the array that Command.Read or the Command constructor handed
                        // out through its out parameter. Callers see results there only when the
                        // status is OK.
                        commands[cmdIndex].data[i] = actualRxBuf[i];
                    }
                }
            }

            return executionStatus;
        }

        /// <summary>
        /// Gets the status of the I2C bus.
        /// </summary>
        /// <returns>True if bus is available, otherwise - false.</returns>
        public bool IsBusAvailable()
        {
            CheckInitialized();

            _provider.InvokeI2cSmbusCheckBusStatus(_lansavexHost, _info._instrumentIndex, out int status);
            // Any nonzero status counts as busy.
            return status == 0;
        }

        /// <summary>
        /// Recovers stuck I2C bus.
        /// </summary>
        public void Recover()
        {
            CheckInitialized();
            _provider.InvokeI2cSmbusRecover(_lansavexHost, _info._instrumentIndex);
        }

        /// <summary>
        /// Gets the maximum data length for write with padding.
        /// 
        /// If address is used, 
        /// then next amount of command bytes is returned: command buffer size - 4 bytes.
        /// 
        /// If command is write-only and address is not used, 
        /// then next amount of command bytes is returned: command buffer size.
        /// </summary>
        /// <returns>Maximum write data length.</returns>
        public int GetMaxWriteDataSize()
        {
            CheckInitialized();
            return _info._maxCmdWriteSize;
        }

        /// <summary>
        /// Gets the maximum data length for read.
        /// 
        /// If read only command is used, then next amount of command bytes is returned: command buffer size.
        /// Otherwise, next amount of command bytes is returned: command buffer size - 1.
        /// </summary>
        /// <returns>Maximum read data length.</returns>
        public int GetMaxReadDataSize()
        {
            CheckInitialized();
            return _info._maxCmdReadSize;
        }

        /// <summary>
        /// Gets or sets the register address Size in bits.
        /// 
        /// Default value is Constants.DefaultI2CAddressRegSize. Allowed values: 8, 16, 24, 32 or -1 (instead of none).
        /// </summary>
        /// <value>Address Register Size.</value>
        public int AddressRegSize
        {
            get
            {
                return _adrRegSize;
            }

            set
            {
                // An invalid width throws and the current width is kept.
                ValidateRegAddressSize(value);
                _adrRegSize = value;
            }
        }

        /// <summary>
        /// Gets the Slave I2C/SMBus address.
        /// </summary>
        /// <value>The Slave I2C/SMBus address.</value>
        public int SlaveAddress
        {
            get
            {
                return _slaveAddress;
            }

            set
            {
                // Validation runs before the assignment, so a rejected address leaves the previous
                // one and the flag untouched.
                ValidateSlaveAddress(value);
                _slaveAddress = value;
                _slaveAdressIsSet = true;
            }
        }

        private void CheckInitialized()
        {
            if (_info == null)
            {
                throw new LansavexException("I2C/SMBus instrument is not initialized!");
            }
        }

        private bool WriteBytes(int regAddress, int size, int[] regData)
        {
            CommandsStatus status;

            // -1 means no register address. Only WriteByte(int) and ReadByte(out int) pass it, and
            // they skip ValidateRegAddress.
            if (regAddress == -1)
            {
                status = ExecuteCommands(new Command[] { Command.Write(regData) });
            }
            else
            {
                var regaddrBytes = SplitRegAddr(regAddress);

                // The address bytes precede the data in one write. For example, 16-bit 0x1234 with
                // data {0xAB} sends {0x12, 0x34, 0xAB}.
                var regDataWithAddr = new int[regaddrBytes.Length + regData.Length];
                regaddrBytes.CopyTo(regDataWithAddr, 0);
                regData.CopyTo(regDataWithAddr, regaddrBytes.Length);

                status = ExecuteCommands(new Command[] { Command.Write(regDataWithAddr) });
            }

            return status.Status == CommandsStatus.Error.OK;
        }

        private bool ReadBytes(int regAddress, int size, out int[] regData)
        {
            CommandsStatus status;

            if (regAddress == -1)
            {
                status = ExecuteCommands(new Command[]
                {
                    Command.Read(size, out regData)
                });
            }
            else
            {
                var regaddrBytes = SplitRegAddr(regAddress);

                // Both factory commands carry a stop, so the address write ends with a stop before
                // the read begins.
                status = ExecuteCommands(new Command[]
                {
                    Command.Write(regaddrBytes),
                    Command.Read(size, out regData)
                });
            }

            return status.Status == CommandsStatus.Error.OK;
        }

        // Slave address and stops are loaded in FIFO till first read command is inserted.
        // READ command triggers ip core to execute commands.
        private void ResetCmdSequence()
        {
            CheckInitialized();
            _provider.InvokeI2cSmbusResetCmdSequence(_lansavexHost, _info._instrumentIndex);
        }

        private CommandsStatus GetStatus(int status)
        {
            CommandsStatus executionStatus = new CommandsStatus();

            // Only the low 8 bits are compared, and each test is an exact match. A code with
            // several error bits set, e.g. 0xA0, falls through to UNKNOWN_ERROR.
            if ((status & _statusErrorCodeMask) == _statusArbitrationLost)
            {
                executionStatus.Status = CommandsStatus.Error.ARBITRATION_FAIL;
            }
            else if ((status & _statusErrorCodeMask) == _statusAckWasNotReceived)
            {
                executionStatus.Status = CommandsStatus.Error.ACK_FAIL;
            }
            else if ((status & _statusErrorCodeMask) == _statusNoError)
            {
                executionStatus.Status = CommandsStatus.Error.OK;
            }
            else
            {
                executionStatus.Status = CommandsStatus.Error.UNKNOWN_ERROR;
            }

            // The bits above 16 carry the command number. For example, status 0x00030080 gives
            // ACK_FAIL with CmdNumber 3.
            executionStatus.CmdNumber = status >> _statusDataOffset;

            return executionStatus;
        }

        private void InitializeI2cSmbusInstrument()
        {
            InitializeLansavexSiInstrument(_i2cSmbusFeatures, _i2cLocator);
            // The location must be resolved before GetInstrumentIndexByResolvedLocation is called
            // below.
            ResolveInstrumentLocation(_i2cSmbusFeatures, _i2cLocator);

            _provider.InvokeI2cSmbusQueryInfo(_lansavexHost, GetInstrumentIndexByResolvedLocation(_i2cLocator), out int bufferSize);

            // _info is assigned last, so CheckInitialized keeps failing if any earlier step
            // throws.
            _info = new Info
            {
                _instrumentIndex = GetInstrumentIndexByResolvedLocation(_i2cLocator),
                _maxCmdWriteSize = bufferSize - 4,
                _maxCmdReadSize = bufferSize,
            };
        }

        private void AddI2cCommand(Command cmd)
        {
            // Each command is checked against the limits on its own size.
            if (!IsCmdFitsBuffer(cmd))
            {
                throw new LansavexException("Too many i2c/smbus commands: command doesn't fit internal buffer");
            }

            // Initialize slave address if required.
            if (!cmd.IsSlaveAddressSet())
            {
                // A command carrying its own address (0 or above) can run even when no instance
                // address was ever set.
                if (!_slaveAdressIsSet)
                {
                    throw new LansavexException("I2C/SMBus slave address is not set");
                }

                // This writes the instance address into the caller's Command object. The object
                // keeps that address if it is executed again later.
                cmd.SlaveAddress = SlaveAddress;
            }

            if (cmd.rw == Command.OpType.WRITE)
            {
                // Each int is cast to byte, so only its low 8 bits are sent, e.g. 0x1FF goes out
                // as 0xFF.
                var txData = cmd.data.Select(i => (byte)i).ToArray();
                if (cmd.StopRequired)
                {
                    if (cmd.PollingRequired)
                    {
                        _provider.InvokeI2cSmbusAppendWriteWithStopPollingCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, txData);
                    }
                    else
                    {
                        _provider.InvokeI2cSmbusAppendWriteWithStopCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, txData);
                    }
                }
                else
                {
                    if (cmd.PollingRequired)
                    {
                        _provider.InvokeI2cSmbusAppendWriteNoStopPollingCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, txData);
                    }
                    else
                    {
                        _provider.InvokeI2cSmbusAppendWriteNoStopCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, txData);
                    }
                }
            }
            else
            {
                if (cmd.StopRequired)
                {
                    if (cmd.PollingRequired)
                    {
                        _provider.InvokeI2cSmbusAppendReadWithStopPollingCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, cmd.data.Length);
                    }
                    else
                    {
                        _provider.InvokeI2cSmbusAppendReadWithStopCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, cmd.data.Length);
                    }
                }
                else
                {
                    if (cmd.PollingRequired)
                    {
                        _provider.InvokeI2cSmbusAppendReadNoStopPollingCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, cmd.data.Length);
                    }
                    else
                    {
                        _provider.InvokeI2cSmbusAppendReadNoStopCmd(_lansavexHost, _info._instrumentIndex, cmd.SlaveAddress, cmd.data.Length);
                    }
                }
            }
        }

        private void ValidateSlaveAddress(int i2cAddress)
        {
            /* The assignment of 10-bit I2C addresses is based on the general call address
               and three additional special address blocks, one of which is the 10-bit addressing
               header. The header is 11110XXX, where XXX are the two most significant bits of
               the complete 10-bit address. A 10-bit I2C address is, for example, made up as
               follows.
               Address byte :
               1     1     1     1     0     A   A   A     R/W ACK
               Second address byte :
               A   A   A    A    A   A   A   A    ACK
               Where the bits denoted with ‘A’ are the 10 address bits: “AAAAAAAAAA”. */

            if ((i2cAddress < 0) || (i2cAddress > _max10BitAddress))
            {
                throw new LansavexException("I2C/SMBus slave address is incorrect: " + i2cAddress);
            }

            // Values below 2 to the power _adr8RegSize are treated as short addresses and skip the
            // header check.
            if (i2cAddress < Math.Pow(2, _adr8RegSize))
            {
                // asserted that it is not 10 bit address
                return;
            }

            // Above the short-address range, bits 14 to 10 must be exactly 11110 (mask 0b11110 <<
            // 10 = 0x7800 = 30720). For example, 0x7A12 passes because 0x7A12 & 0x7800 == 0x7800.
            if ((i2cAddress & _adress10BitSizeMask) != _adress10BitSizeMask)
            {
                throw new LansavexException("I2C/SMBus slave address does not comply with 10-bit I2C address specification: " + i2cAddress);
            }
        }

        private void ValidateRegAddressSize(int regAddressSize)
        {
            // _statusArbitrationLost equals 32 and _statusDataOffset equals 16, so these
            // comparisons accept the 32 and 16 bit widths. Changing either status constant changes
            // which widths are accepted.
            if (regAddressSize != _statusArbitrationLost // 32
                && regAddressSize != 24
                && regAddressSize != 8
                && regAddressSize != _statusDataOffset // 16
                && regAddressSize != -1)
            {
                throw new LansavexException("I2C/SMBus register address width is incorrect: " + regAddressSize + ". Valid sizes are 8, 16, 24, 32 or -1 (do not use register address)");
            }
        }

        private void ValidateRegAddress(int regAddress)
        {
            if (regAddress < 0)
            {
                throw new LansavexException("I2C/SMBus register address is invalid: " + regAddress);
            }

            // The 32-bit width skips the mask because a C# int shift uses only the low five bits
            // of the count, so 1 << 32 equals 1 and the mask would be 0, rejecting every address
            // except 0.
            if (AddressRegSize == _statusArbitrationLost)
            {
                return; // full range allowed
            }

            // For the other widths the mask is the largest register address allowed, e.g. 16 gives
            // 0xFFFF and 24 gives 0xFFFFFF. With a width of -1 the shift count becomes 31, so the
            // mask is int.MaxValue and every non-negative address passes here.
            int mask = (1 << AddressRegSize) - 1;

            if ((regAddress > mask))
            {
                throw new LansavexException("I2C/SMBus register address is too large for given address size (" + AddressRegSize + "): 0x" + regAddress.ToString("X"));
            }
        }

        private int[] SplitRegAddr(int regAddress)
        {
            switch (_adrRegSize)
            {
                // Address bytes go most significant first. For example, 16-bit 0x1234 gives {0x12,
                // 0x34}, and 24-bit 0x123456 gives {0x12, 0x34, 0x56}.
                case 8: // 8 bits
                    return new[] { regAddress };
                case _statusDataOffset: // 16 bits
                    return new[] { _statusErrorCodeMask & (regAddress >> 8), _statusErrorCodeMask & regAddress };
                case 24:
                    return new[] { _statusErrorCodeMask & (regAddress >> _statusDataOffset), _statusErrorCodeMask & (regAddress >> 8), _statusErrorCodeMask & regAddress };
                case _statusArbitrationLost:
                    return new[] { _statusErrorCodeMask & (regAddress >> 24), _statusErrorCodeMask & (regAddress >> _statusDataOffset), _statusErrorCodeMask & (regAddress >> 8), _statusErrorCodeMask & regAddress };
                // A width of -1 also lands here and throws, so every call path that adds a
                // register address needs a real width.
                default:
                    throw new LansavexException("Invalid I2C/SMBus register address size");
            }
        }

        private bool IsCmdFitsBuffer(Command command)
        {
            if (command.rw == Command.OpType.WRITE && command.data.Length > _info._maxCmdWriteSize)
            {
                return false;
            }

            if (command.rw == Command.OpType.READ)
            {
                // A read also needs room for at least one byte of the write buffer for the address
                // phase.
                if (command.data.Length > _info._maxCmdReadSize ||
                    1 > _info._maxCmdWriteSize) // address write
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// I2C command.
        /// </summary>
        public class Command
        {
            /// <summary>
            /// READ is 1, and any non-WRITE command is treated as a read by AddI2cCommand.
            /// </summary>
            internal enum OpType { WRITE = 0, READ };

            internal readonly OpType rw;
            internal int[] data;

            /// <summary>
            /// Gets or sets a value indicating whether the "stop" is generated after this command.
            /// </summary>
            /// <value><c>true</c> if stop is required; otherwise, <c>false</c>.</value>
            public bool StopRequired { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this command is "polling" command.
            /// </summary>
            /// <value><c>true</c> if it is polling command; otherwise, <c>false</c>.</value>
            public bool PollingRequired { get; set; }

            /// <summary>
            /// Gets or sets the Slave I2C/SMBus address for this command.
            /// </summary>
            /// <value>The Slave I2C/SMBus address.</value>
            public int SlaveAddress { get; set; }

            /// <summary>
            /// Determines whether the Slave I2C/SMBus Address for this command is set.
            /// </summary>
            /// <returns><c>true</c> if is set; otherwise <c>false</c>.</returns>
            public bool IsSlaveAddressSet() { return SlaveAddress >= 0; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Lansavex.I2cSmbus.Command"/> class.
            /// </summary>
            /// <param name="slaveAddress">Slave I2C/SMBus address.</param>
            /// <param name="stopRequired">If set to <c>true</c> stop required.</param>
            /// <param name="pollingRequired">If set to <c>true</c> polling required.</param>
            /// <param name="txData">Data to send.</param>
            public Command(int slaveAddress, bool stopRequired, bool pollingRequired, int[] txData)
                : this(OpType.WRITE, slaveAddress, stopRequired, pollingRequired)
            {
                // The array is kept by reference. Changing it before execution changes what is
                // sent.
                data = txData;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Lansavex.I2cSmbus.Command"/> class.
            /// </summary>
            /// <param name="slaveAddress">Slave I2C/SMBus address.</param>
            /// <param name="stopRequired">If set to <c>true</c> stop required.</param>
            /// <param name="pollingRequired">If set to <c>true</c> polling required.</param>
            /// <param name="size">The bytes number to be read.</param>
            /// <param name="rxData">Data to read.</param>
            public Command(int slaveAddress, bool stopRequired, bool pollingRequired, int size, out int[] rxData)
                : this(OpType.READ, slaveAddress, stopRequired, pollingRequired)
            {
                data = new int[size];
                // The caller receives the same array the command stores, which is how read results
                // reach the caller after execution.
                rxData = data;
            }

            /// <summary>
            /// Read data.
            /// </summary>
            /// <param name="size">Amount of bytes to read.</param>
            /// <param name="rxData">Read data.</param>
            public static Command Read(int size, out int[] rxData)
            {
                // Slave address -1 marks the command as unaddressed, so AddI2cCommand substitutes
                // the instance SlaveAddress.
                return new Command(-1, stopRequired: true, pollingRequired: false, size: size, rxData: out rxData);
            }

            /// <summary>
            /// Write data.
            /// </summary>
            /// <param name="txData">the array when index 0 - first transmitted value.</param>
            public static Command Write(int[] txData)
            {
                return new Command(-1, stopRequired: true, pollingRequired: false, txData: txData);
            }

            /// <summary>
            /// Write data without stop.
            /// </summary>
            /// <param name="txData">the array when index 0 - first transmitted value.</param>
            public static Command WriteNoStop(int[] txData)
            {
                return new Command(-1, stopRequired: false, pollingRequired: false, txData: txData);
            }

            Command(OpType opType, int slaveAddress, bool stopRequired, bool pollingRequired)
            {
                this.rw = opType;
                this.SlaveAddress = slaveAddress;
                this.StopRequired = stopRequired;
                this.PollingRequired = pollingRequired;
            }

            /// <summary>
            /// Read data.
            /// </summary>
            /// <param name="rxData">the array when index 0 - first transmitted value.</param>
            internal static Command ReadInternal(ref int[] rxData)
            {
                // data shares the caller's array instead of allocating one, so the RegReadCommand
                // buffer is the one that gets filled.
                return new Command(OpType.READ, -1, stopRequired: true, pollingRequired: false) { data = rxData };
            }
        }

        /// <summary>
        /// Representation of I2C command word in abstract level.
        /// </summary>
        public abstract class RegCommand
        {
            /// <summary>
            /// Subclasses set this address and buffer in their constructors.
            /// ExecuteWriteRegCommands and ExecuteReadRegCommands validate and split it at
            /// execution time.
            /// </summary>
            internal int _regAddr;
            internal int[] _data;

            /// <summary>
            /// Constructor for inheritable classes.
            /// </summary>
            protected RegCommand()
            {
            }
        }

        /// <summary>
        /// Representation of I2C write command word.
        /// </summary>
        public class RegWriteCommand : RegCommand
        {
            /// <summary>
            /// Constructor for write command.
            /// </summary>
            /// <param name="regAddress">Internal slave register address.</param>
            /// <param name="data">Data for write comand.</param>      
            public RegWriteCommand(int regAddress, int[] data) : base()
            {
                _regAddr = regAddress;
                _data = data;
            }
        }

        /// <summary>
        /// Representation of I2C read command word.
        /// </summary>
        public class RegReadCommand : RegCommand
        {
            /// <summary>
            /// Constructor for read command.
            /// </summary>
            /// <param name="regAddress">Internal slave register address.</param>
            /// <param name="readSize">Number of bytes to read.</param>
            /// <param name="data">Data for read comand.</param>
            public RegReadCommand(int regAddress, int readSize, out int[] data) : base()
            {
                _regAddr = regAddress;
                _data = new int[readSize];
                // The out array is the same one later filled by ExecuteReadRegCommands, so
                // readSize fixes the expected reply length.
                data = _data;
            }
        }

        /// <summary>
        /// Use this class to return commands execution result.
        /// </summary>
        public class CommandsStatus
        {
            /// <summary>
            /// Command execution Error status codes.
            /// </summary>
            public enum Error
            {
                /// <summary>
                /// The ok status.
                /// </summary>
                OK = 0x00,

                /// <summary>
                /// The A ACK fail.
                /// </summary>
                ACK_FAIL = 0x01,

                /// <summary>
                /// The ARBITRATION fail.
                /// </summary>
                ARBITRATION_FAIL = 0x02,

                /// <summary>
                /// Unknown error status.
                /// </summary>
                UNKNOWN_ERROR = 0x03
            }

            /// <summary>
            /// Gets or sets the error status if command execution failed.
            /// </summary>
            /// <value>The Error status.</value>
            public Error Status { get; set; }

            /// <summary>
            /// Gets or sets the command number when command failed to execute.
            /// Applicable if command execution failed.
            /// </summary>
            /// <value>The command number.</value>
            public int CmdNumber { get; set; } = 0;
        }

        /// <summary>
        /// Sizes come from the instrument's buffer query and bound every appended command.
        /// </summary>
        private class Info
        {
            internal int _instrumentIndex;

            internal int _maxCmdWriteSize;

            internal int _maxCmdReadSize;
        }
    }
}
