/*
 * Wraps the native entry points of LansavexCore.dll behind an IInstrumentProvider instance, so
 * callers can work with LansavexInstrument.LansavexHost objects and managed arrays instead of raw
 * pointers. Each wrapper calls one native function inside a try block and turns any
 * ExternalException raised there into a LansavexCoreException. Wrappers whose native function
 * returns a status code also throw LansavexException when that code signals failure. Instrument
 * requirements are serialized into one JSON string before they reach native code. Creating a
 * scanchain handler goes through the injected A.A object together with the type recorded by
 * MarkType, so MarkType has to run first if that type is to be passed along.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Lansavex
{
    /// <summary>
    /// Holds two pieces of state: the A.A instance given at construction and the first type passed
    /// to MarkType. Every other member works only on its parameters, so one instance can forward
    /// calls for any number of hosts and scanchain handlers.
    /// </summary>
    class InstrumentProvider : IInstrumentProvider
    {
        /// <summary>
        /// The A.A instance is stored once and read only by InvokeCreateScanchainHandler.
        /// </summary>
        internal InstrumentProvider(A.A lc)
        {
            this.lc = lc;
        }
        internal void MarkType(Type type)
        {
            // Only the first non-null type is kept, and later calls are ignored while the field is
            // set. A null argument leaves the field null, so a later call can still set it.
            if (instrumentType == null)
                instrumentType = type;
        }

        #region core DLL export signatures

        /// <summary>
        /// All imports use the Cdecl convention. String and StringBuilder parameters use the
        /// default ANSI character set. Plain bool parameters and out bools use the default
        /// four-byte Win32 BOOL layout.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CreateLansavexHost(IntPtr handler, int scanchainIndex, int targetIndex);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DisposeLansavexHost(IntPtr lansavexHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CreateScanchainHandler(IntPtr jtagManager, Int32 scanchainsCount, IntPtr[] scanchains, String targetDevs);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DisposeScanchainHandler(IntPtr handler);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void ScanchainHandlerSetStaticValue(IntPtr handler, Int32 scanchainIndex, Int32 deviceIndex, Int32 cellIndex, bool value);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void ScanchainHandlerSetDebugMode(IntPtr handler, Boolean debugMode);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void ScanchainHandlerSetTraceMode(IntPtr handler, bool traceMode, bool traceErrorsOnly, bool tracePolling, bool traceAlwaysReadoutTdo);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void ScanchainHandlerSetTestbyteState(IntPtr handler, bool enableTestbyte);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void ScanchainHandlerSetTckFrequency(IntPtr handler, int tckFreq);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetIpLibrary(IntPtr lansavexHost, String libraryFilename);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetDebugMode(IntPtr lansavexHost, Boolean debugMode, bool pifDebug);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetBscanStyleInstrumentInitializationMode(IntPtr lansavexHost, bool bscanStyleInstrumentInitialization);

        /// <summary>
        /// The return value is marshalled as a single byte, unlike the bool parameters, which keep
        /// the default four-byte layout.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern Boolean CheckTargetDevice(IntPtr lansavexHost, String targetDevs);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int InitializeLansavexSiInstrument(IntPtr lansavexHost, string requestedFeatures, string json);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ActivateLansavexSiInstrument(IntPtr lansavexHost, int otherLansavexHostsCount, IntPtr[] otherLansavexHosts);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int PreloadLansavexSiInstrumentStatics(IntPtr lansavexHost, int otherLansavexHostsCount, IntPtr[] otherLansavexHosts);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLansavexSiInstrumentIndexByRequirements(IntPtr lansavexHost, string requestedFeatures, string json);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLansavexSiInstrumentIndexByTypeIndex(IntPtr lansavexHost, string requestedFeatures, int typeIndex);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ChangeLansavexSiIpConfig(IntPtr lansavexHost, bool dbgMaskLevel, int dbgLevel, bool dbgMaskUart, bool dbgUart, bool dbgMaskJtag, bool dbgJtag, bool dbgMaskHeartbeat, bool dbgHeartbeat);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int QueryLansavexSiIpConfig(IntPtr lansavexHost, out int dbgLevelsMask, out int dbgLevels, out bool dbgUartCapable, out bool dbgUart, out bool dbgJtagCapable, out bool dbgJtag, out bool dbgHeartbeatCapable, out bool dbgHeartbeat);

        /// <summary>
        /// The caller allocates the StringBuilder, and native code fills it up to the given maximum
        /// length; a negative return is treated as failure by the wrapper.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int FetchLansavexSiDebugJtagOutput(IntPtr lansavexHost, StringBuilder debugOutput, int debugOutputMaxLength);

        /// <summary>
        /// The [In] attribute limits cells to the caller-to-native direction, so no changes made to
        /// the address array on the native side are copied back.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, [In] ScanCellAddress[] cells, int[] writeValues, bool consecutive);

        /// <summary>
        /// readValues is a blittable int array, so the marshaller pins it rather than copying it,
        /// and values written by native code land directly in the caller's array.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainReadWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, [In] ScanCellAddress[] cells, int[] writeValues, int[] readValues, bool consecutive);

        /// <summary>
        /// Uses the same one-byte return marshalling as CheckTargetDevice.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool DirectScanchainPoll(IntPtr scanchainHandler, int scanchainIndex, int cellsCount, ScanCellAddress[] cells, int[] writeValues, int[] expectValues, int loops, int usWaitTimeBetweenLoops);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool DirectScanchainRunIdle(IntPtr scanchainHandler, int scanchainIndex, int cycles);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainReset(IntPtr scanchainHandler);

        /// <summary>
        /// Both raw scans take the shift data as a hex string and can fill returnBufferHex up to
        /// returnBufferSize characters; the wrapper passes null and a size of zero when no readback
        /// is wanted.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainRawDrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, StringBuilder returnBufferHex, int returnBufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainRawIrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, StringBuilder returnBufferHex, int returnBufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void DirectScanchainFlush(IntPtr scanchainHandler, int scanchainIndex);
        #endregion

        #region core DLL export wrappers

        /// <summary>
        /// Wraps the returned raw pointer in a LansavexHost; the host-based wrappers below read it
        /// back through _host.
        /// </summary>
        public LansavexInstrument.LansavexHost InvokeCreateLansavexHost(IntPtr handler, int scanchainIndex, int targetIndex)
        {
            try
            {
                var pointer = CreateLansavexHost(handler, scanchainIndex, targetIndex);
                return new LansavexInstrument.LansavexHost(pointer);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Does not call CreateScanchainHandler directly. It hands lc.gb the recorded
        /// instrumentType, which is still null if MarkType never ran, plus a delegate; whatever
        /// target-device string lc.gb passes to that delegate becomes the last native argument. The
        /// try block covers the whole lc.gb call, so an ExternalException from anywhere inside it
        /// is reported as LansavexCoreException.
        /// </summary>
        public IntPtr InvokeCreateScanchainHandler(IntPtr jtagManager, int scanchainsCount, IntPtr[] scanchains)
        {
            try
            {
                return lc.gb(instrumentType, targetDevs => CreateScanchainHandler(jtagManager, scanchainsCount, scanchains, targetDevs));
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        /// <summary>
        /// From here, the scanchain-handler wrappers take the raw handler pointer rather than a
        /// host object. They only translate ExternalException and check no status.
        /// </summary>
        public void InvokeDisposeScanchainHandler(IntPtr handler)
        {
            try
            {
                DisposeScanchainHandler(handler);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeScanchainHandlerSetStaticValue(IntPtr handler, int scanchainIndex, int deviceIndex, int cellIndex, bool value)
        {
            try
            {
                ScanchainHandlerSetStaticValue(handler, scanchainIndex, deviceIndex, cellIndex, value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeScanchainHandlerSetDebugMode(IntPtr handler, Boolean debugMode)
        {
            try
            {
                ScanchainHandlerSetDebugMode(handler, debugMode);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeScanchainHandlerSetTraceMode(IntPtr handler, bool traceMode, bool traceErrorsOnly, bool tracePolling, bool traceAlwaysReadoutTdo)
        {
            try
            {
                ScanchainHandlerSetTraceMode(handler, traceMode, traceErrorsOnly, tracePolling, traceAlwaysReadoutTdo);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeScanchainHandlerSetTestbyteState(IntPtr handler, bool enableTestbyte)
        {
            try
            {
                ScanchainHandlerSetTestbyteState(handler, enableTestbyte);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeScanchainHandlerSetTckFrequency(IntPtr handler, int tckFreq)
        {
            try
            {
                ScanchainHandlerSetTckFrequency(handler, tckFreq);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        /// <summary>
        /// From here, the host wrappers unwrap LansavexHost._host. A null host object throws
        /// NullReferenceException before the native call; the catch clause does not translate it,
        /// because it handles only ExternalException.
        /// </summary>
        public void InvokeDisposeLansavexHost(LansavexInstrument.LansavexHost lansavexHost)
        {
            try
            {
                DisposeLansavexHost(lansavexHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeSetIpLibrary(LansavexInstrument.LansavexHost lansavexHost, String libraryFilename)
        {
            try
            {
                SetIpLibrary(lansavexHost._host, libraryFilename);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeSetDebugMode(LansavexInstrument.LansavexHost lansavexHost, Boolean debugMode, Boolean pifDebug)
        {
            try
            {
                SetDebugMode(lansavexHost._host, debugMode, pifDebug);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeSetBscanStyleInstrumentInitializationMode(LansavexInstrument.LansavexHost lansavexHost, bool bscanStyleInstrumentInitialization)
        {
            try
            {
                SetBscanStyleInstrumentInitializationMode(lansavexHost._host, bscanStyleInstrumentInitialization);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// A false result is returned as is; only an ExternalException during the call becomes an
        /// exception.
        /// </summary>
        public Boolean InvokeCheckTargetDevice(LansavexInstrument.LansavexHost lansavexHost, String targetDevs)
        {
            try
            {
                return CheckTargetDevice(lansavexHost._host, targetDevs);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// cells, ids and options are combined by Requirements2Json into one JSON object for native
        /// code. Any non-zero result code, positive or negative, counts as failure. That check runs
        /// after the try block, outside the ExternalException handler.
        /// </summary>
        public void InvokeInitializeLansavexSiInstrument(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int[] cells, string[] ids, Dictionary<string, string[]> options)
        {
            int resultCode;
            try
            {
                resultCode = InitializeLansavexSiInstrument(lansavexHost._host, requestedFeatures, Requirements2Json(cells, ids, options));
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode != 0)
                throw new LansavexException("InitializeLansavexSiInstrument exception");
        }

        /// <summary>
        /// The other hosts are flattened, in order, into an array of their raw pointers, and its
        /// length is passed as the count; an empty array gives a count of zero. A null array throws
        /// NullReferenceException, which is not translated. As with initialization, any non-zero
        /// result is a failure.
        /// </summary>
        public void InvokeActivateLansavexSiInstrument(LansavexInstrument.LansavexHost lansavexHost, LansavexInstrument.LansavexHost[] otherLansavexHosts)
        {
            int resultCode;
            try
            {
                var otherLansavexHostPointers = new IntPtr[otherLansavexHosts.Length];
                for (int i = 0; i < otherLansavexHosts.Length; i++)
                    otherLansavexHostPointers[i] = otherLansavexHosts[i]._host;
                resultCode = ActivateLansavexSiInstrument(lansavexHost._host, otherLansavexHostPointers.Length, otherLansavexHostPointers);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode != 0)
                throw new LansavexException("ActivateLansavexSiInstrument exception");
        }

        /// <summary>
        /// Uses the same pointer flattening and the same non-zero failure rule as
        /// InvokeActivateLansavexSiInstrument, but calls the statics preload entry point.
        /// </summary>
        public void InvokePreloadLansavexSiInstrumentStatics(LansavexInstrument.LansavexHost lansavexHost, LansavexInstrument.LansavexHost[] otherLansavexHosts)
        {
            int resultCode;
            try
            {
                var otherLansavexHostPointers = new IntPtr[otherLansavexHosts.Length];
                for (int i = 0; i < otherLansavexHosts.Length; i++)
                    otherLansavexHostPointers[i] = otherLansavexHosts[i]._host;
                resultCode = PreloadLansavexSiInstrumentStatics(lansavexHost._host, otherLansavexHostPointers.Length, otherLansavexHostPointers);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode != 0)
                throw new LansavexException("PreloadLansavexSiInstrumentStatics exception");
        }

        /// <summary>
        /// Unlike the initialize and activate wrappers, only a negative code is a failure here.
        /// Zero and positive codes are returned as the instrument index. Requirements are
        /// serialized exactly as in InvokeInitializeLansavexSiInstrument.
        /// </summary>
        public int InvokeGetLansavexSiInstrumentIndexByRequirements(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int[] cells, string[] ids, Dictionary<string, string[]> options)
        {
            int resultCode;
            try
            {
                resultCode = GetLansavexSiInstrumentIndexByRequirements(lansavexHost._host, requestedFeatures, Requirements2Json(cells, ids, options));
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode < 0)
                throw new LansavexException("GetLansavexSiInstrumentIndexByRequirements exception");
            return resultCode;
        }

        /// <summary>
        /// Uses the same negative-is-failure rule, but the type index goes to native code as a
        /// plain int, with no JSON.
        /// </summary>
        public int InvokeGetLansavexSiInstrumentIndexByTypeIndex(LansavexInstrument.LansavexHost lansavexHost, string requestedFeatures, int typeIndex)
        {
            int resultCode;
            try
            {
                resultCode = GetLansavexSiInstrumentIndexByTypeIndex(lansavexHost._host, requestedFeatures, typeIndex);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode < 0)
                throw new LansavexException("GetLansavexSiInstrumentIndexByTypeIndex exception");
            return resultCode;
        }
        /// <summary>
        /// Each optional setting becomes a pair of native arguments: a flag that is true when the
        /// caller supplied a value, followed by that value or its default of 0 or false. For
        /// example, dbgLevel 3 with every bool left null sends true, 3, false, false, false, false,
        /// false, false. Negative results throw; any other result is returned to the caller.
        /// </summary>
        public int InvokeChangeLansavexSiIpConfig(LansavexInstrument.LansavexHost lansavexHost, int? dbgLevel, bool? dbgUart, bool? dbgJtag, bool? dbgHeartbeat)
        {
            int resultCode;
            try
            {
                resultCode = ChangeLansavexSiIpConfig(lansavexHost._host, dbgLevel != null, dbgLevel.GetValueOrDefault(), dbgUart != null, dbgUart.GetValueOrDefault(), dbgJtag != null, dbgJtag.GetValueOrDefault(), dbgHeartbeat != null, dbgHeartbeat.GetValueOrDefault());
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (resultCode < 0)
                throw new LansavexException("ChangeLansavexSiIpConfig exception");
            return resultCode;
        }

        /// <summary>
        /// dbgLevel is the reported levels ANDed with the reported mask; for example, mask 0b0110
        /// and levels 0b1011 give 0b0010. Each bool setting is null when its matching capable flag
        /// comes back false, and otherwise carries the reported state. The out values are assigned
        /// before the result code is checked. Negative codes throw; others are returned.
        /// </summary>
        public int InvokeQueryLansavexSiIpConfig(LansavexInstrument.LansavexHost lansavexHost, out int dbgLevelMask, out int dbgLevel, out bool? dbgUart, out bool? dbgJtag, out bool? dbgHeartbeat)
        {
            int dbgLevelsMask = 0, dbgLevels = 0;
            bool dbgUartCapable = false, dbgUarted = false, dbgJtagCapable = false, dbgJtaged = false, dbgHeartbeatCapable = false, dbgHearted = false;
            int resultCode;
            try
            {
                resultCode = QueryLansavexSiIpConfig(lansavexHost._host, out dbgLevelsMask, out dbgLevels, out dbgUartCapable, out dbgUarted, out dbgJtagCapable, out dbgJtaged, out dbgHeartbeatCapable, out dbgHearted);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            dbgLevelMask = dbgLevelsMask;
            dbgLevel = dbgLevels & dbgLevelMask;
            dbgUart = dbgUartCapable ? (bool?)dbgUarted : null;
            dbgJtag = dbgJtagCapable ? (bool?)dbgJtaged : null;
            dbgHeartbeat = dbgHeartbeatCapable ? (bool?)dbgHearted : null;
            if (resultCode < 0)
                throw new LansavexException("QueryLansavexSiIpConfig exception");
            return resultCode;
        }

        /// <summary>
        /// Allocates a StringBuilder with the requested capacity and passes that same capacity as
        /// the limit, so native code is told the size of the buffer that actually exists. A
        /// negative status raises LansavexException; otherwise the buffer contents come back as a
        /// string.
        /// </summary>
        public string InvokeFetchLansavexSiDebugJtagOutput(LansavexInstrument.LansavexHost lansavexHost, int debugOutputMaxLength)
        {
            var result = new StringBuilder(debugOutputMaxLength);
            try
            {
                if (FetchLansavexSiDebugJtagOutput(lansavexHost._host, result, result.Capacity) < 0)
                    throw new LansavexException("FetchLansavexSiDebugJtagOutput exception");
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            return result.ToString();
        }

        /// <summary>
        /// consecutive defaults to false. length and cellsCount are forwarded as given and are not
        /// compared with the array lengths here.
        /// </summary>
        public void InvokeDirectScanchainWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, ScanCellAddress[] cells, int[] writeValues, bool consecutive = false)
        {
            try
            {
                DirectScanchainWriteBurst(scanchainHandler, scanchainIndex, length, cellsCount, cells, writeValues, consecutive);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeDirectScanchainReadWriteBurst(IntPtr scanchainHandler, int scanchainIndex, int length, int cellsCount, ScanCellAddress[] cells, int[] writeValues, int[] readValues, bool consecutive = false)
        {
            try
            {
                DirectScanchainReadWriteBurst(scanchainHandler, scanchainIndex, length, cellsCount, cells, writeValues, readValues, consecutive);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        /// <summary>
        /// Returns the native one-byte result directly, so a false poll outcome does not throw.
        /// </summary>
        public bool InvokeDirectScanchainPoll(IntPtr scanchainHandler, int scanchainIndex, int cellsCount, ScanCellAddress[] cells, int[] writeValues, int[] expectValues, int loops, int usWaitTimeBetweenLoops)
        {
            try
            {
                return DirectScanchainPoll(scanchainHandler, scanchainIndex, cellsCount, cells, writeValues, expectValues, loops, usWaitTimeBetweenLoops);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        /// <summary>
        /// The boolean returned by DirectScanchainRunIdle is discarded, so the caller learns of
        /// trouble only through an ExternalException.
        /// </summary>
        public void InvokeDirectScanchainRunIdle(IntPtr scanchainHandler, int scanchainIndex, int cycles)
        {
            try
            {
                DirectScanchainRunIdle(scanchainHandler, scanchainIndex, cycles);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        public void InvokeDirectScanchainReset(IntPtr scanchainHandler)
        {
            try
            {
                DirectScanchainReset(scanchainHandler);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The four raw-scan overloads differ only in the two flags they pass to
        /// InvokeDirectScanchainRawScan: IR or DR, and whether shifted-out data is returned. This
        /// DR overload asks for readback.
        /// </summary>
        public void InvokeDirectScanchainRawDrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, out string returnDataHex)
        {
            InvokeDirectScanchainRawScan(scanchainHandler, scanchainIndex, shiftLength, false, dataHex, true, out returnDataHex);
        }

        /// <summary>
        /// Asks for no readback, so no buffer is allocated and the discarded out value is null.
        /// </summary>
        public void InvokeDirectScanchainRawDrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex)
        {
            string tmp;
            InvokeDirectScanchainRawScan(scanchainHandler, scanchainIndex, shiftLength, false, dataHex, false, out tmp);
        }

        /// <summary>
        /// IR counterpart of the DR overload that returns the shifted-out data.
        /// </summary>
        public void InvokeDirectScanchainRawIrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex, out string returnDataHex)
        {
            InvokeDirectScanchainRawScan(scanchainHandler, scanchainIndex, shiftLength, true, dataHex, true, out returnDataHex);
        }

        public void InvokeDirectScanchainRawIrScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, string dataHex)
        {
            string tmp;
            InvokeDirectScanchainRawScan(scanchainHandler, scanchainIndex, shiftLength, true, dataHex, false, out tmp);
        }

        public void InvokeDirectScanchainFlush(IntPtr scanchainHandler, int scanchainIndex)
        {
            try
            {
                DirectScanchainFlush(scanchainHandler, scanchainIndex);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The buffer holds shiftLength / 4 hex digits, plus one more for a partial nibble, plus
        /// the terminator. For example, shiftLength 10 gives 2 + 1 + 1 = 4, room for three digits
        /// and the null; a multiple of four such as 8 gives 4 and leaves one spare slot. Without
        /// readback no buffer exists, a size of zero is passed, and returnDataHex ends up null.
        /// </summary>
        private void InvokeDirectScanchainRawScan(IntPtr scanchainHandler, int scanchainIndex, int shiftLength, bool isIr, string dataHex, bool isReadBackNeeded, out string returnDataHex)
        {
            // add one for the terminating null character
            int requiredBufferSize = shiftLength / 4 + 1 + 1;
            var returnBufferHex = isReadBackNeeded ? new StringBuilder(requiredBufferSize) : null;
            try
            {
                if (isIr)
                    DirectScanchainRawIrScan(scanchainHandler, scanchainIndex, shiftLength, dataHex, returnBufferHex, isReadBackNeeded ? returnBufferHex.Capacity : 0);
                else
                    DirectScanchainRawDrScan(scanchainHandler, scanchainIndex, shiftLength, dataHex, returnBufferHex, isReadBackNeeded ? returnBufferHex.Capacity : 0);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
            // Converted only after the native call returns, so the string holds what native code
            // wrote into the buffer.
            returnDataHex = returnBufferHex == null ? null : returnBufferHex.ToString();
        }

        #endregion

        #region JSON for requirements

        /// <summary>
        /// The fields are public because JavaScriptSerializer serializes public fields, and their
        /// names become the JSON keys cells, ids and options.
        /// </summary>
        [Serializable]
        private class JsonRequirements
        {
            public int[] cells;
            public string[] ids;
            public Dictionary<string, string[]> options;
        }

        /// <summary>
        /// Produces one JSON object. For example, cells {1, 2}, ids {"a"} and options mapping "k"
        /// to {"v"} serialize to {"cells":[1,2],"ids":["a"],"options":{"k":["v"]}}. A null argument
        /// is written as a JSON null under its key rather than being left out.
        /// </summary>
        private string Requirements2Json(int[] cells, string[] ids, Dictionary<string, string[]> options)
        {
            JsonRequirements requirements = new JsonRequirements();
            requirements.cells = cells;
            requirements.ids = ids;
            requirements.options = options;
            return new JavaScriptSerializer().Serialize(requirements);
        }

        #endregion

        // This is the centralized access to A.lc.gb and therefore access to JTAG devices. 
        // Actually no functional reason for this centralization, but target device checking
        // is expected to access JTAG devices, so why not centralize the access to it here.
        readonly A.A lc;

        // Remember the type of the class or method where we received the provider.
        // We need it when calling lc.gb.
        Type instrumentType;
    }
}
