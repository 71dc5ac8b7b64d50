/*
 * Implements IMemTesterProvider by forwarding each call through P/Invoke, using the cdecl
 * convention, to a function exported by the native core library. Each call passes the host's _host
 * handle and the instrument index. Every wrapper turns an ExternalException into a
 * LansavexCoreException, and the two run methods also throw a LansavexException when the native
 * status is non-zero. The margin run alone is routed through lc.gb together with a product model
 * value. MemTester calls the calibration retrieve function before the raw and decoded result
 * getters.
 */
using System;
using System.Runtime.InteropServices;

using A;

namespace Lansavex
{
    internal class MemTesterProvider : IMemTesterProvider
    {
        /// <summary>
        /// Used only by InvokeMemTestRunMarginTest.
        /// </summary>
        private readonly A.A lc;

        internal MemTesterProvider(A.A lc)
        {
            this.lc = lc;
        }

#pragma warning disable 0612

        /// <summary>
        /// Out int parameters are marshalled as pointers that the native function writes through.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void MemTestQueryMemoryInfo(IntPtr lansavexHost, int instrumentId,
            out int dataBusWidth, out int addressBusWidth, out int addressBusWidthFull);

        public void InvokeMemTestQueryMemoryInfo(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, out int dataBusWidth, out int addressBusWidth, out int addressBusWidthFull)
        {
            try
            {
                // ExternalException is the base of COMException and SEHException, so native
                // failures surfaced as either type are converted here.
                MemTestQueryMemoryInfo(lansavexHost._host, instrumentId, out dataBusWidth, out addressBusWidth, out addressBusWidthFull);
            }
            catch (ExternalException)
            {
                // The caught exception is not attached to the new one.
                throw new LansavexCoreException();
            }
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void MemTestQueryMemoryTestInfo(IntPtr lansavexHost, int instrumentId, out int testSpeedPs);

        public void InvokeMemTestQueryMemoryTestInfo(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, out int testSpeedPs)
        {
            try
            {
                MemTestQueryMemoryTestInfo(lansavexHost._host, instrumentId, out testSpeedPs);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }


        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void MemTestQueryMarginTestInfo(IntPtr lansavexHost, int instrumentId,
            out int phaseOffsetPointsCount, out int voltageOffsetPointsCount);

        public void InvokeMemTestQueryMarginTestInfo(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, out int phaseOffsetPointsCount, out int voltageOffsetPointsCount)
        {
            try
            {
                MemTestQueryMarginTestInfo(lansavexHost._host, instrumentId,
                    out phaseOffsetPointsCount, out voltageOffsetPointsCount);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }


        /// <summary>
        /// I1 marshals testResult as a one-byte bool instead of the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern System.Int32 MemTestRunInterconnect(System.IntPtr pLansavexHost, System.Int32 instrumentid, System.Int32 algorithmType, [MarshalAs(UnmanagedType.I1)] out bool testResult);

        public int InvokeMemTestRunInterconnect(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, int algorithmType, out bool testResult)
        {
            int result;
            try
            {
                result = MemTestRunInterconnect(lansavexHost._host, instrumentId, algorithmType, out testResult);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            // Any non-zero status throws, so callers only ever see 0 returned.
            if (result != 0)
            {
                throw new LansavexException("MemTestRunInterconnet exception");
            }
            return result;
        }

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void MemTestSetDumpPatternsOptions(IntPtr pLansavexHost, int instrumentId, bool dumpPatterns,
            bool dumpMappedPatterns);

        public void InvokeMemTestSetDumpPatternsOptions(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, bool dumpPatterns, bool dumpMappedPatterns)
        {
            try
            {
                MemTestSetDumpPatternsOptions(lansavexHost._host, instrumentId, dumpPatterns, dumpMappedPatterns);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The int array is blittable and is passed as a pointer to its first element, so values
        /// written by the native side appear in the managed array. It must be at least as long as
        /// what the instrument writes.
        /// </summary>
        [DllImport("LansavexCore.dll", EntryPoint = "MemTestRunMarginTest", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MemTestRunMarginTest(IntPtr pLansavexHost, int instrumentId, int[] points, int iterations);

        public int InvokeMemTestRunMarginTest(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, int[] points, int iterations)
        {
            int result;
            try
            {
                // The native call is wrapped in a lambda and passed to lc.gb with MemMargin and
                // the host; the int that call returns is the status checked below.
                result = lc.gb(App.Licensing.ProductModel.MemMargin, lansavexHost,
                    () => MemTestRunMarginTest(lansavexHost._host, instrumentId, points, iterations)
                );
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (result != 0)
            {
                throw new LansavexException("MemTestRunMarginTest exception");
            }
            return result;
        }

        /// <summary>
        /// retrieveCalibrationMargins is passed as a one-byte bool; MemTester calls this before
        /// either result getter and stops when it returns false.
        /// </summary>
        [DllImport("LansavexCore.dll", EntryPoint = "MemTestRetrieveCalibrationInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MemTestRetrieveCalibrationInfo(
            IntPtr pLansavexHost, int instrumentId,
            [MarshalAs(UnmanagedType.I1)] bool retrieveCalibrationMargins);

        public bool InvokeMemTestRetrieveCalibrationInfo(LansavexInstrument.LansavexHost lansavexHost,
            int instrumentId, bool retrieveCalibrationMargins)
        {
            try
            {
                return MemTestRetrieveCalibrationInfo(
                    lansavexHost._host, instrumentId, retrieveCalibrationMargins);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Under the default ANSI character set, failedStage is marshalled as a single byte and
        /// read back as one letter, which MemTester maps to a stage.
        /// </summary>
        [DllImport("LansavexCore.dll", EntryPoint = "MemTestGetCalibrationResults", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MemTestGetCalibrationResults(
            IntPtr pLansavexHost, int instrumentId,
            [MarshalAs(UnmanagedType.I1)] out bool calibSuccess,
            [MarshalAs(UnmanagedType.I1)] out bool diagInfoAvailable,
            out char failedStage,
            [MarshalAs(UnmanagedType.I1)] out bool suspectedCtrlPinsMask,
            out UInt32 suspectedAddressPinsMask,
            out UInt64 suspectedDataPinsMask,
            out UInt32 suspectedDqsPinsMask);

        public void InvokeMemTestGetCalibrationResults(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            out bool calibSuccess, out bool diagInfoAvailable, out char failedStage,
            out bool suspectedCtrlPinsMask, out UInt32 suspectedAddressPinsMask, out UInt64 suspectedDataPinsMask, out UInt32 suspectedDqsPinsMask)
        {
            try
            {
                MemTestGetCalibrationResults(
                    lansavexHost._host, instrumentId,
                    out calibSuccess, out diagInfoAvailable, out failedStage,
                    out suspectedCtrlPinsMask, out suspectedAddressPinsMask,
                    out suspectedDataPinsMask, out suspectedDqsPinsMask);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Returns three 128-bit values, each as a high and a low 64-bit half, which MemTester
        /// prints in hex.
        /// </summary>
        [DllImport("LansavexCore.dll", EntryPoint = "MemTestGetCalibrationResultsRaw", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MemTestGetCalibrationResultsRaw(
            IntPtr pLansavexHost, int instrumentId,
            out UInt64 statusMsb, out UInt64 statusLsb,
            out UInt64 failedStageMsb, out UInt64 failedStageLsb,
            out UInt64 failedBytegroupMsb, out UInt64 failedBytegroupLsb);

        /// <summary>
        /// Only converts the failure exception; the six halves are passed back unchanged.
        /// </summary>
        public void InvokeMemTestGetCalibrationResultsRaw(LansavexInstrument.LansavexHost lansavexHost, int instrumentId,
            out UInt64 statusMsb, out UInt64 statusLsb,
            out UInt64 failedStageMsb, out UInt64 failedStageLsb,
            out UInt64 failedBytegroupMsb, out UInt64 failedBytegroupLsb)
        {
            try
            {
                MemTestGetCalibrationResultsRaw(
                    lansavexHost._host, instrumentId,
                    out statusMsb, out statusLsb,
                    out failedStageMsb, out failedStageLsb,
                    out failedBytegroupMsb, out failedBytegroupLsb);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

#pragma warning restore 0612
    }
}
