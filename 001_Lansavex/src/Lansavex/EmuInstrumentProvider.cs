/*
 * Wraps the LansavexCore entry points that create, drive and release native QITOS hosts. Each
 * public method unwraps the QitosHost pointer and calls the matching native function. An
 * ExternalException from the call becomes a LansavexCoreException. Where the native function
 * returns an int, a non-zero value becomes a LansavexException named after the operation. Entry
 * points declared void give no status, so their wrappers can only report interop failures.
 */
namespace Lansavex
{
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    internal class EmuInstrumentProvider : IEmuInstrumentProvider
    {
        #region Invocations from LansavexCore Library
        /// <summary>
        /// The imports give no CharSet, so string parameters are marshalled with the default
        /// platform-invoke string conversion, and StringBuilder results come back the same way.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateQitosHost(IntPtr handler, int scanchainIndex, int targetIndex);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeQitosHost(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EmuInstrumentReadChipId(IntPtr qitosHost, out uint chipId);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EmuInstrumentDeviceInfo(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentLoadQitos(IntPtr qitosHost);

        /// <summary>
        /// Receives the comma-joined feature list built by EmuInstrument.InitializeQitos.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCheckQitosFwFeatures(IntPtr qitosHost, string firmwareFeatures);

        /// <summary>
        /// The caller supplies the buffer and its capacity, so the native side knows how many
        /// characters it may write.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentGetQitosFwFeature(IntPtr qitosHost, string features, StringBuilder retValue, int returnBufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCoreInit(IntPtr qitosHost);

        /// <summary>
        /// The optional boardName default applies only to direct calls; InvokeSetSocLibrary always
        /// passes the value it is given.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetSoCLibrary(IntPtr qitosHost, string libraryFilename, string boardName = "");

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EmuInstrumentSetReportLevel(IntPtr qitosHost, int level);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EmuInstrumentDataBufferAddress(IntPtr qitosHost, out ulong address, out ulong bufSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EmuInstrumentJtagCtrl(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCoreHold(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCoreContinue(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCoreStop(IntPtr qitosHost);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentCoreStart(IntPtr qitosHost, ulong address);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentWriteRegister(IntPtr qitosHost, int register, uint value);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentReadRegister(IntPtr qitosHost, int register, out uint value);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentWriteMemory(IntPtr qitosHost, ulong address, uint data);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentReadMemory(IntPtr qitosHost, ulong address, out uint data);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentReadMemoryToFile(IntPtr qitosHost, ulong address, uint bytes, string filepath);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentWriteMemoryFromFile(IntPtr qitosHost, ulong address, uint bytes, string filepath, uint fileOffset);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentReportUartOnJtag(IntPtr qitosHost);

        /// <summary>
        /// Has two results: the int return says whether the command could be executed, and status
        /// carries the target's outcome that the caller evaluates.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EmuInstrumentExecTOSCmd(IntPtr qitosHost, string cmd, out int status, string failResponse = "", string successResponse = "");
        #endregion

        /// <summary>
        /// The pointer returned by the native side is wrapped without a check on its value, so this
        /// method reports a failure only through an interop exception.
        /// </summary>
        public EmuInstrument.QitosHost InvokeCreateQitosHost(IntPtr handler, int scanchainIndex, int targetIndex)
        {
            try
            {
                return new EmuInstrument.QitosHost(CreateQitosHost(handler, scanchainIndex, targetIndex));
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Releases the native host; EmuInstrument.Dispose calls it once for each host it created.
        /// </summary>
        public void InvokeDisposeQitosHost(EmuInstrument.QitosHost qitosHost)
        {
            try
            {
                DisposeQitosHost(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The native function returns void, so chipId is whatever the library wrote; only an
        /// interop exception can signal failure here.
        /// </summary>
        public void InvokeEmuInstrumentReadChipId(EmuInstrument.QitosHost qitosHost, out uint chipId)
        {
            try
            {
                EmuInstrumentReadChipId(qitosHost._host, out chipId);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeEmuInstrumentDeviceInfo(EmuInstrument.QitosHost qitosHost)
        {
            try
            {
                EmuInstrumentDeviceInfo(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Called by InitializeQitos before a firmware load, as well as through
        /// EmuInstrument.CoreInit.
        /// </summary>
        public void InvokeEmuInstrumentCoreInit(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentCoreInit(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentCoreInit exception");
            }
        }

        /// <summary>
        /// Used only after a core init in InitializeQitos, both when the version probe gives
        /// another status and when it throws.
        /// </summary>
        public void InvokeEmuInstrumentLoadQitos(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentLoadQitos(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("InvokeEmuInstrumentLoadQitos exception");
            }
        }

        /// <summary>
        /// A non-zero status stops InitializeQitos, because that call sits outside its try block.
        /// </summary>
        public void InvokeEmuInstrumentcheckQitosFwFeatures(EmuInstrument.QitosHost qitosHost, string firmwareFeatures)
        {
            int status;
            try
            {
                status = EmuInstrumentCheckQitosFwFeatures(qitosHost._host, firmwareFeatures);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentcheckQitosFwFeatures exception");
            }
        }

        /// <summary>
        /// Allocates a 256-character StringBuilder and passes the same size to the native side. The
        /// result is copied out only after a zero return code. On a non-zero code the out string
        /// stays unset and the method throws instead.
        /// </summary>
        public void InvokeEmuInstrumentgetQitosFwFeature(EmuInstrument.QitosHost qitosHost, string feature, out string value)
        {
            int returnCode;
            int returnBufferSize = 256;
            var builder = new StringBuilder(returnBufferSize);

            try
            {
                returnCode = EmuInstrumentGetQitosFwFeature(qitosHost._host, feature, builder, returnBufferSize);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (returnCode != 0)
            {
                throw new LansavexException("EmuInstrumentgetQitosFwFeature exception");
            }

            // The returned text can carry spaces and surrounding quotes; InitializeQitos trims and
            // strips them itself.
            value = builder.ToString();
        }

        /// <summary>
        /// Void on the native side; only interop failures are turned into exceptions, so a bad
        /// library name is not reported here.
        /// </summary>
        public void InvokeSetSocLibrary(EmuInstrument.QitosHost qitosHost, string libraryFilename, string boardName)
        {
            try
            {
                SetSoCLibrary(qitosHost._host, libraryFilename, boardName);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// The level is passed as the underlying integer of the DebugInfoLevel enum, so native code
        /// sees its numeric value.
        /// </summary>
        public void InvokeEmuInstrumentSetReportLevel(EmuInstrument.QitosHost qitosHost, DebugInfoLevel level)
        {
            try
            {
                EmuInstrumentSetReportLevel(qitosHost._host, (int)level);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Void on the native side, so success cannot be confirmed beyond the absence of an interop
        /// exception.
        /// </summary>
        public void InvokeEmuInstrumentJtagCtrl(EmuInstrument.QitosHost qitosHost)
        {
            try
            {
                EmuInstrumentJtagCtrl(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Both out values come straight from the native call without any check; only an interop
        /// exception is reported.
        /// </summary>
        public void InvokeEmuInstrumentDataBufferAddress(EmuInstrument.QitosHost qitosHost, out ulong address, out ulong bufSize)
        {
            try
            {
                EmuInstrumentDataBufferAddress(qitosHost._host, out address, out bufSize);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Hold, Continue, Stop and Start share the same status handling: any non-zero return
        /// throws a LansavexException that names the operation.
        /// </summary>
        public void InvokeEmuInstrumentCoreHold(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentCoreHold(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentCoreHold exception");
            }
        }

        public void InvokeEmuInstrumentCoreContinue(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentCoreContinue(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentCoreContinue exception");
            }
        }

        public void InvokeEmuInstrumentCoreStop(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentCoreStop(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentCoreStop exception");
            }
        }

        /// <summary>
        /// The start address is passed as a 64-bit unsigned value without any alignment or range
        /// check on the managed side.
        /// </summary>
        public void InvokeEmuInstrumentCoreStart(EmuInstrument.QitosHost qitosHost, ulong address)
        {
            int status;

            try
            {
                status = EmuInstrumentCoreStart(qitosHost._host, address);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentCoreStart exception");
            }
        }

        /// <summary>
        /// The register number and value go to the native side unchanged; an invalid register shows
        /// up only as a non-zero status.
        /// </summary>
        public void InvokeEmuInstrumentWriteRegister(EmuInstrument.QitosHost qitosHost, int register, uint value)
        {
            int status;

            try
            {
                status = EmuInstrumentWriteRegister(qitosHost._host, register, value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentWriteRegister exception");
            }
        }

        /// <summary>
        /// value is written by the native call before the status check, and on a non-zero status
        /// the exception keeps the caller from using it.
        /// </summary>
        public void InvokeEmuInstrumentReadRegister(EmuInstrument.QitosHost qitosHost, int register, out uint value)
        {
            int status;

            try
            {
                status = EmuInstrumentReadRegister(qitosHost._host, register, out value);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentReadRegister exception");
            }
        }

        /// <summary>
        /// Writes a single 32-bit word; the overload taking a file path and offset transfers a
        /// range of bytes instead.
        /// </summary>
        public void InvokeEmuInstrumentWriteMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint data)
        {
            int status;

            try
            {
                status = EmuInstrumentWriteMemory(qitosHost._host, address, data);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentWriteMemory exception");
            }
        }

        /// <summary>
        /// Reads a single 32-bit word at the address; the overload with a byte count and file path
        /// writes the range to a file instead.
        /// </summary>
        public void InvokeEmuInstrumentReadMemory(EmuInstrument.QitosHost qitosHost, ulong address, out uint data)
        {
            int status;

            try
            {
                status = EmuInstrumentReadMemory(qitosHost._host, address, out data);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentReadMemory exception");
            }
        }

        /// <summary>
        /// Uses the same exception text as the single-word read, so the message alone does not show
        /// which overload failed.
        /// </summary>
        public void InvokeEmuInstrumentReadMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint bytes, string filepath)
        {
            int status;

            try
            {
                status = EmuInstrumentReadMemoryToFile(qitosHost._host, address, bytes, filepath);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentReadMemory exception");
            }
        }

        /// <summary>
        /// Takes bytes starting at fileOffset in the file and writes them to memory at address; its
        /// error text matches the single-word write.
        /// </summary>
        public void InvokeEmuInstrumentWriteMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint bytes, string filepath, uint fileOffset)
        {
            int status;

            try
            {
                status = EmuInstrumentWriteMemoryFromFile(qitosHost._host, address, bytes, filepath, fileOffset);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentWriteMemory exception");
            }
        }

        /// <summary>
        /// Any non-zero status is reported through the same exception path as the other
        /// status-returning calls.
        /// </summary>
        public void InvokeEmuInstrumentReportUartOnJtag(EmuInstrument.QitosHost qitosHost)
        {
            int status;

            try
            {
                status = EmuInstrumentReportUartOnJtag(qitosHost._host);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (status != 0)
            {
                throw new LansavexException("EmuInstrumentReportUartOnJtag exception");
            }
        }

        /// <summary>
        /// A zero retCode means only that the command was executed; the caller has to judge the
        /// status itself. InitializeQitos treats any status other than -0x55 as a version mismatch.
        /// </summary>
        public void InvokeEmuInstrumentExecTOSCmd(EmuInstrument.QitosHost qitosHost, string cmd, out int status, string failResponse, string successResponse)
        {
            int retCode;

            try
            {
                retCode = EmuInstrumentExecTOSCmd(qitosHost._host, cmd, out status, failResponse, successResponse);
            }
            catch (ExternalException)
            {
                throw new LansavexCoreException();
            }

            if (retCode != 0)
            {
                throw new LansavexException("EmuInstrumentExecTOSCmd exception");
            }
        }
    }
}
