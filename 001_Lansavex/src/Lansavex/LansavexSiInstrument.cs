/*
 * Brings LANSAVEX/SI IP cores into use and answers queries about them. Initialization runs in a
 * fixed order over the distinct hosts of the given locators: activate the cores per host, preload
 * statics on every host, activate every host, then push the runtime configuration if any part of
 * it is set. Location resolution turns a locator into an instrument index, either by type index or
 * by cell requirements. A subclass such as I2cSmbus calls initialize, then resolve, then
 * GetInstrumentIndexByResolvedLocation. Debug output is read from the instrument in chunks of up
 * to 1024.
 */
using System.Linq;
using System.Text;

namespace Lansavex
{
    /// <summary>
    /// Provides access to LANSAVEX/SI instrumentation.
    /// </summary>
    public abstract class LansavexSiInstrument : LansavexInstrument
    {
        /// <summary>
        /// Builds the default instrument provider from the testbus and chains to the constructor
        /// that takes an explicit provider and report handler.
        /// </summary>
        private protected LansavexSiInstrument(Testbus testbus)
            : this(new InstrumentProvider(testbus.lc), testbus, new ReportHandler(testbus.Reporter))
        {
        }
        /// <summary>
        /// Set these values before initialization. They reach the hosts only during
        /// InitializeMultipleLansavexSiInstruments, and only if at least one value is non-null.
        /// </summary>
        public IpConfig IpRuntimeConfig { get; } = new IpConfig();

        private protected LansavexSiInstrument(IInstrumentProvider provider, Testbus testbus, ReportHandler reportHandler)
            : base(provider, testbus, reportHandler)
        {
            // No action required.
        }

        private protected void InitializeLansavexSiInstrument(string instrumentFeatures, Testbus.InstrumentLocator instrumentLocator)
        {
            InitializeMultipleLansavexSiInstruments(instrumentFeatures, new[] { instrumentLocator });
        }

        private protected void InitializeMultipleLansavexSiInstruments(string instrumentFeatures, params Testbus.InstrumentLocator[] instrumentLocators)
        {
            // Throw exception if IP library is not defined
            EnsureIpLibraryDefined();

            // Activate IP cores
            foreach (var instrumentInHost in instrumentLocators.GroupBy(locator => GetLansavexHost(locator)))
            {
                // Locators are grouped by host, and only the first locator's cells and ids in each
                // group are passed. For example, two locators on one host give a single call with
                // the first locator's values.
                this.InstrumentProvider.InvokeInitializeLansavexSiInstrument(instrumentInHost.Key, instrumentFeatures, instrumentInHost.First().cells, instrumentInHost.First().ids, null);
            }

            // Each host appears once in this list. The preload loop finishes for every host before
            // the activation loop starts.
            var hosts = instrumentLocators.Select(locator => GetLansavexHost(locator)).Distinct().ToArray();

            // Preload static IP settings
            foreach (LansavexHost lansavexHost in hosts)
            {
                // Each host is given every other host in the set. With hosts A and B, A gets [B]
                // and B gets [A].
                var otherHosts = hosts.Where(h => h != lansavexHost).ToArray();
                InstrumentProvider.InvokePreloadLansavexSiInstrumentStatics(lansavexHost, otherHosts);
            }

            // Further initialize IP cores
            foreach (var lansavexHost in hosts)
            {
                var otherHosts = hosts.Where(h => h != lansavexHost).ToArray();
                this.InstrumentProvider.InvokeActivateLansavexSiInstrument(lansavexHost, otherHosts);
            }

            // Null fields are passed through as null. DebugLevel is cast to int? so that an unset
            // level stays null.
            if (IpRuntimeConfig.HasValue())
            {
                foreach (var lansavexHost in hosts)
                    InstrumentProvider.InvokeChangeLansavexSiIpConfig(lansavexHost, 
                        (int?)IpRuntimeConfig.DebugLevel, 
                        IpRuntimeConfig.DebugUart, 
                        IpRuntimeConfig.DebugJtag, 
                        IpRuntimeConfig.DebugHeartbeat);
            }
        }

        private protected void ResolveInstrumentLocation(string instrumentFeatures, Testbus.InstrumentLocator instrumentLocator)
        {
            // Once a locator is resolved, later calls return without querying the provider again.
            if (instrumentLocator.IsResolved())
            {
                return;
            }

            try
            {
                // A type index takes precedence; otherwise resolution uses the locator's cells,
                // ids and options.
                if (instrumentLocator.HasTypeIndex())
                {
                    // Resolve instrument by type index
                    instrumentLocator.Resolve(this.InstrumentProvider.InvokeGetLansavexSiInstrumentIndexByTypeIndex(GetLansavexHost(instrumentLocator), instrumentFeatures, instrumentLocator.GetTypeIndex().Value));
                }
                else
                {
                    // Resolve instrument by cell ID
                    instrumentLocator.Resolve(this.InstrumentProvider.InvokeGetLansavexSiInstrumentIndexByRequirements(GetLansavexHost(instrumentLocator), instrumentFeatures, instrumentLocator.cells, instrumentLocator.ids, instrumentLocator.options));
                }
            }
            catch (LansavexException)
            {
                // Any LansavexException from the provider is replaced by this message naming the
                // feature and location. The original exception is not attached.
                throw new LansavexException("The selected IP library does not contain instrument that supports feature '" + instrumentFeatures + "' for the location: " + instrumentLocator);
            }
        }

