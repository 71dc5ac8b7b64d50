/*
 * Binds three cdecl exports of LansavexCore.dll for the RF tester and wraps each in a method. The
 * method passes the host's native handle, the instrument index and the pin string, plus the array
 * length for the data calls. An ExternalException from a native call is replaced by
 * LansavexCoreException, so callers see one exception type for native failures.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    class RfTesterProvider : IRfTesterProvider
    {
        /// <summary>
        /// The int arrays are passed as pointers to their elements, so the native side reads the
        /// DAC pattern and fills the ADC buffer in place; strings are marshalled as ANSI.
        /// </summary>
        [DllImport("LansavexCore.dll", EntryPoint = "RfTesterSendDacData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RfTesterSendDacData(IntPtr lansavexHost, int instrumentIndex, string pinNumber, int[] dacData, int dataLength);
        [DllImport("LansavexCore.dll", EntryPoint = "RfTesterReceiveAdcData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RfTesterReceiveAdcData(IntPtr lansavexHost, int instrumentIndex, string pinNumber, int[] adcData, int dataLength);
        [DllImport("LansavexCore.dll", EntryPoint = "RfTesterGetSampleData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RfTesterGetSampleData(IntPtr lansavexHost, int instrumentIndex, string pinNumber, out int sampleRateKhz);

        public void InvokeRfTesterWriteDacData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, int[] dacData)
        {
            try
            {
                RfTesterSendDacData(lansavexHost._host, instrumentIndex, pinNumber, dacData, dacData.Length);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeRfTesterReceiveAdcData(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, int[] adcData)
        {
            try
            {
                RfTesterReceiveAdcData(lansavexHost._host, instrumentIndex, pinNumber, adcData, adcData.Length);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// This wrapper calls the native entry named RfTesterGetSampleData, and the rate comes back
        /// in kHz.
        /// </summary>
        public void InvokeRfTesterGetSampleRate(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, string pinNumber, out int sampleRateKhz)
        {
            try
            {
                RfTesterGetSampleData(lansavexHost._host, instrumentIndex, pinNumber, out sampleRateKhz);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
    }
}
