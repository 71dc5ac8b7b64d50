/*
 * Loads all three stored values into text boxes, then shows either the licence ID and password
 * pair or the server box, depending on editCredentials. On OK it writes the visible fields back to
 * the store and saves it; Cancel closes without touching the store. The licence passed in is used
 * only for the window title.
 */
using System.Windows.Forms;

namespace App.Licensing {
    /// <summary>
    /// Edits what the licence store keeps for a licence: its licence ID and password, or for the
    /// online licence the licence server.
    /// </summary>
    class LicenseEditorDialog : Form {
        private readonly LicenseStore store;
        private readonly bool editCredentials;
        private readonly TextBox licenseIdTextBox = new TextBox { Name = "licenseIdTextBox" };
        private readonly TextBox passwordTextBox = new TextBox { Name = "passwordTextBox", PasswordChar = '●' };
        private readonly TextBox serverTextBox = new TextBox { Name = "serverTextBox" };

        public LicenseEditorDialog(LicenseStore store, LicenseBase license, bool editCredentials) {
            this.store = store;
            this.editCredentials = editCredentials;
            // An ID of zero or below shows as an empty box. Saving an empty box stores 0, so the
            // value round-trips.
            licenseIdTextBox.Text = store.LicenseId > 0 ? store.LicenseId.ToString() : "";
            passwordTextBox.Text = store.Password;
            serverTextBox.Text = store.Server;
            // With two columns the table fills row by row: each label sits to the left of its box,
            // and OK and Cancel share the last row.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            if (editCredentials) {
                table.Controls.Add(new Label { Text = "Licence ID:", AutoSize = true });
                table.Controls.Add(licenseIdTextBox);
                table.Controls.Add(new Label { Text = "Password:", AutoSize = true });
                table.Controls.Add(passwordTextBox);
            } else {
                table.Controls.Add(new Label { Text = "Licence server:", AutoSize = true });
                table.Controls.Add(serverTextBox);
            }
            Button okButton = new Button { Name = "okButton", Text = "OK" };
            // Cancel carries DialogResult.Cancel, so it closes the modal dialog by itself. OK
            // carries none, so the dialog closes only after OkButton_Click has saved.
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel };
            okButton.Click += this.OkButton_Click;
            table.Controls.Add(okButton);
            table.Controls.Add(cancelButton);
            licenseIdTextBox.Width = passwordTextBox.Width = serverTextBox.Width = 200;
            this.Controls.Add(table);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            // The height follows the number of rows: 100 for the two credential rows, 70 for the
            // single server row.
            this.ClientSize = new System.Drawing.Size(320, editCredentials ? 100 : 70);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "LicenseEditorDialog";
            this.Text = license.GetLicenseTypeName() + (editCredentials ? " credentials" : " settings");
        }

        private void OkButton_Click(object sender, System.EventArgs e) {
            int licenseId = 0;
            // Only a non-empty ID is parsed. Text such as "12a", or a number beyond the int range,
            // fails TryParse; the message is shown and the handler returns, with nothing saved and
            // the dialog still open.
            if (editCredentials && licenseIdTextBox.Text.Length > 0 && !int.TryParse(licenseIdTextBox.Text, out licenseId)) {
                MessageBox.Show(this, "The licence ID must be a number.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Only the visible fields change. The others keep what the constructor loaded, and
            // Save writes all three back.
            if (editCredentials) {
                store.LicenseId = licenseId;
                store.Password = passwordTextBox.Text;
            } else {
                // The server is trimmed, but the password is kept exactly as typed, spaces
                // included.
                store.Server = serverTextBox.Text.Trim();
            }
            // If Save throws, the exception leaves the handler before DialogResult is set, so the
            // dialog stays open.
            store.Save();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
