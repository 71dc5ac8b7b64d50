/*
 * Connects the video operations to native functions exported by LansavexCore.dll. Video calls them
 * only through IVideoProvider, and its internal constructors accept any implementation of it.
 * VideoProvider implements the interface with cdecl P/Invoke declarations. Each wrapper passes the
 * host's native handle and the instrument index and turns an ExternalException into a
 * LansavexCoreException. Where the native function returns a status, any nonzero value becomes a
 * LansavexException. Reading data also copies the received pixels from a preallocated buffer into
 * an exactly sized array.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    /// <summary>
	/// Interface to the video functions.
	/// </summary>
	interface IVideoProvider
	{
        /// <summary>
        /// Fills every capability value for one instrument index; Video stores them together in
        /// VideoInfo.
        /// </summary>
        void InvokeVideoQueryInfo(
            LansavexInstrument.LansavexHost lansavexHost,
		    int instrumentId,
            out bool videoIn, out bool videoOut, out int bufferSize, 
		    out int width, out int height, out int dataWidthIn, out int dataWidthOut);

	    void InvokeVideoResetIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);
	    void InvokeVideoResetOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);

	    void InvokeVideoStartIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);
	    void InvokeVideoStartOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);

	    /// <summary>
	    /// Video passes 1 line per set and captureMiddleLinesIndex + 1 sets.
	    /// </summary>
	    void InvokeVideoConfigureIn(
	        LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, int linesCntInSet, int setsCntInSuperset);

	    /// <summary>
	    /// Video passes both offsets already multiplied by four.
	    /// </summary>
	    void InvokeVideoConfigureOut(
	        LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, int linesCntInSet, int setsCntInSuperset, int supersetOffset, int frameOffset);

	    void InvokeVideoWriteData(
	        LansavexInstrument.LansavexHost lansavexHost, 
	        int instrumentId, uint[] pixelData);

        /// <summary>
        /// maxSize sizes the receive buffer; pixels holds only the values actually received.
        /// </summary>
        void InvokeVideoReadData(
            LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, int maxSize, out uint[] pixels);
	}

	class VideoProvider : IVideoProvider
	{
	    /// <summary>
	    /// Library name shared by every DllImport below.
	    /// </summary>
	    private const string Dllname = "LansavexCore.dll";

		#region Methods
	    /// <summary>
	    /// Declared void, so, unlike the other imports, it returns no status to check. Both bools
	    /// are marshalled as one byte each through UnmanagedType.I1.
	    /// </summary>
	    [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern void VideoQueryInfo(
	        IntPtr lansavexHost, 
            int instrumentId, 
            [MarshalAs(UnmanagedType.I1)] out bool videoIn, [MarshalAs(UnmanagedType.I1)] out bool videoOut, out int bufferSize, 
            out int width, out int height, out int dataWidthIn, out int dataWidthOut);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoResetIn(
            IntPtr lansavexHost, 
            int instrumentId);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoResetOut(
            IntPtr lansavexHost, 
            int instrumentId);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoStartIn(
	        IntPtr lansavexHost,
	        int instrumentId);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoStartOut(
	        IntPtr lansavexHost,
	        int instrumentId);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoConfigureIn(
	        IntPtr lansavexHost, 
            int instrumentId, int linesCntInSet, int setsCntInSuperset);

        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoConfigureOut(
	        IntPtr lansavexHost, 
            int instrumentId, int linesCntInSet, int setsCntInSuperset, int supersetOffset, int frameOffset);

        /// <summary>
        /// The uint array is passed to native code together with its length as a separate argument.
        /// </summary>
        [DllImport(Dllname, CallingConvention = CallingConvention.Cdecl)]
	    private static extern int VideoWriteData(
	        IntPtr pLansavexHost, 
	        int instrumentId, 
	        uint[] pixelData, int pixelDataLength);

        /// <summary>
        /// dataCount comes back as the number of values the wrapper copies out of pixelDataBuffer.
        /// </summary>
        [DllImport(Dllname,CallingConvention = CallingConvention.Cdecl)]
        private static extern int VideoReadData(
            IntPtr pLansavexHost,
            int instrumentId,
            out int dataCount, uint[] pixelDataBuffer, int pixelDataBufferSize);

        /// <summary>
        /// Only ExternalException is translated; the LansavexCoreException is created without
        /// arguments, so the native error details are not carried along.
        /// </summary>
        public void InvokeVideoQueryInfo(
            LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId,
            out bool videoIn, out bool videoOut, out int bufferSize,
            out int width, out int height, out int dataWidthIn, out int dataWidthOut)
        {
            try
            {
                VideoQueryInfo(lansavexHost._host, instrumentId, out videoIn, out videoOut, out bufferSize, out width, out height, out dataWidthIn, out dataWidthOut);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        
        /// <summary>
        /// Every status-returning wrapper has this shape: the native call inside try,
        /// ExternalException rethrown as LansavexCoreException, then any nonzero return rethrown as
        /// a LansavexException naming the function.
        /// </summary>
        public void InvokeVideoResetIn(
            LansavexInstrument.LansavexHost lansavexHost, int instrumentId)
        {
            int ret;
            try
            {
                ret = VideoResetIn(lansavexHost._host, instrumentId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoResetIn exception");
            }
        }

        public void InvokeVideoResetOut(
            LansavexInstrument.LansavexHost lansavexHost, int instrumentId)
        {
            int ret;
            try
            {
                ret = VideoResetOut(lansavexHost._host, instrumentId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoResetOut exception");
            }
        }

        public void InvokeVideoStartIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId)
        {
            int ret;
            try
            {
                ret = VideoStartIn(lansavexHost._host, instrumentId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoStartIn exception");
            }
        }

        public void InvokeVideoStartOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId)
        {
            int ret;
            try
            {
                ret = VideoStartOut(lansavexHost._host, instrumentId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoStartOut exception");
            }
        }

        public void InvokeVideoConfigureIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int linesCntInSet, int setsCntInSuperset)
        {
            int ret;
            try
            {
                ret = VideoConfigureIn(lansavexHost._host, instrumentId, linesCntInSet, setsCntInSuperset);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoConfigureIn exception");
            }
        }

        public void InvokeVideoConfigureOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int linesCntInSet, int setsCntInSuperset, int supersetOffset, int frameOffset)
        {
            int ret;
            try
            {
                ret = VideoConfigureOut(lansavexHost._host, instrumentId, linesCntInSet, setsCntInSuperset, supersetOffset, frameOffset);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoConfigureOut exception");
            }
        }

        public void InvokeVideoWriteData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, uint[] pixelData)
        {
            int ret;
            try
            {
                // pixelData must not be null, since its Length is read to form the length
                // argument.
                ret = VideoWriteData(
                    lansavexHost._host, 
                    instrumentId,
                    pixelData, pixelData.Length);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("VideoWriteData exception");
            }
        }

        public void InvokeVideoReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int maxSize, out uint[] pixels)
        {
            int ret;
            try
            {
                int outCount;
                // A new buffer of maxSize values is allocated on every read.
                uint[] buff = new uint[maxSize];
                ret = VideoReadData(
                    lansavexHost._host,
                    instrumentId, out outCount, buff, buff.Length);
                // A count above the buffer size is rejected before copying, so Array.Copy never
                // reads past the buffer.
                if (outCount > buff.Length)
                {
                    throw new LansavexException(
                        "VideoReadData - buffer overrun - received pixels count is more than allocated buffer: " + outCount +
                        ">" + buff.Length);
                }
                // Returns a trimmed copy: maxSize 4096 with 2560 received gives a 2560-element
                // array.
                uint[] pixelData = new uint[outCount];
                Array.Copy(buff, pixelData, outCount);
                pixels = pixelData;
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            // A nonzero status throws even when pixels were received and copied.
            if (ret != 0)
            {
                throw new LansavexException("VideoReadData exception");
            }
        }
        #endregion
    }
}
