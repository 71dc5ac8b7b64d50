/*
 * On construction, reads credentials.txt from the Lansavex folder under the roaming application
 * data. The file holds one value per line: licence ID, password, server. A missing file or missing
 * lines leave 0 and empty text; Save creates the folder if needed and rewrites all three lines.
 */
using System;
using System.IO;

namespace App.Licensing {
    /// <summary>
    /// Keeps the stored licences and the credentials (licence ID, password, online licence server)
    /// in a folder under the user's application data.
    /// </summary>
    class LicenseStore {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lansavex");

        public int LicenseId { get; set; }

        public string Password { get; set; } = "";

        public string Server { get; set; } = "";

        public LicenseStore() {
            string path = Path.Combine(Folder, "credentials.txt");
            if (!File.Exists(path)) {
                return;
            }
            string[] lines = File.ReadAllLines(path);
            int id;
            // A first line that is not a whole number, such as "abc", gives ID 0.
            LicenseId = lines.Length > 0 && int.TryParse(lines[0], out id) ? id : 0;
            Password = lines.Length > 1 ? lines[1] : "";
            Server = lines.Length > 2 ? lines[2] : "";
        }

        public static string GetLicensePath(string kind) {
            // GetLicensePath("local") gives local.lic inside Folder; the path is built whether or
            // not the file exists.
            return Path.Combine(Folder, kind + ".lic");
        }

        public void Save() {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Path.Combine(Folder, "credentials.txt"), new[] { LicenseId.ToString(), Password ?? "", Server ?? "" });
        }
    }
}
