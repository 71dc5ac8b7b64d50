/*
 * Passes each BootSPI step to a native LansavexCore entry point, handing over the raw handle held
 * in the LansavexHost. Every wrapper uses the same pattern. An ExternalException raised while
 * calling into the library becomes a LansavexCoreException. A non-zero status returned by the
 * library becomes a LansavexException that names the native function. So a wrapper that returns
 * normally means the native call reported success.
 */
namespace Lansavex
{
    using System;
    using System.Runtime.InteropServices;

    internal class BootSpiProvider : IBootSpiProvider
    {
        #region Invocations

        /// <summary>
        /// Each import uses the cdecl convention and returns an int status, and the wrappers below
        /// treat only zero as success.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BootSpiInit(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BootSpiWriteByte(IntPtr lansavexHost, int regData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BootSpiReadByte(IntPtr lansavexHost, out int regData);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BootSpiStop(IntPtr lansavexHost);

        /// <summary>
        /// This function initializes BootSpi.
        /// </summary>
        /// <param name="lansavexHost">LANSAVEX scanchain handler.</param>
        public void InvokeBootSpiInit(LansavexInstrument.LansavexHost lansavexHost)
        {
            // Declared outside the try so the status can be checked after the interop exception
            // handling; the catch always throws, so status is assigned whenever it is read.
            int status;
            try
            {
                status = BootSpiInit(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            // Any non-zero code is handled the same way, and the numeric value is not carried into
            // the exception, so a caller cannot tell one native error from another.
            if (status != 0)
            {
                throw new LansavexException("BootSpiInit exception");
            }
        }

        /// <summary>
        /// This function programs a byte.
        /// </summary>
        /// <param name="lansavexHost">LANSAVEX scanchain handler.</param>
        /// <param name="regData">Byte that will be programmed.</param>
        public void InvokeBootSpiWriteByte(LansavexInstrument.LansavexHost lansavexHost, int regData)
        {
            int status;
            try
            {
                // regData goes to the native side unchanged as an int, and no range check is made
                // here.
                status = BootSpiWriteByte(lansavexHost._host, regData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("BootSpiWriteByte exception");
            }
        }

        /// <summary>
        /// This function retrieves a byte.
        /// </summary>
        /// <param name="lansavexHost">LANSAVEX scanchain handler.</param>
        /// <param name="regData">Read byte.</param>
        public void InvokeBootSpiReadByte(LansavexInstrument.LansavexHost lansavexHost, out int regData)
        {
            int status;
            try
            {
                // The native side fills regData before its status is checked; when the status is
                // non-zero the method throws, so the caller never receives that value.
                status = BootSpiReadByte(lansavexHost._host, out regData);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("BootSpiReadByte exception");
            }
        }

        /// <summary>
        /// This functions stops the initialization sequence.
        /// </summary>
        /// <param name="lansavexHost">LANSAVEX scanchain handler.</param>
        public void InvokeBootSpiStop(LansavexInstrument.LansavexHost lansavexHost)
        {
            int status;
            try
            {
                // Stop has the same status handling as the other three calls, so a stop the
                // library reports as failed surfaces as an exception rather than being ignored.
                status = BootSpiStop(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("BootSpiStop exception");
            }
        }
        #endregion
    }
}
