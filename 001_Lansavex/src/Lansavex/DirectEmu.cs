/*
 * Exposes emulator operations for one named target. Both constructors store the target string and
 * resolve it once through GetQitosHost. That host is then passed to each call on the emulator
 * provider. Report, debug-port and core-init calls instead pass the target string to base
 * EmuInstrument methods, and ResetTap goes through the instrument provider with ScanChainHandler.
 * The internal constructor lets a caller supply the emulator, instrument and reporter providers,
 * with a ReportHandler built over the testbus reporter. The public one passes only the testbus to
 * the base.
 */
namespace Lansavex
{
    public class DirectEmu : EmuInstrument
    {
        private readonly QitosHost host;
        private readonly string target;
        public DirectEmu(Testbus testbus, string target) : base(testbus)
        {
            this.target = target;
            host = GetQitosHost(target);
        }
        internal DirectEmu(IEmuInstrumentProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, string target) : base(provider, testbus, instrumentProvider, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            this.target = target;
            host = GetQitosHost(target);
        }

        public void ResetTap()
        {
            // The reset uses the scan chain handler from the base class, not the resolved host.
            this.InstrumentProvider.InvokeDirectScanchainReset(ScanChainHandler);
        }
        public void Jtagctrl()
        {
            _provider.InvokeEmuInstrumentJtagCtrl(host);
        }

        public void ReportDeviceInfo()
        {
            ReportDeviceInfo(target);
        }

        /// <summary>
        /// Both out values come straight from the provider for this host; no range check is made on
        /// them here.
        /// </summary>
        public void GetDataBufferAddress(out ulong address, out ulong bufSize)
        {
            _provider.InvokeEmuInstrumentDataBufferAddress(host, out address, out bufSize);
        }

        public void ReadDebugPortId(out uint chipId)
        {
            ReadDebugPortId(target, out chipId);
        }

        public void CoreInit()
        {
            CoreInit(target);
        }

        /// <summary>
        /// CoreHold, CoreContinue, CoreStop and CoreStart each forward to the provider for the same
        /// host; CoreStart also passes on the address it is given.
        /// </summary>
        public void CoreHold()
        {
            _provider.InvokeEmuInstrumentCoreHold(host);
        }

        public void CoreContinue()
        {
            _provider.InvokeEmuInstrumentCoreContinue(host);
        }

        public void CoreStop()
        {
            _provider.InvokeEmuInstrumentCoreStop(host);
        }

        public void CoreStart(ulong address)
        {
            _provider.InvokeEmuInstrumentCoreStart(host, address);
        }

        public void WriteRegister(int register, uint value)
        {
            _provider.InvokeEmuInstrumentWriteRegister(host, register, value);
        }

        public void ReadRegister(int register, out uint value)
        {
            _provider.InvokeEmuInstrumentReadRegister(host, register, out value);
        }

        /// <summary>
        /// The single-word overloads move one uint at the address. The overloads taking bytes and
        /// filepath move a block between memory and a file, and this block WriteMemory always
        /// starts at file offset 0.
        /// </summary>
        public void WriteMemory(ulong address, uint data)
        {
            _provider.InvokeEmuInstrumentWriteMemory(host, address, data);
        }

        public void ReadMemory(ulong address, out uint data)
        {
            _provider.InvokeEmuInstrumentReadMemory(host, address, out data);
        }

        public void ReadMemory(ulong address, uint bytes, string filepath)
        {
            _provider.InvokeEmuInstrumentReadMemory(host, address, bytes, filepath);
        }

        public void WriteMemory(ulong address, uint bytes, string filepath)
        {
            _provider.InvokeEmuInstrumentWriteMemory(host, address, bytes, filepath, 0);
        }

        public void ReportUartOnJtag()
        {
            _provider.InvokeEmuInstrumentReportUartOnJtag(host);
        }

        /// <summary>
        /// status is set by the provider; the two response strings default to empty and are passed
        /// through as given.
        /// </summary>
        public void ExecTOSCmd(string cmd, out int status, string failResponse = "", string successResponse = "")
        {
            _provider.InvokeEmuInstrumentExecTOSCmd(host, cmd, out status, failResponse, successResponse);
        }

        private void Init()
        {
        }
    }
}
