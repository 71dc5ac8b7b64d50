namespace Lansavex
{
    /// <summary>
    /// Responses by which the QITOS firmware's commands report failure and success
    /// </summary>
    internal static class TosStatus
    {
        /// <summary>
        /// Both values are fixed firmware text, so they must stay identical to what the firmware
        /// prints.
        /// </summary>
        internal const string outputErrorStatus = "ERROR:";
        internal const string outputSuccessStatus = "STATUS: SUCCESS";
    }
}
