/*
 * Drives a BER test on a host. Init takes a list of MGT ids, options are set and then applied,
 * receivers are activated and transmitters started by id, and error and received counts are read
 * per receiver. A second group of calls reports eye size, then starts, waits for and fetches eye
 * data for one receiver.
 */
namespace Lansavex
{
    internal interface IBertProvider
    {
        /// <summary>
        /// mgtCount is passed alongside the mgtIds array. Activate and Start follow the same
        /// count-plus-array pattern.
        /// </summary>
        void InvokeBertInit(LansavexInstrument.LansavexHost lansavexHost, int mgtCount, string[] mgtIds);
        void InvokeBertReset(LansavexInstrument.LansavexHost lansavexHost);
        void InvokeBertWait(LansavexInstrument.LansavexHost lansavexHost, int timeoutMilliseconds);
        void InvokeBertSetOption(LansavexInstrument.LansavexHost lansavexHost, string option, string value);
        void InvokeBertApply(LansavexInstrument.LansavexHost lansavexHost);
        void InvokeBertActivate(LansavexInstrument.LansavexHost lansavexHost, int rxCount, string[] rxIds);
        void InvokeBertStart(LansavexInstrument.LansavexHost lansavexHost, int txCount, string[] txIds);
        /// <summary>
        /// Errors and received are both long, so bit counts beyond the int range can be returned.
        /// </summary>
        void InvokeBertGetResult(LansavexInstrument.LansavexHost lansavexHost, string rxId, out long errors, out long received);
        void InvokeBertEyeInfo(LansavexInstrument.LansavexHost lansavexHost, out int width, out int heigth, out bool isBertEye);
        void InvokeBertEyeWait(LansavexInstrument.LansavexHost lansavexHost, string rxId, int timeout);
        /// <summary>
        /// points is a buffer the caller allocates. InvokeBertEyeInfo is the member here that
        /// reports the eye width and height.
        /// </summary>
        void InvokeBertEyeFetch(LansavexInstrument.LansavexHost lansavexHost, string rxId, out uint maxPointValue, uint[] points);
        void InvokeBertEyeStart(LansavexInstrument.LansavexHost lansavexHost, string rxId);
    }
}
