using System;
using System.Collections.Generic;

namespace Lansavex
{
    /// <summary>
    /// Creates a host on top of a scan chain handler, configures it and runs its instruments. A
    /// scan chain handler is made from an IntPtr JTAG manager and an array of scan chain pointers,
    /// and released with InvokeDisposeScanchainHandler. Debug, trace, test-byte and TCK settings
    /// are applied to the handler. A host is created from the handler with a scan chain index and
    /// target index, and after creation it is given an IP library and debug settings. Instruments
    /// are then initialized from requested features, cells, ids and per-key option arrays, and
    /// activated or preloaded together with the other hosts. Direct scan chain calls bypass the
    /// host and work on the handler by scan chain index.
    /// </summary>
    internal interface IInstrumentProvider
    {
        LansavexInstrument.LansavexHost InvokeCreateLansavexHost(IntPtr handler, int scanchainIndex, int targetIndex);
        void InvokeDisposeLansavexHost(LansavexInstrument.LansavexHost lansavexHost);
        IntPtr InvokeCreateScanchainHandler(IntPtr jtagManager, int scanchainsCount, IntPtr[] scanchains);
        void InvokeDisposeScanchainHandler(IntPtr handler);
        void InvokeScanchainHandlerSetStaticValue(IntPtr handler, int scanchainIndex, int deviceIndex, int cellIndex, bool value);
        void InvokeScanchainHandlerSetDebugMode(IntPtr handler, bool debugMode);
        /// <summary>
        /// traceAlwaysReadoutTdo is optional and defaults to false, so existing callers pass only
        /// the first three flags.
        /// </summary>
        void InvokeScanchainHandlerSetTraceMode(IntPtr handler, bool traceMode, bool traceErrorsOnly, bool tracePolling, bool traceAlwaysReadoutTdo = false);
        void InvokeScanchainHandlerSetTestbyteState(IntPtr handler, bool enableTestbyte);
        void InvokeScanchainHandlerSetTckFrequency(IntPtr handler, int tckFreq);
        void InvokeSetIpLibrary(LansavexInstrument.LansavexHost lansavexHost, string libraryFilename);
        void InvokeSetDebugMode(LansavexInstrument.LansavexHost lansavexHost, bool debugMode, bool pifDebug);
        void InvokeSetBscanStyleInstrumentInitializationMode(LansavexInstrument.LansavexHost lansavexHost, bool bscanStyleInstrumentInitialization);
        bool InvokeCheckTargetDevice(LansavexInstrument.LansavexHost lansavexHost, string targetDevs);
        /// <summary>
        /// options maps each key to an array of strings. This shape matches
        /// InvokeGetLansavexSiInstrumentIndexByRequirements.
        /// </summary>
        void InvokeInitializeLansavexSiInstrument(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int[] cells, string[] ids, Dictionary<string, string[]> options);
        /// <summary>
        /// otherLansavexHosts carries the remaining hosts, so this call and the preload below can
        /// take the other hosts on the chain into account.
        /// </summary>
        void InvokeActivateLansavexSiInstrument(LansavexInstrument.LansavexHost lansavexHost, LansavexInstrument.LansavexHost[] otherLansavexHosts);
        void InvokePreloadLansavexSiInstrumentStatics(LansavexInstrument.LansavexHost lansavexHost, LansavexInstrument.LansavexHost[] otherLansavexHosts);
        /// <summary>
        /// This call returns an int index selected by feature, cell, id and option requirements.
        /// The call below selects an index by a type index instead.
        /// </summary>
        int InvokeGetLansavexSiInstrumentIndexByRequirements(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int[] cells, string[] ids, Dictionary<string, string[]> options);
        int InvokeGetLansavexSiInstrumentIndexByTypeIndex(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int typeIndex);
        /// <summary>
        /// All four settings are nullable, so a caller can pass null for any of them. What null
        /// means is left to the implementation.
        /// </summary>
        int InvokeChangeLansavexSiIpConfig(LansavexInstrument.LansavexHost lansavexHost, int? dbgLevel, bool? dbgUart, bool? dbgJtag, bool? dbgHeartbeat);
        /// <summary>
        /// dbgLevelMask is returned next to dbgLevel, and the three flags come back as nullable
        /// bools.
        /// </summary>
        int InvokeQueryLansavexSiIpConfig(LansavexInstrument.LansavexHost lansavexHost, out int dbgLevelMask, out int dbgLevel, out bool? dbgUart, out bool? dbgJtag, out bool? dbgHeartbeat);
        string InvokeFetchLansavexSiDebugJtagOutput(LansavexInstrument.LansavexHost lansavexHost, int debugOutputMaxLength);
        /// <summary>
        /// cellsCount sets how many entries of cells and writeValues are used. consecutive defaults
        /// to false.
        /// </summary>
        void InvokeDirectScanchainWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, ScanCellAddress[] cells, int[] writeValues, bool consecutive = false);
        void InvokeDirectScanchainReadWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, ScanCellAddress[] cells, int[] writeValues, int[] readValues, bool consecutive = false);
        /// <summary>
        /// Repeats the write-and-compare up to loops times, waiting usWaitTimeBetweenLoops between
        /// tries, and returns the outcome as a bool.
        /// </summary>
        bool InvokeDirectScanchainPoll(IntPtr scanchainHandler, int scanchainIndex, int cellsCount, ScanCellAddress[] cells, int[] writeValues, int[] expectValues, int loops, int usWaitTimeBetweenLoops);
        void InvokeDirectScanchainRunIdle(IntPtr scanchainHandler, int scanchainIndex, int cycles);
        void InvokeDirectScanchainReset(IntPtr scanchainHandler);
        /// <summary>
        /// The raw scans exchange hex strings of shiftLength bits. Each has one overload that
        /// returns the shifted-out data and one that discards it.
        /// </summary>
        void InvokeDirectScanchainRawDrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, out string returnDataHex);
        void InvokeDirectScanchainRawDrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex);
        void InvokeDirectScanchainRawIrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, out string returnDataHex);
        void InvokeDirectScanchainRawIrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex);
        void InvokeDirectScanchainFlush(IntPtr scanchainHandler, int scanchainIndex);
    }
}
