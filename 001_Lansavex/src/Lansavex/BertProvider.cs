/*
 * Wraps the native BERT entry points exported by LansavexCore.dll in managed methods that take a
 * LansavexInstrument.LansavexHost and pass its _host handle through. Every wrapper follows one
 * pattern. It calls the native function, turns an ExternalException raised during the call into a
 * LansavexCoreException, and turns any nonzero return code into a LansavexException naming the
 * call, so a normal return means success. Results come back through out parameters or a
 * caller-supplied array. InvokeBertEyeFetch alone routes its native call through the injected lc
 * object, passing BertEyeMask alongside the host.
 */
namespace Lansavex
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    ///  In charge of invoking LansavexCore BERT api commands
    /// </summary>
    internal class BertProvider : IBertProvider
    {
        /// <summary>
        /// Only InvokeBertEyeFetch reads this field.
        /// </summary>
        private readonly A.A lc;

        /// <summary>
        /// Stores the reference as given; nothing checks it for null, so a null would only surface
        /// when InvokeBertEyeFetch calls through it.
        /// </summary>
        internal BertProvider(A.A lc)
        {
            this.lc = lc;
        }

        /// <summary>
        /// Every import uses Cdecl and the default ANSI marshaling, so each String crosses as a
        /// null-terminated char pointer and each String[] as an array of such pointers; the
        /// returned int is the status the wrappers test against zero.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertInit(IntPtr lansavexHost, int mgtCount, String [] mgtIds );

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertReset(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertWait(IntPtr lansavexHost, int timeoutMilliseconds);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertSetOption(IntPtr lansavexHost, String option, String value);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertApply(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertActivate(IntPtr lansavexHost, int rxCount, String [] rxIds );

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertStart(IntPtr lansavexHost, int txCount, String[] txIds);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertGetResult(IntPtr lansavexHost, String rxId, out long errors, out long received);

        /// <summary>
        /// With no MarshalAs attribute, the out bool is read as a four-byte Win32 BOOL, so any
        /// nonzero value arrives as true.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertEyeInfo(IntPtr lansavexHost, out int width, out int height, out bool isBertEye);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertEyeWait(IntPtr lansavexHost, String rxId, int timeout);

        /// <summary>
        /// The uint array is blittable and pinned for the call, so values the native side writes
        /// land directly in the caller's array; no length is passed, so the buffer size is settled
        /// outside this signature.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertEyeFetch(IntPtr lansavexHost, String rxId, out uint maxPointValue, uint [] points);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BertEyeStart(IntPtr lansavexHost, String rxId);

        /// <summary>
        /// Invokes BertInit
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="mgtCount">Number of entries in mgtIds</param>
        /// <param name="mgtIds">List of Managed Object IDs</param>
        public void InvokeBertInit(LansavexInstrument.LansavexHost lansavexHost, int mgtCount, string[] mgtIds)
        {
            // Declared before the try so the status check can read it; the compiler accepts this
            // because the catch always throws.
            int result;

            try
            {
                // mgtCount is passed separately and is not compared with mgtIds.Length, so the
                // caller must keep the two consistent.
                result = BertInit(lansavexHost._host, mgtCount, mgtIds);
            }
            catch (ExternalException)
            {
                // Catches ExternalException and subclasses such as SEHException and COMException;
                // other exceptions, including DllNotFoundException and
                // EntryPointNotFoundException, propagate unchanged, and the caught exception is
                // not passed to the new one.
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                // The numeric status is not carried into the exception; a return of 3 and a return
                // of -1 both yield "BertInit exception".
                throw new LansavexException("BertInit exception");
            }
        }

        /// <summary>
        /// Invokes BertReset
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        public void InvokeBertReset(LansavexInstrument.LansavexHost lansavexHost)
        {
            int result;

            try
            {
                // Same call, translate and check sequence as InvokeBertInit, with only the host
                // handle passed.
                result = BertReset(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertReset exception");
            }
        }

        /// <summary>
        /// Invokes BertWait
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="timeoutMilliseconds">Timeout in milliseconds</param>
        public void InvokeBertWait(LansavexInstrument.LansavexHost lansavexHost, int timeoutMilliseconds)
        {
            int result;

            try
            {
                // The timeout goes through unchanged, with no check for zero or negative values.
                result = BertWait(lansavexHost._host, timeoutMilliseconds);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertWait exception");
            }
        }

        /// <summary>
        /// Invokes BertSetOption
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="option">The option</param>
        /// <param name="value">The value</param>
        public void InvokeBertSetOption(LansavexInstrument.LansavexHost lansavexHost, string option, string value)
        {
            int result;

            try
            {
                // Both strings are marshaled as ANSI, so characters outside the system code page
                // cannot cross intact.
                result = BertSetOption(lansavexHost._host, option, value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertSetOption exception");
            }
        }

        /// <summary>
        /// Invokes BertApply
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        public void InvokeBertApply(LansavexInstrument.LansavexHost lansavexHost)
        {
            int result;

            try
            {
                result = BertApply(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertApply exception");
            }
        }

        /// <summary>
        /// Invokes BertActivate
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="rxCount">Number of Receivers</param>
        /// <param name="rxIds">Managed Object IDs of Receivers</param>
        public void InvokeBertActivate(LansavexInstrument.LansavexHost lansavexHost, int rxCount, string[] rxIds)
        {
            int result;

            try
            {
                // rxCount, like mgtCount in InvokeBertInit, is not checked against rxIds.Length.
                result = BertActivate(lansavexHost._host, rxCount, rxIds);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertActivate exception");
            }
        }

        /// <summary>
        /// Invokes BertStart
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="txCount">Number of Transmitters</param>
        /// <param name="txIds">Managed Object IDs of Transmitters</param>
        public void InvokeBertStart(LansavexInstrument.LansavexHost lansavexHost, int txCount, string[] txIds)
        {
            int result;

            try
            {
                // txCount is likewise not checked against txIds.Length.
                result = BertStart(lansavexHost._host, txCount, txIds);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertStart exception");
            }
        }

        /// <summary>
        /// Invokes BertGetResult
        /// </summary>
        /// <param name="lansavexHost">Our Lansavex Session Host</param>
        /// <param name="rxId">Managed Object ID of Receiver</param>
        /// <param name="errors">Number of errors detected</param>
        /// <param name="received">Number of symbols received</param>
        public void InvokeBertGetResult(LansavexInstrument.LansavexHost lansavexHost, string rxId, out long errors, out long received)
        {
            int result;

            try
            {
                // The out values are assigned by the native call, but on a nonzero status the
                // exception below means the caller never receives them.
                result = BertGetResult(lansavexHost._host, rxId, out errors, out received);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertGetResult exception");
            }
        }

        public void InvokeBertEyeInfo(LansavexInstrument.LansavexHost lansavexHost, out int width, out int height, out bool isBertEye)
        {
            int result;

            try
            {
                // width and height come back unvalidated, so zero or negative values reach the
                // caller as reported.
                result = BertEyeInfo(lansavexHost._host, out width, out height, out isBertEye);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertEyeInfo exception");
            }
        }

        public void InvokeBertEyeWait(LansavexInstrument.LansavexHost lansavexHost, string rxId, int timeout)
        {
            int result;

            try
            {
                // As in InvokeBertWait, the timeout is passed unchanged and unchecked.
                result = BertEyeWait(lansavexHost._host, rxId, timeout);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertEyeWait exception");
            }
        }

        public void InvokeBertEyeFetch(LansavexInstrument.LansavexHost lansavexHost, string rxId, out uint maxPointValue, uint[] points)
        {
            // A local stands in for maxPointValue because C# lambdas cannot capture out
            // parameters; its value is copied out after the call returns.
            uint bertMaxPointValueResult;
            int result;

            try
            {
                // Starting at zero makes the local definitely assigned for the read after the
                // call, since the compiler cannot know whether the lambda ran; if lc.gb returns
                // without invoking it, the caller receives 0.
                bertMaxPointValueResult = 0;

                // The native fetch is wrapped in a lambda and handed to lc.gb with BertEyeMask and
                // the host; the int lc.gb returns is treated as the status, and an
                // ExternalException thrown anywhere inside it is translated as in the other
                // wrappers.
                result = lc.gb(
                    App.Licensing.ProductModel.BertEyeMask,
                    lansavexHost,
                    () => BertEyeFetch(lansavexHost._host, rxId, out bertMaxPointValueResult, points)
                );

                // Reached only when lc.gb returns normally, so maxPointValue is assigned on every
                // path that does not throw.
                maxPointValue = bertMaxPointValueResult;
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                // Any points written before a nonzero status remain in the caller's array, since
                // that buffer is shared rather than returned.
                throw new LansavexException("BertEyeFetch exception");
            }
        }
	
        public void InvokeBertEyeStart(LansavexInstrument.LansavexHost lansavexHost, string rxId)
        {
            int result;

            try
            {
                // Same sequence as the other single-call wrappers, for the receiver named by rxId.
                result = BertEyeStart(lansavexHost._host, rxId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (result != 0)
            {
                throw new LansavexException("BertEyeStart exception");
            }
        }
    }
}
