// Stand-in for the outside licensing SDK com.garravan.Client (see Licensing.cs): its helpers
// for manual activation. There is no vendor web page to open here.
using System.IO;

namespace com.garravan.Client.Utils {
    public class ManualRequestFile {
        private readonly string text;
        private readonly string path;

        public ManualRequestFile(string text, string path) {
            this.text = text;
            this.path = path;
        }

        public void Save() {
            File.WriteAllText(path, text);
        }
    }

    public static class Support {
        public static void OpenManualActivationPage() {
            System.Windows.Forms.MessageBox.Show("The manual activation page cannot be opened here: there is no licence service.",
                "Manual activation");
        }
    }
}
