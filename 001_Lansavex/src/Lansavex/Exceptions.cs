/*
 * Defines the library's exception types and a bridge that pulls the last error text out of the
 * native core after a native call fails. LansavexCoreException reads message and source while
 * being constructed, and LansavexException either wraps it as the inner exception or folds an
 * inner message into its own text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lansavex
{
    /// <summary>
    /// Used to transfer unmanaged exception information from LansavexCore.dll to Lansavex.dll
    /// </summary>
    class LansavexCoreException : Exception
    {
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void GetUnmanagedExceptionInfo(StringBuilder msgBuffer, uint msgBufferSize, StringBuilder srcBuffer, uint srcBufferSize);

        internal LansavexCoreException()
            : base(GetUnmanagedExceptionMessage())
        {
        }

        static string GetUnmanagedExceptionMessage()
        {
            // Capacities of 256 and 32 characters bound how much message and source text the
            // native call may write.
            var message = new StringBuilder(256);
            var source = new StringBuilder(32);

            GetUnmanagedExceptionInfo(message, (uint)message.Capacity, source, (uint)source.Capacity);

            // Without a source the bare message is returned; otherwise the text reads [source]:
            // message.
            if (source.Length <= 0)
            {
                return message.ToString();
            }

            return "[" + source.ToString() + "]: " + message.ToString();
        }
    }
    
    /// <summary>
    /// Lansavex exception related to devices
    /// </summary>
    public class InstrumentException : LansavexException
    {
        internal InstrumentException() : base() { }

        internal InstrumentException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Lansavex exception
    /// </summary>
    public class LansavexException : Exception
	{
		internal LansavexException() : base() { }

		internal LansavexException(ExternalException e) : base("", new LansavexCoreException()) { }

        internal LansavexException(string msg) : base(msg) { }

        internal LansavexException(string msg, ExternalException e)
            : this(msg, new LansavexCoreException()) { }

        /// <summary>
        /// A non-empty inner message is appended in parentheses, e.g. Cannot open with inner
        /// timeout gives Cannot open (timeout).
        /// </summary>
        internal LansavexException(string msg, Exception e)
            : base(msg + ((e.Message == null || e.Message.Length == 0)
                ? ""
                : " (" + e.Message + ")"), e) { }
		
	}
}
