/*
 * Writes DAC data to, reads ADC data from, and gets the sample rate in kHz of the RF instrument
 * selected by an index and a pin number string.
 */
namespace Lansavex
{
    internal interface IRfTesterProvider
    {
        void InvokeRfTesterWriteDacData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, int[] dacData);
        /// <summary>
        /// adcData is a caller-allocated buffer that the call fills.
        /// </summary>
        void InvokeRfTesterReceiveAdcData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, int[] adcData);
        void InvokeRfTesterGetSampleRate(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, out int sampleRateKhz);
    }
}
