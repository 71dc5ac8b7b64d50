/*
 * Binds the PDN entry points of the native LansavexCore library and turns their failures into
 * Lansavex exceptions. Each wrapper passes the host's native handle and maps an ExternalException
 * raised during the call to LansavexCoreException. Any nonzero return code becomes
 * LansavexException, so callers see success only when the native function returned 0.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    internal class PdnTesterProvider : IPdnTesterProvider
    {
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PdnInit(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PdnRunTest(IntPtr lansavexHost, int stressLevel, int switchDir, int iterNum, int samplinStespsNum, string boardId, string defId, string path, int[] points);

        public void InvokePdnTesterInit(LansavexInstrument.LansavexHost lansavexHost)
        {
            int errorCode;
            try
            {
                errorCode = PdnInit(lansavexHost._host);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }

            if (errorCode != 0)
            {
                throw new LansavexException("PdnTesterInit exception");
            }
        }

        public void InvokePdnRunTest(LansavexInstrument.LansavexHost lansavexHost, int stressLevel, int switchingDir, int iterNum, int samplinStespsNum, string boardId, string defId, string path, int[] points)
        {
            int errorCode;
            try
            {
                errorCode = PdnRunTest(lansavexHost._host, stressLevel, switchingDir, iterNum, samplinStespsNum, boardId, defId, path, points);
            }
            catch (ExternalException ex)
            {
                throw new LansavexCoreException();
            }
            if (errorCode != 0)
            {
                throw new LansavexException("PdnRunTest exception");
            }
        }
    }
}
