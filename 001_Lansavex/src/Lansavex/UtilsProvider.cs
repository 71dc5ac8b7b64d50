/*
 * Erases an FPGA through the native UtilsEraseFpga. The call sends the EraseType member name as a
 * string. An ExternalException becomes a LansavexCoreException, and a nonzero return code becomes
 * a LansavexException.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    internal class UtilsProvider : IUtilsProvider
    {
        #region Native methods

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UtilsEraseFpga(IntPtr lansavexHost, string eraseType);
        #endregion Native methods

        #region IUtilsProvider

        public void InvokeUtilsEraseFpga(LansavexInstrument.LansavexHost lansavexHost, Utils.EraseType type)
        {
            int returnValue;
            // `ToString()` yields the member name, for example "INTEL". A value outside the enum
            // yields its digits, such as "7".
            try
            { returnValue = UtilsEraseFpga(lansavexHost._host, type.ToString()); }
            catch (ExternalException)
            { throw new LansavexCoreException(); }

            if (returnValue != 0)
            { throw new LansavexException("UtilsEraseFpga exception"); }
        }

        #endregion IUtilsProvider
    }
}
