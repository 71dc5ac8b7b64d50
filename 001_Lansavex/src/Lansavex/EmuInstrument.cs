/*
 * Manages native QITOS host handles, one per device, for instruments that work with the processor
 * part of SoC devices on the testbus, and loads QITOS firmware onto a target when its version does
 * not match. Handles are kept in a jagged array indexed by scanchain and device. GetQitosHost
 * creates each one on first use, after checking the location, and reuses it after that.
 * Debug-level changes are sent to every handle created so far, and Dispose releases all of them
 * natively. InitializeQitos builds the expected firmware version string, checks the required
 * features, probes the target and reloads the firmware when the probe does not confirm a match.
 */
namespace Lansavex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This is the base class for instruments that use the QITOS firmware.
    /// </summary>
    public abstract class EmuInstrument : Instrument
    {
        #region Members
        /// <summary>
        /// Readable by derived classes so they can make their own native calls on hosts obtained
        /// from GetQitosHost.
        /// </summary>
        private protected readonly IEmuInstrumentProvider _provider;
        /// <summary>
        /// The outer index is the scanchain and the inner index is the device on it; a null slot
        /// means no native host has been created for that device yet.
        /// </summary>
        private readonly QitosHost[][] Hosts;

        private string _socLibrary;
        private string _boardName;
        #endregion

        #region Public Properties

        /// <summary>
        /// The SoC library.
        /// </summary>
        public string SocLibrary
        {
            get { return this._socLibrary; }

            set
            {
                _socLibrary = value;
            }
        }

        /// <summary>
        /// The name of board which is used.
        /// </summary>
        public string BoardName
        {
            get { return this._boardName; }

            set
            {
                _boardName = value;
            }
        }

        /// <summary>
        /// The base level is stored first, and then the same level is sent to every host already
        /// created; hosts created later are not reached by this setter.
        /// </summary>
        public override DebugInfoLevel DebugInfoLevel
        {
            set
            {
                base.DebugInfoLevel = value;
                InvokeOnAllHosts(host => _provider.InvokeEmuInstrumentSetReportLevel(host, value));
            }
        }

        #endregion

        #region Constructors

        private protected EmuInstrument(Testbus testbus)
            : this(new EmuInstrumentProvider(), testbus, new InstrumentProvider(testbus.lc), new ReportHandler(testbus.Reporter))
        {
        }

        /// <summary>
        /// Sizes Hosts from ScanchainCount and each scanchain's device count. For example, two
        /// scanchains holding 3 and 1 devices give rows of length 3 and 1, so each DeviceLocation
        /// the testbus resolves maps to one slot.
        /// </summary>
        private protected EmuInstrument(IEmuInstrumentProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, ReportHandler reportHandler)
            : base(instrumentProvider, testbus, reportHandler)
        {
            this._provider = provider;
            Hosts = new QitosHost[ScanchainCount][];

            for (int i = 0; i < Hosts.Length; i++)
            {
                Hosts[i] = new QitosHost[testbus.GetDeviceCount(i)];
            }

            // The SoC library defaults to the testbus value; setting the property later changes
            // what InitializeQitos passes to the native host.
            SocLibrary = testbus.SocLibrary;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Base disposal runs first, and then every native host created through GetQitosHost is
        /// released via the provider.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            InvokeOnAllHosts(host => _provider.InvokeDisposeQitosHost(host));

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets or creates the Qitos host based on the input target.
        /// </summary>
        /// <param name="location">The target location.</param>
        /// <returns>The host</returns>
        private protected QitosHost GetQitosHost(string location)
        {
            return GetQitosHost(this.Testbus.GetDeviceLocation(location));
        }

        private protected QitosHost GetQitosHostByFullLocation(string location)
        {
            return GetQitosHost(this.Testbus.GetDeviceLocationByFullLocation(location));
        }

        /// <summary>
        /// Resolves or creates the host for one device. The testbus must be open. A SoC device is
        /// accepted only when it has embedded TAPs or the location is a SoC TAP. A non-SoC device
        /// is always rejected, with a message that depends on whether the location is an embedded
        /// TAP.
        /// </summary>
        private protected QitosHost GetQitosHost(Testbus.DeviceLocation location)
        {
            if (this.Testbus == null || this.Testbus.IsClosed())
            {
                throw new LansavexException("Invalid testbus");
            }

            if (this.Testbus.IsSocDevice(location))
            {
                if (!this.Testbus.HasEmbeddedTaps(location) && !this.Testbus.IsSocTap(location))
                {
                    throw new LansavexException("Invalid location (use TAP associated with processor part of SoC device): " + this.Testbus.GetDeviceName(location));
                }
            }
            else
            {
                if (this.Testbus.IsSocTap(location))
                {
                    throw new LansavexException("Invalid location, please use main device location, not an embedded TAP: " + this.Testbus.GetDeviceName(location));
                }
                else
                {
                    throw new LansavexException("Invalid location, device is not a SoC FPGA: " + this.Testbus.GetDeviceName(location));
                }
            }

            QitosHost retValue;
            // Lazy creation: the first request for a device creates its native host from the scan
            // chain handler and stores it, and later requests return the same object.
            if (Hosts[location.ScanchainIndex][location.DeviceIndex] == null)
            {
                retValue = _provider.InvokeCreateQitosHost(ScanChainHandler, location.ScanchainIndex, location.DeviceIndex);
                Hosts[location.ScanchainIndex][location.DeviceIndex] = retValue;
                // After a host is created, InfoLevel is set again from the name of the current
                // DebugInfoLevel.
                this.InfoLevel = GetInfoLevelName(this.DebugInfoLevel);
                this.SocLibrary = _socLibrary;
            }
            else
            {
                retValue = Hosts[location.ScanchainIndex][location.DeviceIndex];
            }

            return retValue;
        }

        /// <summary>
        /// Hosts is null until the constructor body assigns it, so a call before then does nothing;
        /// empty slots are skipped, so the action reaches only hosts that were created.
        /// </summary>
        private void InvokeOnAllHosts(Action<QitosHost> actionInvoke)
        {
            if (Hosts == null)
            {
                return;
            }

            foreach (var scanChain in Hosts)
            {
                foreach (QitosHost qitosHost in scanChain)
                {
                    if (qitosHost != null)
                    {
                        actionInvoke(qitosHost);
                    }
                }
            }
        }
        #endregion

        #region Intrument  feature checker

        /// <summary>
        /// Gets or creates the target's host, tells it the SoC library and board name, then builds
        /// the expected version from four firmware feature strings and passes the required feature
        /// list to the native check. The version probe and the reload decision come last.
        /// </summary>
        private protected void InitializeQitos(string target, List<string> instrumentFeatures)
        {
            var qitosHost = GetQitosHost(target);
            int retCode = 0;

            string pv = "";
            string udate = "";
            string utime = "";
            string utz = "";
            string fwVersion = "";

            Report(DebugInfoLevel.Info, "Checking QITOS firmware...");

            _provider.InvokeSetSocLibrary(qitosHost, _socLibrary, _boardName);

            _provider.InvokeEmuInstrumentgetQitosFwFeature(qitosHost, "PLAIN_VERSION", out pv);
            // Each feature value is trimmed and then loses one pair of surrounding double quotes;
            // for example, a value whose text is "v3" with quotes becomes v3.
            pv = pv.Trim();

            // Remove double quotes if found
            if (pv.StartsWith("\"") && pv.EndsWith("\"")) pv = pv.Substring(1, pv.Length - 2);

            _provider.InvokeEmuInstrumentgetQitosFwFeature(qitosHost, "U_BOOT_DATE", out udate);
            udate = udate.Trim();

            // Remove double quotes if found
            if (udate.StartsWith("\"") && udate.EndsWith("\"")) udate = udate.Substring(1, udate.Length - 2);

            _provider.InvokeEmuInstrumentgetQitosFwFeature(qitosHost, "U_BOOT_TIME", out utime);
            utime = utime.Trim();

            // Remove double quotes if found
            if (utime.StartsWith("\"") && utime.EndsWith("\"")) utime = utime.Substring(1, utime.Length - 2);

            _provider.InvokeEmuInstrumentgetQitosFwFeature(qitosHost, "U_BOOT_TZ", out utz);
            utz = utz.Trim();

            // Remove double quotes if found
            if (utz.StartsWith("\"") && utz.EndsWith("\"")) utz = utz.Substring(1, utz.Length - 2);

            // With the values v3, D, T and Z, fwVersion becomes "v3 (D - T Z)", and this is the
            // success text handed to the version probe.
            fwVersion = pv + " (" + udate + " - " + utime + " " + utz + ")";

            // Features are joined with commas, so the list A, B becomes "A,B". A failed check
            // throws here, outside the try below, so it stops initialization instead of causing a
            // reload.
            _provider.InvokeEmuInstrumentcheckQitosFwFeatures(qitosHost, string.Join(",", instrumentFeatures.ToArray()));

            try
            {
                Report(DebugInfoLevel.Info, "Probe Target for QITOS firmware version");

                // Runs the "version" command on the target with "ERROR" as the failure text and
                // fwVersion as the success text; the native side reports the result through
                // retCode.
                _provider.InvokeEmuInstrumentExecTOSCmd(qitosHost, "version", out retCode, "ERROR", fwVersion);

                // Only a status of -0x55 leaves the running firmware in place; any other status
                // triggers a core init followed by a firmware load.
                if (retCode != -0x55)
                {
                    Report(DebugInfoLevel.Debug, "Target running different QITOS version, reloading QITOS firmware to the target ");

                    _provider.InvokeEmuInstrumentCoreInit(qitosHost);
                    _provider.InvokeEmuInstrumentLoadQitos(qitosHost);
                }
                else
                {
                    Report(DebugInfoLevel.Info, "Version is correct, skipping firmware loading.");
                }
            }
            catch (LansavexException)
            {
                // A LansavexException from the probe is treated as no firmware on the target. The
                // reload calls run inside the catch block, so if they fail their exceptions go to
                // the caller.
                Report(DebugInfoLevel.Debug, "No QITOS firmware found on the target, loading QITOS firmware to the target ");
                _provider.InvokeEmuInstrumentCoreInit(qitosHost);
                _provider.InvokeEmuInstrumentLoadQitos(qitosHost);
            }
        }
        #endregion

        /// <summary>
        /// Wraps the native pointer returned by CreateQitosHost; the provider reads _host on every
        /// native call made for this device.
        /// </summary>
        internal class QitosHost
        {
            #region Members
            internal readonly IntPtr _host;
            #endregion

            #region Constructor

            internal QitosHost(IntPtr host)
            {
                _host = host;
            }
            #endregion
        }

        #region Common

        /// <summary>
        /// These helpers go through GetQitosHost, so they apply the same location checks and create
        /// the host on first use.
        /// </summary>
        private protected void CoreInit(string target)
        {
            _provider.InvokeEmuInstrumentCoreInit(GetQitosHost(target));
        }

        private protected void ReportDeviceInfo(string target)
        {
            _provider.InvokeEmuInstrumentDeviceInfo(GetQitosHost(target));
        }

        private protected void ReadDebugPortId(string target, out uint chipId)
        {
            _provider.InvokeEmuInstrumentReadChipId(GetQitosHost(target), out chipId);
        }

        #endregion
    }
}
