/*
 * Wraps the frequency functions of the native LansavexCore.dll for the Frequency instrument,
 * passing each LansavexHost's raw handle to a cdecl import. Every Invoke method makes its native
 * call inside a try block and rethrows ExternalException as LansavexCoreException. Measure and
 * scan also throw LansavexException when the native call returns a nonzero status. The port-name
 * lookup works with a StringBuilder buffer, and makes a second call with a larger buffer when the
 * first result does not fit.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lansavex
{
    internal class FrequencyProvider : IFrequencyProvider
    {
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FrequencyMeasure(IntPtr pLansavexHost, int cellIndex, out long measuredValue);
        public int InvokeFrequencyMeasure(LansavexInstrument.LansavexHost lansavexHost, int cellIndex, out long measuredValue)
        {
            int res;

            try
            {
                res = FrequencyMeasure(lansavexHost._host, cellIndex, out measuredValue);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            // Any nonzero status throws here, so this method only ever returns 0; the == 0 check
            // in MeasureFrequency therefore passes whenever no exception is raised.
            if (res != 0) throw new LansavexException("FrequencyMeasure exception");

            return res;
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FrequencyScan(IntPtr pLansavexHost, int[] cells, double[] frequencies, int len);
        /// <summary>
        /// Both arrays are blittable and are marshalled as pinned memory, so the native code's
        /// writes are visible to the caller. Frequency.Scan allocates both arrays with len (50)
        /// entries and reads them back afterwards.
        /// </summary>
        public void InvokeFrequencyScan(LansavexInstrument.LansavexHost lansavexHost, int[] cells, double[] frequencies, int len)
        {
            int res;

            try
            {
                res = FrequencyScan(lansavexHost._host, cells, frequencies, len);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (res != 0) throw new LansavexException("FrequencyScan exception");
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FrequencyGetVirtualCellIndexByPinName(IntPtr lansavexHost, string pinName, out int virtualCellIdx);
        /// <summary>
        /// The native function returns no status, so a failed lookup shows only in virtualCellIdx;
        /// MeasureFrequency treats -1 there as a location it cannot measure.
        /// </summary>
        public void InvokeFrequencyGetVirtualCellIndexByPinName(LansavexInstrument.LansavexHost lansavexHost, string pinName, out int virtualCellIdx)
        {
            try
            {
                FrequencyGetVirtualCellIndexByPinName(lansavexHost._host, pinName, out virtualCellIdx);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FrequencyGetVirtualCellIndexByPortName(IntPtr lansavexHost, string portName, out int virtualCellIdx);
        public void InvokeFrequencyGetVirtualCellIndexByPortName(LansavexInstrument.LansavexHost lansavexHost, string portName, out int virtualCellIdx)
        {
            try
            {
                FrequencyGetVirtualCellIndexByPortName(lansavexHost._host, portName, out virtualCellIdx);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FrequencyGetVirtualCellPortNameByIndex(IntPtr lansavexHost, int virtualCellIndex, StringBuilder bufferPort, int bufferSize);
        /// <summary>
        /// The native return value is the buffer size the name needs, including the null
        /// terminator, or negative when the index has no name.
        /// </summary>
        public void InvokeFrequencyGetVirtualCellPortNameByIndex(LansavexInstrument.LansavexHost lansavexHost, int virtualCellIdx, out string portName)
        {
            try
            {
                var bufferSize = 32;
                var bufferPort = new StringBuilder(bufferSize);
                var resultBufferSize = FrequencyGetVirtualCellPortNameByIndex(lansavexHost._host, virtualCellIdx, bufferPort, bufferPort.Capacity);
                // A null name makes Frequency.Scan fall back to Testbus.GetPortNameByCell.
                if (resultBufferSize < 0)
                {
                    portName = null;
                }
                else if (bufferPort.Capacity >= resultBufferSize)
                {
                    portName = bufferPort.ToString();
                }
                else   //result buffer size include null terminator
                {
                    // For example, a 40-character name returns 41, so the capacity becomes 41 and
                    // the call is repeated with the larger buffer; the second call's result is not
                    // checked.
                    bufferPort.Capacity = resultBufferSize;
                    var ignoreRes = FrequencyGetVirtualCellPortNameByIndex(lansavexHost._host, virtualCellIdx, bufferPort, bufferPort.Capacity);
                    portName = bufferPort.ToString();
                }
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
    }
}
