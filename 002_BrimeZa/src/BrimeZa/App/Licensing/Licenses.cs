namespace App.Licensing {
    /// <summary>The licence stored on this computer.</summary>
    class LicenseRecord : LicenseBase {
        protected override string Kind {
            get { return "local"; }
        }

        public override string GetLicenseTypeName() {
            return "Local licence";
        }
    }

    /// <summary>The licence the online licence server holds for the stored credentials.</summary>
    class OnlineLicense : LicenseBase {
        protected override string Kind {
            get { return "online"; }
        }

        public override string GetLicenseTypeName() {
            return "Online licence";
        }

        /// <summary>Online licensing is available when a licence server is set in the store.</summary>
        public static bool IsAvailable(out bool preferred, out bool activationAllowed) {
            bool available = !string.IsNullOrEmpty(new LicenseStore().Server);
            preferred = available;
            activationAllowed = available;
            return available;
        }

        public override bool Refresh() {
            return Update(new LicenseStore());
        }
    }

    /// <summary>The offline licence that a server-bound licence is used through.</summary>
    class OfflineLicenseClient : LicenseBase {
        private readonly LicenseBase serverLicense;

        public OfflineLicenseClient(LicenseBase serverLicense) {
            this.serverLicense = serverLicense;
        }

        protected override string Kind {
            get { return "offline"; }
        }

        public override string GetLicenseTypeName() {
            return "Offline licence of the " + serverLicense.GetLicenseTypeName().ToLower();
        }

        public bool Update(LicenseStore store, int licenseId, int extraId, string password, string name) {
            LicenseStore credentials = new LicenseStore { LicenseId = licenseId, Password = password, Server = store.Server };
            return Update(credentials);
        }
    }
}
