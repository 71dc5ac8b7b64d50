/*
 * Models one licence file of a given kind in the LicenseStore folder, read and checked through a
 * License object. Licence text arrives from the licence server or from a processed activation
 * response and passes through SaveAndValidateLicense. That method validates the text in a separate
 * License, writes it to the kind's path and calls Refresh to read it back. The error field holds a
 * validation failure from that step and takes precedence in LastError; the base Refresh, IsValid,
 * Update and response processing clear it. Subclasses supply the file name and display name and
 * may change how Refresh works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.garravan.Client.Licensing;

namespace App.Licensing {
    enum LicenseStatusCode { Valid, NotLicensed, Invalid }

    /// <summary>
    /// Immutable code and message pair returned by GetStatus; the message is empty for a valid
    /// licence.
    /// </summary>
    class LicenseStatus {
        private readonly LicenseStatusCode code;
        private readonly string message;

        public LicenseStatus(LicenseStatusCode code, string message) {
            this.code = code;
            this.message = message;
        }

        public LicenseStatusCode GetCode() {
            return code;
        }

        public string GetMessage() {
            return message;
        }
    }

    /// <summary>
    /// A licence from one source (this computer, the online licence server, an offline licence
    /// of a server-bound licence), read and checked through the licensing SDK.
    /// </summary>
    abstract class LicenseBase {
        protected readonly License license = new License();
        private LicenseError error;

        /// <summary>The stored licence's file name in the <see cref="LicenseStore"/>.</summary>
        protected abstract string Kind { get; }

        public int LicenseID {
            get { return license.LicenseID; }
        }

        public LicenseError LastError {
            get { return error ?? license.LastError; }
        }

        public DateTime EffectiveStartDate {
            get { return license.EffectiveStartDate; }
        }

        public abstract string GetLicenseTypeName();

        public bool IsStored() {
            return File.Exists(LicenseStore.GetLicensePath(Kind));
        }

        public virtual bool Refresh() {
            error = null;
            return license.LoadFile(LicenseStore.GetLicensePath(Kind));
        }

        public bool HasLicense() {
            return license.IsLoaded;
        }

        public bool IsServerBound() {
            return string.Equals(license.GetField("Binding"), "Server", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsValid() {
            error = null;
            return license.Validate();
        }

        /// <summary>
        /// A stored file counts as activated whether or not it loads or validates.
        /// </summary>
        public bool IsActivated() {
            return IsStored();
        }

        public string GetDescription(bool details) {
            if (!HasLicense()) {
                return "No " + GetLicenseTypeName().ToLower() + " is stored.";
            }
            // With neither a Type nor a Customer field this reads "Local licence 42: Unknown
            // licence type, issued to unknown".
            string text = GetLicenseTypeName() + " " + LicenseID + ": " + GetTypeText() + ", issued to " + (license.GetField("Customer") ?? "unknown");
            if (details) {
                text += Environment.NewLine + "Expires: " + GetExpirationText();
            }
            return text;
        }

        public string GetStatusText(bool valid) {
            if (!HasLicense()) {
                return "Not licensed";
            }
            return valid ? "Licence valid" : "Licence not valid";
        }

        public string GetExtraInfo() {
            return GetLicenseTypeName() + " stored in " + LicenseStore.GetLicensePath(Kind);
        }

        public string GetTypeText() {
            return license.GetField("Type") ?? "Unknown licence type";
        }

        public string GetExpirationText() {
            return license.GetField("Expiration") ?? "Never";
        }

        public int GetLicenseId() {
            // Each call reads a fresh LicenseStore, so these return the stored credentials, not
            // values from this licence.
            return new LicenseStore().LicenseId;
        }

        public string GetPassword() {
            return new LicenseStore().Password;
        }

        public LicenseStatus GetStatus() {
            if (!HasLicense()) {
                return new LicenseStatus(LicenseStatusCode.NotLicensed, LastError.ErrorString);
            }
            // IsValid runs a full validation each time and clears the saved error, so the message
            // for an invalid licence comes from license.LastError.
            return IsValid() ? new LicenseStatus(LicenseStatusCode.Valid, "") : new LicenseStatus(LicenseStatusCode.Invalid, LastError.ErrorString);
        }

        /// <summary>The feature of a product model; true when the licence grants it.</summary>
        public bool TryGetFeature(ProductModel model, ref FeatureInfo feature) {
            // The ref argument is always replaced, whatever was passed in.
            feature = new FeatureInfo(model, license);
            return feature.IsGranted();
        }

        /// <summary>The device-library mask the licence opens in the core.</summary>
        public string GetDeviceLibraryMask() {
            return license.GetField("DeviceLibrary") ?? "";
        }

        /// <summary>The licence's host ID handed to the core.</summary>
        public int GetHostGlobalId() {
            int id;
            // A missing or non-numeric field yields 0.
            return int.TryParse(license.GetField("HostGlobalId"), out id) ? id : 0;
        }

        /// <summary>The further host IDs handed to the core.</summary>
        public IEnumerable<int> GetHostGlobalIds() {
            // Empty entries are skipped, so "3,,7" yields 3 and 7; parsing is deferred until
            // enumeration, where a non-numeric entry throws FormatException.
            return (license.GetField("HostGlobalIds") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
        }

        /// <summary>Fetches the licence again from the licence server with the stored credentials.</summary>
        public virtual bool Update(LicenseStore store) {
            string text;
            error = null;
            // Because of &&, nothing is saved when the server request fails, and LastError then
            // reports the License's own error.
            return license.RequestFromServer(store.Server, store.LicenseId, store.Password, out text) && SaveAndValidateLicense(text);
        }

        public void ResetSessionCode() {
            license.ResetSessionCode();
        }

        public string GetActivationInstallationLicenseFileRequest(int licenseId, string password) {
            return license.CreateActivationRequest(licenseId, password);
        }

        public string GetLicenseRefreshRequest() {
            return license.CreateRefreshRequest();
        }

        public bool ProcessActivateInstallationLicenseFileResponse(string response, ref string licenseText) {
            error = null;
            return license.ProcessResponse(response, out licenseText);
        }

        public bool ProcessLicenseRefreshResponse(string response, ref string licenseText) {
            return ProcessActivateInstallationLicenseFileResponse(response, ref licenseText);
        }

        /// <summary>Stores the licence text when it validates, and reads it in.</summary>
        public bool SaveAndValidateLicense(string licenseText) {
            // Validating in a separate License leaves the loaded licence and its file untouched
            // when the new text is rejected.
            License candidate = new License();
            if (!candidate.Load(licenseText) || !candidate.Validate()) {
                error = candidate.LastError;
                return false;
            }
            Directory.CreateDirectory(LicenseStore.Folder);
            // Overwrites any previous licence of the same kind.
            File.WriteAllText(LicenseStore.GetLicensePath(Kind), licenseText);
            // In this class Refresh reloads the file just written and clears error; subclasses may
            // override it.
            return Refresh();
        }
    }
}
