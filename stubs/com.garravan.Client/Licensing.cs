// Stand-in for the outside licensing SDK com.garravan.Client (no package serves it). It is not
// the vendor's SDK: it reads licence text and writes requests, but it holds no licence, signs
// nothing and verifies nothing, so every licence it is given fails with LastError set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace com.garravan.Client.Licensing {
    public class LicenseError {
        public const int NotFound = 9200;
        public const int NotVerified = 9201;
        public const int WebService = 9102;
        public const int ResponseNotVerified = 9204;
        public const int NoConnection = 12029;

        public int ErrorNumber { get; }
        public int ExtendedErrorNumber { get; }
        public string ErrorString { get; }

        public LicenseError(int errorNumber, string errorString, int extendedErrorNumber = 0) {
            ErrorNumber = errorNumber;
            ErrorString = errorString;
            ExtendedErrorNumber = extendedErrorNumber;
        }

        public static string GetWebServiceErrorMessage(int extendedErrorNumber) {
            return extendedErrorNumber == NoConnection
                ? "The licence service cannot be reached."
                : "The licence service answered with error " + extendedErrorNumber + ".";
        }

        public override string ToString() {
            return ErrorNumber == 0 ? "No error" : "Error " + ErrorNumber + ": " + ErrorString;
        }
    }

    public abstract class SystemIdentifier {
        protected string m_name;
        protected string m_value;
        protected string m_hash;

        protected SystemIdentifier() { }

        protected SystemIdentifier(string name, string value) {
            m_name = name;
            m_value = value;
        }

        protected SystemIdentifier(string name, string value, string hash, string type) : this(name, value) {
            m_hash = hash;
        }

        public virtual string Type {
            get { return "SystemIdentifier"; }
        }

        public override string ToString() {
            return Type + " " + m_name + "=" + m_value;
        }
    }

    class ComputerIdentifier : SystemIdentifier {
        public ComputerIdentifier(string name, string value) : base(name, value) { }

        public override string Type {
            get { return "ComputerIdentifier"; }
        }
    }

    /// <summary>A licence as text of "name=value" lines; the stand-in verifies none.</summary>
    public class License {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string sessionCode;

        public LicenseError LastError { get; private set; } = new LicenseError(0, "");

        public bool IsLoaded {
            get { return fields.Count > 0; }
        }

        public int LicenseID {
            get { int id; return int.TryParse(GetField("LicenseID"), out id) ? id : 0; }
        }

        public DateTime EffectiveStartDate {
            get { DateTime date; return DateTime.TryParse(GetField("EffectiveStartDate"), out date) ? date.ToUniversalTime() : DateTime.MinValue; }
        }

        public string GetField(string name) {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        public bool LoadFile(string path) {
            fields.Clear();
            if (!File.Exists(path)) {
                LastError = new LicenseError(LicenseError.NotFound, "No licence is stored.");
                return false;
            }
            return Load(File.ReadAllText(path));
        }

        public bool Load(string text) {
            fields.Clear();
            foreach (string line in (text ?? "").Split('\n')) {
                int index = line.IndexOf('=');
                if (index > 0) {
                    fields[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            if (!IsLoaded) {
                LastError = new LicenseError(LicenseError.NotFound, "The text holds no licence.");
                return false;
            }
            LastError = new LicenseError(0, "");
            return true;
        }

        public bool Validate() {
            LastError = IsLoaded
                ? new LicenseError(LicenseError.NotVerified, "The licence signature does not verify.")
                : new LicenseError(LicenseError.NotFound, "No licence is loaded.");
            return false;
        }

        public void ResetSessionCode() {
            sessionCode = Guid.NewGuid().ToString("N");
        }

        public string CreateActivationRequest(int licenseId, string password) {
            StringBuilder request = new StringBuilder();
            request.AppendLine("Request=ActivateInstallation");
            request.AppendLine("LicenseID=" + licenseId);
            request.AppendLine("Session=" + (sessionCode ?? ""));
            foreach (SystemIdentifier identifier in ThisComputer()) {
                request.AppendLine("Identifier=" + identifier);
            }
            request.AppendLine("Signature=");
            return request.ToString();
        }

        public string CreateRefreshRequest() {
            return "Request=Refresh" + Environment.NewLine + "LicenseID=" + LicenseID + Environment.NewLine
                + "Session=" + (sessionCode ?? "") + Environment.NewLine + "Signature=" + Environment.NewLine;
        }

        public bool ProcessResponse(string response, out string licenseText) {
            licenseText = null;
            LastError = new LicenseError(LicenseError.ResponseNotVerified, "The response does not verify against this computer's request.");
            return false;
        }

        public bool RequestFromServer(string server, int licenseId, string password, out string licenseText) {
            licenseText = null;
            LastError = new LicenseError(LicenseError.WebService, "The licence service refused the request.", LicenseError.NoConnection);
            return false;
        }

        private static IEnumerable<SystemIdentifier> ThisComputer() {
            yield return new ComputerIdentifier("ComputerName", Environment.MachineName);
            yield return new ComputerIdentifier("OperatingSystem", Environment.OSVersion.ToString());
        }
    }
}
