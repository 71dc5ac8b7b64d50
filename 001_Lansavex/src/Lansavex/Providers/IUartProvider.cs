/*
 * Configures and uses a UART instrument by index. QueryInfo reports message limits, default line
 * settings and which settings can be changed. Configure sets the baud rate, parity and stop bits,
 * and write and read exchange byte arrays.
 */
namespace Lansavex
{
    internal interface IUartProvider
    {
        void InvokeUartQueryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out int maxMsgLength, out int defaultBaudRate, out bool defaultParityBitEnabled, out bool defaultParityBitEven, out bool defaultStopBitDoubled, out bool parityConfigurable, out bool stopBitsConfigurable);
        void InvokeUartReset(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex);
        /// <summary>
        /// receiveErrors only indicates whether errors occurred. It does not say how many.
        /// </summary>
        void InvokeUartStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, out bool receiveErrors);
        void InvokeUartConfigure(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int baudRate, bool parityEnable, bool parityEven, bool doubledStopBit);
        void InvokeUartWriteData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, byte[] data);
        /// <summary>
        /// data is filled by the call, and dataCount reports how many of its bytes are valid.
        /// </summary>
        void InvokeUartReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, byte[] data, out int dataCount);
    }
}