        /// <summary>
        /// ResolveInstrumentLocation must succeed first; an unresolved locator throws here.
        /// </summary>
        private protected int GetInstrumentIndexByResolvedLocation(Testbus.InstrumentLocator instrumentLocator)
        {
            if (instrumentLocator.IsResolved())
            {
                return instrumentLocator.GetInstrumentIndex().Value;
            }

            throw new LansavexException("Internal error: instrument location is not resolved: " + instrumentLocator);
        }

        /// <summary>
        /// Fetches the debug output from debug interfaces until timeout or until all debug messages are read out.
        /// </summary>
        /// <returns>The debug output.</returns>
        /// <param name="location">
        /// If set, the specified location is used, otherwise the instrument is auto-detected.
        /// Auto-detection requires the presence of a single instrumentation only and is deprecated.
        /// </param>
        /// <param name="maxLength">Maximum length of the output string.</param>
        public string FetchDebugJtagOutput(string location = null, int maxLength = 65535)
        {
            LansavexHost evihost = null;

            // Without a location, exactly one non-null entry must exist in the Hosts jagged array;
            // zero or more than one throws.
            if (location != null)
            {
                evihost = GetLansavexHostByFullLocation(location);
            }
            else
            {
                // Search for the (only) host with instrumentation
                for (var c = 0; c < Hosts.Length; c++)
                {
                    for (var d = 0; d < Hosts[c].Length; d++)
                    {
                        if (Hosts[c][d] != null)
                        {
                            if (evihost != null)
                            {
                                throw new LansavexException("Can't auto-detect active instrument (ambigous selection) - try to specify location!");
                            }
                            evihost = Hosts[c][d];
                        }
                    }
                }

                if (evihost == null)
                {
                    throw new LansavexException("No active instruments to fetch debug output");
                }
            }


            var stringBuilder = new StringBuilder();
            // The extra 64 characters leave room for the truncation marker.
            stringBuilder.Capacity = maxLength + 64;

            string fetchedString;
            // The loop ends on a null or empty chunk. If a chunk would push the total past
            // maxLength, that whole chunk is dropped and "<TRUNCATED>" is appended. For example,
            // with maxLength 2000, 1500 characters held and a 600-character chunk, the result is
            // the 1500 characters plus the marker.
            while ((fetchedString = this.InstrumentProvider.InvokeFetchLansavexSiDebugJtagOutput(evihost, 1024)) != null)
            {
                if (fetchedString.Length == 0)
                {
                    break;
                }

                if (stringBuilder.Length + fetchedString.Length > maxLength)
                {
                    // Remaining data exceeds maximum length
                    stringBuilder.Append("<TRUNCATED>");
                    break;
                }

                stringBuilder.Append(fetchedString);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns a single chunk, with no looping and no length limit.
        /// </summary>
        private protected string FetchDebugJtagOutput(LansavexHost lansavexHost)
        {
            return this.InstrumentProvider.InvokeFetchLansavexSiDebugJtagOutput(lansavexHost, 1024);
        }

        private protected IpConfig QueryIpRuntimeConfig(LansavexHost lansavexHost)
        {
            var config = new IpConfig();

            // The first out value is discarded, and the raw level is cast straight to DbgLevel, so
            // DebugLevel is always set here.
            this.InstrumentProvider.InvokeQueryLansavexSiIpConfig(lansavexHost,
                out int _,
                out int DEBUG_LEVEL,
                out bool? DEBUG_UART_OK,
                out bool? DEBUG_JTAG_BOOL,
                out bool? DEBUG_HEARTBEAT);

            config.DebugLevel = (IpConfig.DbgLevel)DEBUG_LEVEL;

            config.DebugUart = DEBUG_UART_OK;
            config.DebugJtag = DEBUG_JTAG_BOOL;
            config.DebugHeartbeat = DEBUG_HEARTBEAT;

            return config;
        }

        public class IpConfig
        {
            public enum DbgLevel
            {
                Level0,
                Level1,
                Level2,
                Level3 ,
            }

            public DbgLevel? DebugLevel { get; set; }
            public bool? DebugUart { get; set; }
            public bool? DebugJtag { get; set; }
            public bool? DebugHeartbeat { get; set; }

            /// <summary>
            /// True as soon as any one of the four settings is non-null.
            /// </summary>
            public bool HasValue()
            {
                return DebugLevel.HasValue
                    || DebugUart.HasValue
                    || DebugJtag.HasValue
                    || DebugHeartbeat.HasValue;
            }
        }
    }
}
