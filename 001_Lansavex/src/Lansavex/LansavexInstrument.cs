using System;

namespace Lansavex
{
    /// <summary>
    /// The LANSAVEX instrument family
    /// </summary>
    public abstract class LansavexInstrument : Instrument
    {
        /// <summary>
        /// Holds a native instrument handle. A zero pointer is rejected, so a stored host never
        /// holds IntPtr.Zero.
        /// </summary>
        internal class LansavexHost
        {
            internal readonly IntPtr _host;
            internal LansavexHost(IntPtr host)
            {
                if (host == IntPtr.Zero) throw new ArgumentNullException("LansavexHost");
                _host = host;
            }
        }

        /// <summary>
        /// Array of LansavexHosts. Indexes will be filled in the future
        /// </summary>
        private protected LansavexHost[][] Hosts;

        private string _ipLibrary;
        private bool _bscanStyleInstrumentInitialization;

        /// <summary>
        /// LansavexInstrument constructor
        /// </summary>
        /// <param name="testbus">Initilaized testbus object</param>
        private protected LansavexInstrument(Testbus testbus) : this(new InstrumentProvider(testbus.lc), testbus, new ReportHandler(testbus.Reporter)) { }

        private protected LansavexInstrument(IInstrumentProvider provider, Testbus testbus, ReportHandler reportHandler) : base(provider, testbus, reportHandler)
        {
            // One row per scan chain and one slot per device, sized once here. Slots stay null
            // until GetLansavexHost creates the host.
            Hosts = new LansavexHost[ScanchainCount][];
            for (var scanchain = 0; scanchain < Hosts.Length; scanchain++)
            {
                Hosts[scanchain] = new LansavexHost[testbus.GetDeviceCount(scanchain)];
            }
            // Every slot is still null, so the setter only stores the value. Each host receives it
            // when it is created.
            IpLibrary = testbus.IpLibrary;
        }

        /// <summary>
        /// Performs cleanup of internal structures of an instrument
        /// This function invokes automatically during the destructor of specific instrumtent.
        /// Never use this directly in the end-user code
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            for (var scanchain = 0; scanchain < Hosts.Length; scanchain++)
            {
                for (var device = 0; device < Hosts[scanchain].Length; device++)
                {
                    if (Hosts[scanchain][device] != null)
                    {
                        InstrumentProvider.InvokeDisposeLansavexHost(Hosts[scanchain][device]);
                        // Cleared so a second Dispose does not release the same host again.
                        Hosts[scanchain][device] = null;
                    }
                }
            }

            if (disposing) GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Set up JTAG patter library (IPL file) used to set up the tester
        /// </summary>
        public string IpLibrary { get => _ipLibrary; set { _ipLibrary = value; InvokeOnAllHosts((host) => InstrumentProvider.InvokeSetIpLibrary(host, _ipLibrary)); } }

        /// <summary>
        /// Specifies how much debug information will be collected and displayed in the Test Report
        /// </summary>
        public override DebugInfoLevel DebugInfoLevel
        {
            set
            {
                base.DebugInfoLevel = value;
                // Hosts is still null if this setter runs before the constructor assigns it.
                if (Hosts == null) return;
                foreach (var hosts in Hosts)
                {
                    foreach (var host in hosts)
                    {
                        if (host != null)
                        {
                            // Error turns both debug flags off, Info turns on only the first, and
                            // Debug and deeper levels turn on both.
                            switch (DebugInfoLevel)
                            {
                                case DebugInfoLevel.Error:
                                    InstrumentProvider.InvokeSetDebugMode(host, false, false);
                                    break;
                                case DebugInfoLevel.Info:
                                    InstrumentProvider.InvokeSetDebugMode(host, true, false);
                                    break;
                                case DebugInfoLevel.Debug:
                                case DebugInfoLevel.Trace:
                                case DebugInfoLevel.Jtag:
                                case DebugInfoLevel.JtagDeep:
                                    InstrumentProvider.InvokeSetDebugMode(host, true, true);
                                    break;
                                default:
                                    // Throws only when some host exists, and base.DebugInfoLevel
                                    // has already been set by then.
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets initial instruction used for instrument initalization during jtag reset
        /// </summary>
        public bool BscanStyleInstrumentInitialization { get => _bscanStyleInstrumentInitialization; set { _bscanStyleInstrumentInitialization = value; InvokeOnAllHosts((host) => InstrumentProvider.InvokeSetBscanStyleInstrumentInitializationMode(host, _bscanStyleInstrumentInitialization)); } }

        /// <summary>
        /// Gets lansavexHost for the specific device location (dot-formatted location reduced by scanchain)
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        private protected LansavexHost GetLansavexHost(string location) => GetLansavexHost(Testbus.GetDeviceLocation(location));

        /// <summary>
        /// Gets lansavexHost for the device location by fully qualified dot-formatted location
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        private protected LansavexHost GetLansavexHostByFullLocation(string location) => GetLansavexHost(Testbus.GetDeviceLocationByFullLocation(location));

        private protected LansavexHost GetLansavexHost(Testbus.DeviceLocation location)
        {
            // Checked before any host is created.
            if (Testbus == null || Testbus.IsClosed()) throw new LansavexException("Invalid testbus");

            if (Hosts[location.ScanchainIndex][location.DeviceIndex] == null)
            {
                // Hosts are created on first use of a device. Re-running the setters below pushes
                // the stored settings to the new host. Because the setters iterate all hosts,
                // existing hosts receive the same settings again.
                Hosts[location.ScanchainIndex][location.DeviceIndex] = InstrumentProvider.InvokeCreateLansavexHost(ScanChainHandler, location.ScanchainIndex, location.DeviceIndex);

                //initialize LANSAVEX instrument
                IpLibrary = _ipLibrary;
                BscanStyleInstrumentInitialization = _bscanStyleInstrumentInitialization;
                DebugInfoLevel = _debugInfoLevel;
            }

            return Hosts[location.ScanchainIndex][location.DeviceIndex];
        }

        private protected void EnsureIpLibraryDefined()
        {
            // Both null and empty throw.
            if (string.IsNullOrEmpty(IpLibrary)) throw new LansavexException("This instrument requires IP library (IPL file) for operation. Use the 'IpLibrary' property to provide .IPL file name/path");
        }

        /// <summary>
        /// Devices without a host are skipped; they get the value when their host is created.
        /// </summary>
        private void InvokeOnAllHosts(Action<LansavexHost> actionInvoke)
        {
            if (Hosts == null) return;
            foreach (var hosts in Hosts)
            {
                foreach (var host in hosts)
                {
                    if (host != null)
                    {
                        actionInvoke(host);
                    }
                }
            }
        }
    }
}
