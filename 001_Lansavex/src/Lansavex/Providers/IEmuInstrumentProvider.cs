/*
 * Works on a second kind of host object, created from an IntPtr handler plus a scan chain index
 * and a target index, and released with InvokeDisposeQitosHost. Each call between creation and
 * disposal takes that host. The calls cover device info and chip id, core init, hold, continue,
 * stop and start at an address, register and memory access, and execution of text commands. Memory
 * access has two overloads in each direction: one moves a single uint at an address, and the other
 * moves a byte count between target memory and a file.
 */
using System;

namespace Lansavex
{
    internal interface IEmuInstrumentProvider
    {
        EmuInstrument.QitosHost InvokeCreateQitosHost(IntPtr handler, int scanchainIndex, int targetIndex);
        void InvokeDisposeQitosHost(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentDeviceInfo(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentReadChipId(EmuInstrument.QitosHost qitosHost, out uint chipId);
        void InvokeEmuInstrumentCoreInit(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentLoadQitos(EmuInstrument.QitosHost qitosHost);
        /// <summary>
        /// These two calls work with firmware features named by string. The first checks a list of
        /// features, and the second reads one feature's value back through an out string.
        /// </summary>
        void InvokeEmuInstrumentcheckQitosFwFeatures(EmuInstrument.QitosHost qitosHost, string firmwareFeatures);
        void InvokeEmuInstrumentgetQitosFwFeature(EmuInstrument.QitosHost qitosHost, string feature, out string value);
        /// <summary>
        /// boardName is optional, so callers can pass only the library file name.
        /// </summary>
        void InvokeSetSocLibrary(EmuInstrument.QitosHost qitosHost, string libraryFilename, string boardName = "");
        void InvokeEmuInstrumentSetReportLevel(EmuInstrument.QitosHost qitosHost, DebugInfoLevel level);
        void InvokeEmuInstrumentJtagCtrl(EmuInstrument.QitosHost qitosHost);
        /// <summary>
        /// Returns both the start address and the size of a data buffer as ulong values.
        /// </summary>
        void InvokeEmuInstrumentDataBufferAddress(EmuInstrument.QitosHost qitosHost, out ulong address, out ulong bufSize);
        void InvokeEmuInstrumentCoreHold(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentCoreContinue(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentCoreStop(EmuInstrument.QitosHost qitosHost);
        void InvokeEmuInstrumentCoreStart(EmuInstrument.QitosHost qitosHost, ulong address);
        void InvokeEmuInstrumentWriteRegister(EmuInstrument.QitosHost qitosHost, int register, uint value);
        void InvokeEmuInstrumentReadRegister(EmuInstrument.QitosHost qitosHost, int register, out uint value);
        void InvokeEmuInstrumentWriteMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint data);
        void InvokeEmuInstrumentReadMemory(EmuInstrument.QitosHost qitosHost, ulong address, out uint data);
        void InvokeEmuInstrumentReadMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint bytes, string filepath);
        /// <summary>
        /// fileOffset defaults to 0u, so by default the data is taken from the start of the file.
        /// </summary>
        void InvokeEmuInstrumentWriteMemory(EmuInstrument.QitosHost qitosHost, ulong address, uint bytes, string filepath, uint fileOffset = 0u);
        void InvokeEmuInstrumentReportUartOnJtag(EmuInstrument.QitosHost qitosHost);
        /// <summary>
        /// The default response strings "ERROR:" and "STATUS: SUCCESS" can be overridden per call.
        /// The outcome is returned through the out status.
        /// </summary>
        void InvokeEmuInstrumentExecTOSCmd(EmuInstrument.QitosHost qitosHost, string cmd, out int status, string failResponse = "ERROR:", string successResponse = "STATUS: SUCCESS");
    }
}
