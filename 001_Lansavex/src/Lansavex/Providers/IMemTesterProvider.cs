/*
 * Queries memory and test parameters for a memory instrument, runs interconnect and margin tests,
 * and reads calibration results. Those results come either decoded into masks and a failed-stage
 * character, or raw as pairs of 64-bit halves.
 */
namespace Lansavex
{
    internal interface IMemTesterProvider
    {
        void InvokeMemTestQueryMemoryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out int dataBusWidth, out int addressBusWidth, out int addressBusWidthFull);
        void InvokeMemTestQueryMemoryTestInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out int testSpeedPs);
        void InvokeMemTestQueryMarginTestInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out int phaseOffsetPointsCount, out int voltageOffsetPointsCount);
        /// <summary>
        /// The test result arrives through the out bool, separately from the int return value.
        /// </summary>
        int InvokeMemTestRunInterconnect(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int algorithmType, out bool testResult);
        void InvokeMemTestSetDumpPatternsOptions(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, bool dumpPatterns, bool dumpMappedPatterns);
        /// <summary>
        /// points is supplied by the caller. The phase and voltage point counts come from
        /// InvokeMemTestQueryMarginTestInfo.
        /// </summary>
        int InvokeMemTestRunMarginTest(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, int[] points, int iterations);
        /// <summary>
        /// Retrieval returns a bool. The results are then read through one of the two
        /// GetCalibrationResults calls.
        /// </summary>
        bool InvokeMemTestRetrieveCalibrationInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, bool retrieveCalibrationMargins);
        void InvokeMemTestGetCalibrationResults(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out bool calibSuccess, out bool diagInfoAvailable, out char failedStage, out bool suspectedCtrlPinsMask, out uint suspectedAddressPinsMask, out ulong suspectedDataPinsMask, out uint suspectedDqsPinsMask);
        /// <summary>
        /// Each value is split into an Msb and an Lsb ulong, giving 128 bits per status, failed
        /// stage and failed byte group.
        /// </summary>
        void InvokeMemTestGetCalibrationResultsRaw(LansavexInstrument.LansavexHost lansavexHost, int instrumentId, out ulong statusMsb, out ulong statusLsb, out ulong failedStageMsb, out ulong failedStageLsb, out ulong failedBytegroupMsb, out ulong failedBytegroupLsb);
    }
}
