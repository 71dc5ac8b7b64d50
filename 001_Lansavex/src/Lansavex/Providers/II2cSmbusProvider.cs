/*
 * Builds and runs I2C/SMBus transactions for one instrument. QueryInfo reports the maximum command
 * length. A sequence is cleared with ResetCmdSequence, filled with append calls and run with
 * ExecuteCmdSequence, which returns a status. Read results are then fetched by the index of the
 * read command within that sequence. Separate calls check bus status, set the baud rate and poll
 * timeout, scan the bus and recover it.
 */
namespace Lansavex
{
    internal interface II2cSmbusProvider
    {
        void InvokeI2cSmbusQueryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, out int maxCmdLength);
        void InvokeI2cSmbusResetCmdSequence(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId);
        /// <summary>
        /// The append calls come in read and write forms, each with and without a stop condition.
        /// The Polling forms further down repeat the same four shapes.
        /// </summary>
        void InvokeI2cSmbusAppendWriteNoStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, byte[] data);
        void InvokeI2cSmbusAppendWriteWithStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, byte[] data);
        /// <summary>
        /// Reads request a byte count here. The bytes themselves are collected after execution with
        /// InvokeI2cSmbusGetReadData.
        /// </summary>
        void InvokeI2cSmbusAppendReadNoStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        void InvokeI2cSmbusAppendReadWithStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        void InvokeI2cSmbusAppendWriteNoStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, byte[] data);
        void InvokeI2cSmbusAppendWriteWithStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, byte[] data);
        void InvokeI2cSmbusAppendReadNoStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        void InvokeI2cSmbusAppendReadWithStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        void InvokeI2cSmbusExecuteCmdSequence(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, out int status);
        /// <summary>
        /// data is a caller-allocated buffer. dataCount reports how many bytes the read command at
        /// cmdIndex returned.
        /// </summary>
        void InvokeI2cSmbusGetReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int cmdIndex, out int dataCount, byte[] data);
        void InvokeI2cSmbusCheckBusStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, out int status);
        void InvokeI2cSmbusSetBaudRate(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int baudRate);
        void InvokeI2cSmbusSetPollTimeout(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int timeout);
        /// <summary>
        /// ScanBus writes its results into the caller's int array.
        /// </summary>
        void InvokeI2cSmbusScanBus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int[] data);
        void InvokeI2cSmbusRecover(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex);
    }
}
