namespace Lansavex
{
    /// <summary>
	/// Interface to the video functions.
	/// </summary>
    interface IVideoProvider
    {
        void InvokeVideoQueryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
             out bool videoIn,
             out bool videoOut,
             out int bufferSize,
             out int width, out int height,
             out int dataWidthIn, out int dataWidthOut);

        void InvokeVideoResetIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);
        void InvokeVideoResetOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);

        void InvokeVideoStartIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);
        void InvokeVideoStartOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId);

        void InvokeVideoConfigureIn(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            int linesCntInSet, int setsCntInSuperset);

        void InvokeVideoConfigureOut(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            int linesCntInSet, int setsCntInSuperset,
            int supersetOffset, int frameOffset);

        void InvokeVideoWriteData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            uint[] pixelData);

        void InvokeVideoReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            int maxSize,
            out uint[] pixels);
    }
}
