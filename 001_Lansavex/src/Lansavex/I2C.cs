/*
 * Drives an I2C bus by bit-banging two pins (SCL and SDA) through boundary-scan cells on one scan
 * chain. Every bus action is built as a list of cell values, six per step in `_cellList` order,
 * and sent with the instrument provider's scan-chain burst, poll and reset calls. Write and read
 * requests share one sequence: a reset on the first transaction, a start condition with the slave
 * address, optional register-address bytes and then the data bytes. Each byte the device receives
 * is checked for an acknowledge, and each transaction closes with a stop condition. `initDone` is
 * shared across calls, so only the first transaction resets the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Public calls return false when the device does not acknowledge. They throw
    /// `LansavexException` for bad configuration or bad arguments.
    /// </summary>
    public class I2C : Instrument
    {
        /// <summary>
        /// Scan-chain index passed to every provider call. The constructor requires SCL and SDA to
        /// share it.
        /// </summary>
        readonly int _scIdx;
        readonly int _offset;

        readonly Testbus.CellLocation _scl;
        readonly Testbus.CellLocation _sda;
        /// <summary>
        /// Handler read once from the base class and reused for every burst, poll and reset.
        /// </summary>
        readonly IntPtr _scHandler;

        /// <summary>
        /// Fixed order: SCL control, output, input, then SDA control, output, input. Every value
        /// array sent here, including the literal arrays in `CheckAck`, is laid out in this order.
        /// A list length divided by `Count` gives the number of steps.
        /// </summary>
        readonly List<ScanCellAddress> _cellList;

        private string[] i2cPinLocations;
        /// <summary>
        /// Becomes true after the first slave-address burst. From then on `ResetAndCheckPullups`
        /// skips the reset and `SendSlaveAddress` passes true as the final burst flag.
        /// </summary>
        private bool initDone = false;

        //Legacy constructor to be backwards compatible with old I2C interface (without slave address)
        public I2C(Testbus testbus, string locationScl, string locationSda) : this(testbus, locationScl, locationSda, -1)
        {
        }

        //Regular constructor, where slave address is supplied directly
        public I2C(Testbus testbus, string locationScl, string locationSda, int slaveAddress) : this(testbus, new InstrumentProvider(testbus.lc), new ReporterProvider(), locationScl, locationSda, slaveAddress)
        {
        }

        // This constructor is made internal to allow unit test projects use this constructor (Currently MoqTests project)
        internal I2C(Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string scl, string sda, int slaveAddress) :
            base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {

            SlaveAddress = slaveAddress;

            // Both pin strings are resolved to cell locations before validation, so a bad location
            // string fails here.
            _scl = Testbus.GetCellLocation(scl);
            _sda = Testbus.GetCellLocation(sda);

            // Each burst targets one chain index, so pins on different chains cannot be driven
            // together.
            if (_scl.ScanchainIndex != _sda.ScanchainIndex)
                throw new LansavexException("Scanchain index does not match");

            i2cPinLocations = new string[] { scl, sda };
            _scIdx = _scl.ScanchainIndex;
            _scHandler = ScanChainHandler;

            _cellList = new List<ScanCellAddress>
            {
                new ScanCellAddress
                {
                    CellIndex = _scl.ControlCellIndex,
                    DeviceIndex = _scl.DeviceIndex
                },
                new ScanCellAddress
                {
                    CellIndex = _scl.OutputCellIndex,
                    DeviceIndex = _scl.DeviceIndex
                },
                new ScanCellAddress
                {
                    CellIndex = _scl.InputCellIndex,
                    DeviceIndex = _scl.DeviceIndex
                },

                new ScanCellAddress
                {
                    CellIndex = _sda.ControlCellIndex,
                    DeviceIndex = _sda.DeviceIndex
                },
                new ScanCellAddress
                {
                    CellIndex = _sda.OutputCellIndex,
                    DeviceIndex = _sda.DeviceIndex
                },
                new ScanCellAddress
                {
                    CellIndex = _sda.InputCellIndex,
                    DeviceIndex = _sda.DeviceIndex
                }
            };

            // A negative control index means the pin cannot be driven. The check comes after the
            // list is built but before the constructor finishes, so an unusable instance is never
            // returned.
            if (_scl.ControlCellIndex < 0 || _sda.ControlCellIndex < 0)
                throw new LansavexException("Access to SCL/SDA pins unavailable");

            _offset = _cellList.Count - 1;

        }

        /// <summary>
        /// -1, set by the legacy constructor, allows only `Scan`. `ReadBytes` and `WriteBytes`
        /// throw while it is -1.
        /// </summary>
        public int SlaveAddress { get; set; }
        /// <summary>
        /// When true, the first transaction skips the scan-chain reset and passes true as the final
        /// burst flag, as later transactions do.
        /// </summary>
        public bool NoResetOnStart { get; set; }

        public bool WriteByte(int regAddress, int regData)
        {
            return WriteBytes(regAddress, 1, new[] { regData });
        }

        //Overload of WriteByte without regAddress as well
        public bool WriteByte(int data)
        {
            // -1 as register address means no register-address phase: the data byte follows the
            // slave address directly.
            return WriteBytes(-1, 1, new[] { data });
        }

        public bool WriteBurst(int regAddress, int[] regData)
        {
            // The element count is taken from `regData.Length`, so an empty array sends only the
            // address phases and a stop.
            return WriteBytes(regAddress, regData.Length, regData);
        }

        public bool ReadByte(int regAddress, out int regData)
        {
            int[] readValues;
            if (!ReadBytes(regAddress, 1, out readValues))
            {
                // On failure the out value is 0 rather than stale data.
                regData = 0;
                return false;
            }
            regData = readValues.First();
            return true;
        }

        //Overload for ReadByte without regAddress as well
        public bool ReadByte(out int data)
        {
            return ReadByte(-1, out data);
        }

        public bool ReadBurst(int regAddress, int size, out int[] regData)
        {
            return ReadBytes(regAddress, size, out regData);
        }

        /// <summary>
        /// Probes each address with a read request and suppresses the error report for silent
        /// addresses. On a match it reads one byte, ends it with NACK and sends stop. It returns
        /// the number of responding addresses; the bytes read are only reported.
        /// </summary>
        public int Scan()
        {
            if (!ResetAndCheckPullups(_scHandler, _scIdx))
                return 0;

            ReportInfo("Scanning I2C addresses...");

            var foundAddresses = new List<int>();
            var foundReadDatas = new List<int>();

            // `Math.Pow` returns a double, so the bound is 2^`DefaultI2CSlaveAddressSize`,
            // exclusive. A failed probe has already sent stop inside `SendSlaveAddress`.
            for (int address = 2; address < Math.Pow(2, Constants.DefaultI2CSlaveAddressSize); address++) //Skipping 00 and 01 since those are defined for other purposes
            {
                //Try read
                if (!SendSlaveAddress(address, true, false))
                    continue;

                //Address is a match!
                foundAddresses.Add(address);

                var readDataIndex = new List<int>();
                var dataOutWriteList = new List<int>();
                // isLastByte true makes the single byte end with NACK, so the device releases SDA
                // before the stop.
                CombineReadData(dataOutWriteList, readDataIndex, true);
                var dataIn = new int[dataOutWriteList.Count];
                InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx,
                    dataOutWriteList.Count / _cellList.Count, _cellList.Count, _cellList.ToArray(),
                    dataOutWriteList.ToArray(), dataIn, true);

                // Bits arrive MSB first: shiftCount drops before each shift. With an 8-bit width,
                // the first sampled bit lands at bit 7 and the eighth at bit 0, which completes a
                // value.
                var data = 0;
                var shiftCount = Constants.DefaultI2CDataRegSize;
                var retList = new List<int>();
                foreach (int index in readDataIndex)
                {
                    shiftCount--;
                    var inVal = dataIn[index] << shiftCount;
                    data = data | inVal;
                    if (shiftCount <= 0)
                    {
                        retList.Add(data);
                        data = 0;
                        shiftCount = Constants.DefaultI2CDataRegSize;
                    }
                }

                var read = retList.ToArray();
                foundReadDatas.Add(read[0]);
                SendStop(true);
            }

            if (foundAddresses.Count == 0)
                ReportInfo("No addresses found");
            else
                for (int i = 0; i < foundAddresses.Count; i++)
                {
                    int foundAddress = foundAddresses.ElementAt(i);
                    int foundRead = foundReadDatas.ElementAt(i);

                    // Prints the address in decimal and binary. The read data is printed in binary
                    // only, padded to the slave-address width.
                    ReportInfo("Found address: " + foundAddress.ToString() + $" ({Convert.ToString(foundAddress, 2).PadLeft(Constants.DefaultI2CSlaveAddressSize, '0')})" +
                        " Read data: " + $"({Convert.ToString(foundRead, 2).PadLeft(Constants.DefaultI2CSlaveAddressSize, '0')})");
                }

            return foundAddresses.Count;
        }

        int _adrRegSize = Constants.DefaultI2CAddressRegSize;
        /// <summary>
        /// Width in bits of register addresses, and also of each value returned by `ReadBytes`. It
        /// must be a multiple of 8 for whole bytes to be sent and assembled.
        /// </summary>
        public int AddressRegSize
        {
            get
            {
                return _adrRegSize;
            }
            set
            {
                // Zero or negative values are ignored silently, so the previous width stays.
                if (value <= 0)
                    return;
                else
                    _adrRegSize = value;
            }
        }

        /// <summary>
        /// With regAddress -1 the slave address goes out with the read bit and data is read at
        /// once. Otherwise a write-addressed register phase comes first, then stop, then a second
        /// read-addressed slave phase. `size` values of `_adrRegSize` bits each are returned.
        /// </summary>
        bool ReadBytes(int regAddress, int size, out int[] regData)
        {
            if (SlaveAddress == -1)
                throw new LansavexException("No SlaveAddress defined for I2C instrument. Only Scan() function is allowed.");

            // Validation happens before any bus traffic, so an out-of-range address throws without
            // touching the chain.
            if (regAddress != -1)
                ValidateAddress(regAddress);

            regData = null;

            bool readReq = regAddress == -1;
            if (!ResetAndCheckPullups(_scHandler, _scIdx))
                return false;

            if (!SendSlaveAddress(SlaveAddress, readReq))
                return false;
            if (regAddress != -1)
            {
                if (!SendRegisterAddress(regAddress))
                    return false;

                SendStop(true);

                if (!SendSlaveAddress(SlaveAddress, true))
                    return false;
            }

            var readDataIndex = new List<int>();
            var dataOutWriteList = new List<int>();

            // Each value takes `_adrRegSize`/8 bytes. For example, size 2 with a 16-bit width
            // reads four bytes in one burst.
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < _adrRegSize / 8; j++)
                {
                    // Only the very last byte of the whole burst ends with NACK, which tells the
                    // device to stop sending. All earlier bytes end with ACK.
                    var isLastByte = (i == size - 1) && j == _adrRegSize / 8 - 1;
                    CombineReadData(dataOutWriteList, readDataIndex, isLastByte);
                }
            }

            var dataIn = new int[dataOutWriteList.Count];
            InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx,
                dataOutWriteList.Count / _cellList.Count, _cellList.Count, _cellList.ToArray(),
                dataOutWriteList.ToArray(), dataIn, true);
            // The stop goes out before decoding, so the bus is closed even when the size check
            // below throws.
            SendStop(true);

            var data = 0;
            // Values are assembled `_adrRegSize` bits at a time, MSB first. For example, with 16
            // bits, bytes 0x12 then 0x34 give 0x1234.
            var shiftCount = _adrRegSize;
            var retList = new List<int>();
            foreach (int index in readDataIndex)
            {
                shiftCount--;
                var inVal = dataIn[index] << shiftCount;
                data = data | inVal;
                if (shiftCount <= 0)
                {
                    retList.Add(data);
                    data = 0;
                    shiftCount = _adrRegSize;
                }
            }

            // Only completed values are counted. A mismatch, for example when the width is not a
            // multiple of 8, throws instead of returning partial data.
            if (retList.Count != size)
                throw new LansavexException("error in read size");

            regData = retList.ToArray();

            return true;
        }

        /// <summary>
        /// Sends start, the write-addressed slave byte, the optional register bytes and then `size`
        /// data bytes. The caller must supply at least `size` elements. Each data byte is sent as
        /// its own burst so that its ACK can be checked before the next one.
        /// </summary>
        bool WriteBytes(int regAddress, int size, int[] regData)
        {
            if (SlaveAddress == -1)
                throw new LansavexException("No SlaveAddress defined for I2C instrument. Only Scan() function is allowed.");

            if (regAddress != -1)
                ValidateAddress(regAddress);

            if (!ResetAndCheckPullups(_scHandler, _scIdx))
                return false;

            if (!SendSlaveAddress(SlaveAddress, false))
                return false;

            if (regAddress != -1)
                if (!SendRegisterAddress(regAddress))
                    return false;

            for (int i = 0; i < size; i++)
            {
                var dataOutWriteList = new List<int>();
                // Only the low `DefaultI2CDataRegSize` bits of each element are sent, MSB first.
                CombineWriteSeq(regData[i], Constants.DefaultI2CDataRegSize, dataOutWriteList);
                InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx,
                    dataOutWriteList.Count / _cellList.Count, _cellList.Count, _cellList.ToArray(),
                    dataOutWriteList.ToArray(), true);
                //check ack
                if (!CheckAck())
                {
                    // A missing ACK gets a stop here, so the bus is released before returning
                    // false.
                    SendStop(true);
                    ReportError("(ADDR:" + SlaveAddress + "): No write acknowledgment from I2C device");
                    return false;
                }
            }

            SendStop(true);

            return true;
        }

        /// <summary>
        /// Splits the register address into `_adrRegSize`/8 bytes, MSB first, and checks an ACK
        /// after each byte.
        /// </summary>
        bool SendRegisterAddress(int regAddress)
        {
            // Zero-pads the hex string to `_adrRegSize`/4 digits, then slices two digits per byte.
            // For example, 16 bits and 0x1A give "001A", which is sent as 0x00 then 0x1A.
            // `ValidateAddress` keeps the string from exceeding this width.
            var regAddressStr = regAddress.ToString("X");
            while (regAddressStr.Length < _adrRegSize / 4)
            {
                regAddressStr = "0" + regAddressStr;
            }

            for (int i = 0; i < _adrRegSize / 8; i++)
            {
                var dataOutWriteList = new List<int>();

                int ad_h = Convert.ToInt32(regAddressStr.Substring(i * 2, 2), 16);
                CombineWriteSeq(ad_h, Constants.DefaultI2CDataRegSize, dataOutWriteList);

                InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx,
                    dataOutWriteList.Count / _cellList.Count, _cellList.Count, _cellList.ToArray(),
                    dataOutWriteList.ToArray(), true);
                //check ack
                if (!CheckAck())
                {
                    SendStop(true);
                    ReportError("(ADDR:" + SlaveAddress + "): No register address acknowledgment from I2C device");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds start, address bits and the R/W bit (true means read, sent high) as one burst,
        /// then checks the ACK. On failure it has already sent stop, so callers just return.
        /// </summary>
        bool SendSlaveAddress(int slaveAddress, bool readNotWrite, bool reportError = true)
        {
            var writeList = new List<int>();
            CombineStart(writeList);
            CombineWriteSeq(slaveAddress, Constants.DefaultI2CSlaveAddressSize, writeList);
            CombineSdaCycle(writeList, readNotWrite);
            // The final flag is false only for the very first transaction when `NoResetOnStart` is
            // off, which is the same case in which `ResetAndCheckPullups` reset the chain.
            InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx, writeList.Count / _cellList.Count,
                _cellList.Count, _cellList.ToArray(), writeList.ToArray(), (initDone || this.NoResetOnStart) ? true : false);
            initDone = true;
            //check ack
            if (!CheckAck())
            {
                SendStop(true);
                if(reportError == true)
                    ReportError("(ADDR:" + SlaveAddress + "): No slave address acknowledgment from I2C device");
                return false;
            }
            return true;
        }

        /// <summary>
        /// SCL goes low and SDA low, then SCL high with SDA still low, then SDA rises while SCL is
        /// high. That last rise is the I2C stop condition.
        /// </summary>
        void SendStop(bool consecutive)
        {
            var dataOutWriteList = new List<int>();
            SetBit(dataOutWriteList, _scl, false);
            SetBit(dataOutWriteList, _sda, false);
            SetBit(dataOutWriteList, _scl, true);
            SetBit(dataOutWriteList, _sda, false);
            SetBit(dataOutWriteList, _scl, true);
            SetBit(dataOutWriteList, _sda, true);
            InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx,
                dataOutWriteList.Count / _cellList.Count, _cellList.Count, _cellList.ToArray(),
                dataOutWriteList.ToArray(), consecutive);
        }

        /// <summary>
        /// With both lines high, SDA falls while SCL stays high, which is the I2C start condition.
        /// Both lines then end low, ready for the first address bit.
        /// </summary>
        void CombineStart(ICollection<int> writeList)
        {
            SetBit(writeList, _scl, true);
            SetBit(writeList, _sda, true);
            SetBit(writeList, _scl, true);
            SetBit(writeList, _sda, false);
            SetBit(writeList, _scl, false);
            SetBit(writeList, _sda, false);
        }

        /// <summary>
        /// Emits the low `size` bits of `writeByte`, MSB first. For example, 0b101 with size 3
        /// gives SDA cycles 1, 0, 1.
        /// </summary>
        void CombineWriteSeq(int writeByte, int size, ICollection<int> writeList)
        {
            for (int i = size; i > 0; i--)
            {
                var value = ((1 << (i - 1)) & writeByte) > 0;
                CombineSdaCycle(writeList, value);
            }
        }

        /// <summary>
        /// SDA holds `value` across the whole low-high-low SCL pulse, so the line never changes
        /// while SCL is high and cannot be mistaken for a start or stop.
        /// </summary>
        void CombineSdaCycle(ICollection<int> writeList, bool value)
        {

            SetBit(writeList, _scl, false);
            SetBit(writeList, _sda, value);
            SetBit(writeList, _scl, true);
            SetBit(writeList, _sda, value);
            SetBit(writeList, _scl, false);
            SetBit(writeList, _sda, value);
            return;
        }

        /// <summary>
        /// Each data bit is a cycle with SDA released high so the device can drive it. The index of
        /// the cycle's last entry is recorded, and the read-back value at that index is decoded as
        /// the bit.
        /// </summary>
        void CombineReadData(ICollection<int> dataOutWriteList, ICollection<int> dataOutValueIdxs, bool isLastByte)
        {
            for (int j = 0; j < Constants.DefaultI2CDataRegSize; j++)
            {
                CombineSdaCycle(dataOutWriteList, true);
                dataOutValueIdxs.Add(dataOutWriteList.Count - 1);
            }

            if (isLastByte)
            {
                CombineNack(dataOutWriteList);
                return;
            }

            CombineAck(dataOutWriteList);
        }

        /// <summary>
        /// The control slot follows `cell.DisableValue`: high (true) gets the same value as
        /// DisableValue, low gets the opposite. The output slot is -1 for high and 0 for low, and
        /// the third slot is always -1.
        /// </summary>
        void SetBit(ICollection<int> writeList, Testbus.CellLocation cell, bool value)
        {
            int errorMargin = 0;
            if (value)
                errorMargin = cell.DisableValue ? 1 : 0;
            else
                errorMargin = cell.DisableValue ? 0 : 1;

            int ifPolling = value ? -1 : 0;

            Helper.SetLine(writeList, errorMargin, ifPolling, -1);
        }

        /// <summary>
        /// Releases SDA and raises SCL, then polls until SCL reads 1 and SDA reads 0. SDA held low
        /// by the device during this clock is the I2C acknowledge.
        /// </summary>
        bool CheckAck()
        {
            // errorMargin1 and errorMargin3 equal the control value `SetBit` uses for a high line,
            // and errorMargin2 the value it uses for a low line.
            int errorMargin1 = _scl.DisableValue ? 1 : 0;
            int errorMargin2 = _scl.DisableValue ? 0 : 1;
            int errorMargin3 = _sda.DisableValue ? 1 : 0;
            int[] writeValues = { errorMargin1, -1, -1, errorMargin3, -1, -1 };
            int[] pollValues = { -1, -1, 1, -1, -1, 0 };
            int[] outputWrite = { errorMargin2, 1, -1, errorMargin3, -1, -1 };

            InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx, 1, _cellList.Count, _cellList.ToArray(), outputWrite, true);

            bool ack = InstrumentProvider.InvokeDirectScanchainPoll(_scHandler, _scIdx, _cellList.Count, _cellList.ToArray(), writeValues.ToArray(), pollValues, 10, 50);
            if (ack)
            {
                // After an ACK, SCL is driven low again with SDA still released, ending the
                // acknowledge clock. Without an ACK the lines are left as they are, and callers
                // send a stop.
                outputWrite = new[] { errorMargin2, 0, -1, errorMargin3, -1, -1 };
                InstrumentProvider.InvokeDirectScanchainWriteBurst(_scHandler, _scIdx, 1, _cellList.Count, _cellList.ToArray(), outputWrite, true);
            }

            return ack;
        }

        /// <summary>
        /// Master ACK after a received byte asks the device for another byte.
        /// </summary>
        void CombineAck(ICollection<int> writeList)
        {
            CombineSdaCycle(writeList, false); //ACK (LOW = VALID)
        }
        void CombineNack(ICollection<int> writeList)
        {
            CombineSdaCycle(writeList, true); //NACK (HIGH = INVALID)
        }

        /// <summary>
        /// Resets the scan chain only before the first transaction, unless `NoResetOnStart` is set,
        /// and returns true.
        /// </summary>
        bool ResetAndCheckPullups(IntPtr scHandler, int scIdx)
        {
            if (!initDone && !NoResetOnStart)
            {
                InstrumentProvider.InvokeDirectScanchainReset(scHandler);
            }

            return true;
        }

        /// <summary>
        /// The accepted range is 0 to 2^`_adrRegSize` - 1. For example, an 8-bit width allows 0 to
        /// 255.
        /// </summary>
        void ValidateAddress(int regAddress)
        {
            if (!(regAddress >= 0 && regAddress < Math.Pow(2, _adrRegSize)))
                throw new LansavexException("I2C Register Address is incorrect: " + regAddress.ToString());
        }
    }
}
