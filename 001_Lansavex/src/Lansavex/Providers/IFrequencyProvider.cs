/*
 * Measures frequency on boundary-scan cells, one at a time or across lists, and maps virtual cell
 * indices to pin and port names in both directions.
 */
namespace Lansavex
{
    internal interface IFrequencyProvider
    {
        /// <summary>
        /// The measurement comes back through the out long, alongside the int return value.
        /// </summary>
        int InvokeFrequencyMeasure(LansavexInstrument.LansavexHost lansavexHost, int cellIndex, out long measuredValue);
        /// <summary>
        /// cells and frequencies are passed with an explicit len rather than taking their array
        /// lengths.
        /// </summary>
        void InvokeFrequencyScan(LansavexInstrument.LansavexHost lansavexHost, int[] cells, double[] frequencies, int len);
        void InvokeFrequencyGetVirtualCellIndexByPinName(LansavexInstrument.LansavexHost lansavexHost, string pinName, out int virtualCellIdx);
        void InvokeFrequencyGetVirtualCellIndexByPortName(LansavexInstrument.LansavexHost lansavexHost, string portName, out int virtualCellIdx);
        void InvokeFrequencyGetVirtualCellPortNameByIndex(LansavexInstrument.LansavexHost lansavexHost, int virtualCellIdx, out string portName);
    }
}
