/*
 * Runs a manual activation exchange for a license object that the caller passes in and this form
 * never replaces. The user enters a license ID and password, and GenerateRequestButton_Click turns
 * them into request text that can be copied or saved to a file. Once a request exists, a response
 * can be pasted or loaded into responseTextBox, which enables the activate button.
 * ActivateButton_Click passes that text to the license, then saves and validates the resulting
 * license text. On success it resets the session code and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App.Strings;
using com.garravan.Client.Utils;

namespace App.Licensing
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// Shared with the caller; every action goes through this object, and its LastError is read
        /// after each failed call.
        /// </summary>
        private readonly LicenseBase license;

        /// <summary>
        /// Set once in the constructor and reused in the window title and in every result caption.
        /// </summary>
        private readonly string licenseTypeName;

        private IContainer components;

        private Button activateButton;

        private Label passwordLabel;

        private TextBox licenseIdTextBox;

        private TextBox responseTextBox;

        private GroupBox credentialsGroupBox;

        private Button generateRequestButton;

        private TextBox passwordTextBox;

        private Label licenseIdLabel;

        private Button activationPageButton;

        private GroupBox requestGroupBox;

        private Button copyRequestButton;

        private TextBox requestTextBox;

        private Label requestLabel;

        private Label responseLabel;

        private GroupBox responseGroupBox;

        private Button pasteResponseButton;

        private Button closeButton;

        private Button saveRequestButton;

        private Button loadResponseButton;

        internal ActivationForm(LicenseBase license)
        {
            this.license = license;
            InitializeComponent();
            licenseTypeName = (license is OnlineLicense) ? StringTable.TextSlot217() : StringTable.TextSlot216();
            // Appends to the title that InitializeComponent set, so it must run after that call.
            base.Text = base.Text + StringTable.TextSlot55() + licenseTypeName + StringTable.TextSlot56();
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            string licenseText = string.Empty;
            // The activation call below runs synchronously on the UI thread; the button and cursor
            // are restored whatever the outcome.
            activateButton.Enabled = false;
            base.Cursor = Cursors.WaitCursor;
            
            // licenseText is filled through ref; it is only passed on when processing succeeded.
            bool processed = license.ProcessActivateInstallationLicenseFileResponse(responseTextBox.Text, ref licenseText);
            
            activateButton.Enabled = true;
            base.Cursor = Cursors.Default;
            string caption = licenseTypeName + StringTable.TextSlot218();
            // There are three failure paths. Processing failure shows LastError's string. A save
            // or validation failure on an OnlineLicense shows the formatted error number and
            // string. Any other save or validation failure shows the same text as a processing
            // failure.
            if (!processed)
            {
                MessageBox.Show(this, StringTable.TextSlot219() + license.LastError.ErrorString, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else if (license.SaveAndValidateLicense(licenseText))
            {
                MessageBox.Show(this, StringTable.TextSlot220(), caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Resets the session code after success, as GenerateRequestButton_Click also does
                // before each new request.
                license.ResetSessionCode();
                Close();
            }
            else if (license is OnlineLicense)
            {
                // With ErrorNumber 0, the fixed TextSlot2 text replaces the formatted number and
                // string; with, say, 12 both values go into the TextSlot221 format.
                string errorDetails = (license.LastError.ErrorNumber != 0) ? string.Format(StringTable.TextSlot221(), license.LastError.ErrorNumber, license.LastError.ErrorString) : StringTable.TextSlot2();
                MessageBox.Show(this, StringTable.TextSlot222() + errorDetails, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                MessageBox.Show(this, StringTable.TextSlot219() + license.LastError.ErrorString, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void ResponseTextBox_TextChanged(object sender, EventArgs e)
        {
            // Any non-empty text enables activation, including whitespace only.
            activateButton.Enabled = !string.IsNullOrEmpty(responseTextBox.Text);
        }

        private void ActivationPageButton_Click(object sender, EventArgs e)
        {
            Support.OpenManualActivationPage();
        }

        private void CopyRequestButton_Click(object sender, EventArgs e)
        {
            // The text is not kept after the application exits; a busy clipboard is retried up to
            // 100 times, 10 ms apart.
            Clipboard.SetDataObject(requestTextBox.Text, false, 100, 10);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void GenerateRequestButton_Click(object sender, EventArgs e)
        {
            int licenseId = 0;
            string password = passwordTextBox.Text;

            
            // Reset happens before validation, so even rejected input discards the previous
            // session code.
            license.ResetSessionCode();
            
            if (string.IsNullOrEmpty(licenseIdTextBox.Text))
            {
                MessageBox.Show(this, StringTable.TextSlot223(), StringTable.TextSlot224(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                licenseIdTextBox.Focus();
            }
            else if (!int.TryParse(licenseIdTextBox.Text, out licenseId))
            {
                MessageBox.Show(this, StringTable.TextSlot225(), StringTable.TextSlot224(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                licenseIdTextBox.Focus();
            }
            else if (string.IsNullOrEmpty(passwordTextBox.Text))
            {
                MessageBox.Show(this, StringTable.TextSlot226(), StringTable.TextSlot224(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                passwordTextBox.Focus();
            }
            else
            {
                generateRequestButton.Enabled = false;
                base.Cursor = Cursors.WaitCursor;
                // Only after a request exists are the copy, paste, page, save and response
                // controls enabled.
                requestTextBox.Text = license.GetActivationInstallationLicenseFileRequest(licenseId, password);
                generateRequestButton.Enabled = true;
                base.Cursor = Cursors.Default;
                copyRequestButton.Enabled = true;
                pasteResponseButton.Enabled = true;
                activationPageButton.Enabled = true;
                responseTextBox.Enabled = true;
                
                saveRequestButton.Enabled = true;
            }
        }

        private void ActivationForm_Shown(object sender, EventArgs e)
        {
            // Prefills a known positive ID so the user only has to type the password.
            if (license.LicenseID > 0)
            {
                licenseIdTextBox.Text = license.LicenseID.ToString();
                passwordTextBox.Focus();
            }
            else
            {
                licenseIdTextBox.Focus();
            }
        }

        private void PasteResponseButton_Click(object sender, EventArgs e)
        {
            // If the clipboard holds no text this sets an empty string, which disables activation
            // through TextChanged.
            responseTextBox.Text = Clipboard.GetText();
        }

        private void SaveRequestButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = StringTable.TextSlot227();
            saveFileDialog.Title = StringTable.TextSlot228();
            saveFileDialog.FileName = StringTable.TextSlot229();
            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Unlike loading, failures while saving are not caught here.
                new ManualRequestFile(requestTextBox.Text, saveFileDialog.FileName).Save();
            }
        }

        private void LoadResponseButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = StringTable.TextSlot230();
            openFileDialog.FileName = StringTable.TextSlot231();
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Setting Text raises TextChanged, which enables activation when the file is
                    // non-empty.
                    responseTextBox.Text = File.ReadAllText(openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, StringTable.TextSlot232() + ex.Message, StringTable.TextSlot233(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts with activation, the response box, copy, paste, page and save disabled, while
        /// load is enabled. closeButton is the CancelButton, so Esc closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            activateButton = new Button();
            passwordLabel = new Label();
            licenseIdTextBox = new TextBox();
            responseTextBox = new TextBox();
            credentialsGroupBox = new GroupBox();
            passwordTextBox = new TextBox();
            licenseIdLabel = new Label();
            generateRequestButton = new Button();
            activationPageButton = new Button();
            requestGroupBox = new GroupBox();
            requestTextBox = new TextBox();
            requestLabel = new Label();
            copyRequestButton = new Button();
            responseLabel = new Label();
            responseGroupBox = new GroupBox();
            pasteResponseButton = new Button();
            closeButton = new Button();
            saveRequestButton = new Button();
            loadResponseButton = new Button();
            credentialsGroupBox.SuspendLayout();
            requestGroupBox.SuspendLayout();
            responseGroupBox.SuspendLayout();
            SuspendLayout();
            activateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            activateButton.Enabled = false;
            activateButton.Location = new Point(302, 484);
            activateButton.Name = StringTable.TextSlot234();
            activateButton.Size = new Size(75, 23);
            activateButton.TabIndex = 8;
            activateButton.Text = StringTable.TextSlot235();
            activateButton.UseVisualStyleBackColor = true;
            activateButton.Click += ActivateButton_Click;
            passwordLabel.AutoSize = true;
            passwordLabel.Location = new Point(10, 48);
            passwordLabel.Name = StringTable.TextSlot236();
            passwordLabel.Size = new Size(56, 13);
            passwordLabel.TabIndex = 2;
            passwordLabel.Text = StringTable.TextSlot237();
            licenseIdTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            licenseIdTextBox.Location = new Point(72, 19);
            licenseIdTextBox.MaxLength = 10;
            licenseIdTextBox.Name = StringTable.TextSlot238();
            licenseIdTextBox.Size = new Size(367, 20);
            licenseIdTextBox.TabIndex = 1;
            responseTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            responseTextBox.Enabled = false;
            responseTextBox.Location = new Point(6, 33);
            responseTextBox.MaxLength = 0;
            responseTextBox.Multiline = true;
            responseTextBox.Name = StringTable.TextSlot239();
            responseTextBox.ScrollBars = ScrollBars.Both;
            responseTextBox.Size = new Size(431, 124);
            responseTextBox.TabIndex = 0;
            responseTextBox.TextChanged += ResponseTextBox_TextChanged;
            credentialsGroupBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            credentialsGroupBox.Controls.Add(passwordTextBox);
            credentialsGroupBox.Controls.Add(passwordLabel);
            credentialsGroupBox.Controls.Add(licenseIdTextBox);
            credentialsGroupBox.Controls.Add(licenseIdLabel);
            credentialsGroupBox.Location = new Point(11, 11);
            credentialsGroupBox.Name = StringTable.TextSlot240();
            credentialsGroupBox.Size = new Size(445, 71);
            credentialsGroupBox.TabIndex = 0;
            credentialsGroupBox.TabStop = false;
            credentialsGroupBox.Text = StringTable.TextSlot241();
            passwordTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            passwordTextBox.Location = new Point(72, 45);
            passwordTextBox.MaxLength = 15;
            passwordTextBox.Name = StringTable.TextSlot242();
            passwordTextBox.PasswordChar = '●';
            passwordTextBox.Size = new Size(367, 20);
            passwordTextBox.TabIndex = 3;
            licenseIdLabel.AutoSize = true;
            licenseIdLabel.Location = new Point(5, 22);
            licenseIdLabel.Name = StringTable.TextSlot243();
            licenseIdLabel.Size = new Size(61, 13);
            licenseIdLabel.TabIndex = 0;
            licenseIdLabel.Text = StringTable.TextSlot244();
            generateRequestButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            generateRequestButton.Location = new Point(302, 88);
            generateRequestButton.Name = StringTable.TextSlot245();
            generateRequestButton.Size = new Size(154, 23);
            generateRequestButton.TabIndex = 1;
            generateRequestButton.Text = StringTable.TextSlot246();
            generateRequestButton.UseVisualStyleBackColor = true;
            generateRequestButton.Click += GenerateRequestButton_Click;
            activationPageButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            activationPageButton.Enabled = false;
            activationPageButton.Location = new Point(143, 286);
            activationPageButton.Name = StringTable.TextSlot247();
            activationPageButton.Size = new Size(154, 23);
            activationPageButton.TabIndex = 5;
            activationPageButton.Text = StringTable.TextSlot248();
            activationPageButton.UseVisualStyleBackColor = true;
            activationPageButton.Click += ActivationPageButton_Click;
            requestGroupBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            requestGroupBox.Controls.Add(requestTextBox);
            requestGroupBox.Controls.Add(requestLabel);
            requestGroupBox.Location = new Point(11, 126);
            requestGroupBox.Name = StringTable.TextSlot249();
            requestGroupBox.Size = new Size(445, 154);
            requestGroupBox.TabIndex = 3;
            requestGroupBox.TabStop = false;
            requestGroupBox.Text = StringTable.TextSlot250();
            requestTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            requestTextBox.Location = new Point(6, 37);
            requestTextBox.Multiline = true;
            requestTextBox.Name = StringTable.TextSlot251();
            requestTextBox.ReadOnly = true;
            requestTextBox.ScrollBars = ScrollBars.Both;
            requestTextBox.Size = new Size(433, 111);
            requestTextBox.TabIndex = 0;
            requestLabel.AutoSize = true;
            requestLabel.Location = new Point(7, 21);
            requestLabel.Name = StringTable.TextSlot252();
            requestLabel.Size = new Size(100, 13);
            requestLabel.TabIndex = 11;
            requestLabel.Text = StringTable.TextSlot253();
            copyRequestButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            copyRequestButton.Enabled = false;
            copyRequestButton.Location = new Point(64, 286);
            copyRequestButton.Name = StringTable.TextSlot254();
            copyRequestButton.Size = new Size(73, 23);
            copyRequestButton.TabIndex = 4;
            copyRequestButton.Text = StringTable.TextSlot255();
            copyRequestButton.UseVisualStyleBackColor = true;
            copyRequestButton.Click += CopyRequestButton_Click;
            responseLabel.AutoSize = true;
            responseLabel.Location = new Point(7, 17);
            responseLabel.Name = StringTable.TextSlot256();
            responseLabel.Size = new Size(85, 13);
            responseLabel.TabIndex = 9;
            responseLabel.Text = StringTable.TextSlot257();
            responseGroupBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            responseGroupBox.Controls.Add(responseTextBox);
            responseGroupBox.Controls.Add(responseLabel);
            responseGroupBox.Location = new Point(13, 315);
            responseGroupBox.Name = StringTable.TextSlot258();
            responseGroupBox.Size = new Size(443, 163);
            responseGroupBox.TabIndex = 6;
            responseGroupBox.TabStop = false;
            responseGroupBox.Text = StringTable.TextSlot259();
            pasteResponseButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            pasteResponseButton.Enabled = false;
            pasteResponseButton.Location = new Point(42, 484);
            pasteResponseButton.Name = StringTable.TextSlot260();
            pasteResponseButton.Size = new Size(73, 23);
            pasteResponseButton.TabIndex = 7;
            pasteResponseButton.Text = StringTable.TextSlot261();
            pasteResponseButton.UseVisualStyleBackColor = true;
            pasteResponseButton.Click += PasteResponseButton_Click;
            closeButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Location = new Point(383, 484);
            closeButton.Name = StringTable.TextSlot262();
            closeButton.Size = new Size(73, 23);
            closeButton.TabIndex = 0;
            closeButton.Text = StringTable.TextSlot263();
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += CloseButton_Click;
            saveRequestButton.Enabled = false;
            saveRequestButton.Location = new Point(302, 286);
            saveRequestButton.Name = StringTable.TextSlot264();
            saveRequestButton.Size = new Size(154, 23);
            saveRequestButton.TabIndex = 9;
            saveRequestButton.Text = StringTable.TextSlot265();
            saveRequestButton.UseVisualStyleBackColor = true;
            saveRequestButton.Click += SaveRequestButton_Click;
            loadResponseButton.Location = new Point(121, 484);
            loadResponseButton.Name = StringTable.TextSlot266();
            loadResponseButton.Size = new Size(175, 23);
            loadResponseButton.TabIndex = 10;
            loadResponseButton.Text = StringTable.TextSlot267();
            loadResponseButton.UseVisualStyleBackColor = true;
            loadResponseButton.Click += LoadResponseButton_Click;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = closeButton;
            base.ClientSize = new Size(468, 519);
            base.Controls.Add(loadResponseButton);
            base.Controls.Add(saveRequestButton);
            base.Controls.Add(closeButton);
            base.Controls.Add(activateButton);
            base.Controls.Add(copyRequestButton);
            base.Controls.Add(pasteResponseButton);
            base.Controls.Add(generateRequestButton);
            base.Controls.Add(activationPageButton);
            base.Controls.Add(credentialsGroupBox);
            base.Controls.Add(requestGroupBox);
            base.Controls.Add(responseGroupBox);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.Name = StringTable.TextSlot268();
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            Text = StringTable.TextSlot269();
            base.Shown += ActivationForm_Shown;
            credentialsGroupBox.ResumeLayout(false);
            credentialsGroupBox.PerformLayout();
            requestGroupBox.ResumeLayout(false);
            requestGroupBox.PerformLayout();
            responseGroupBox.ResumeLayout(false);
            responseGroupBox.PerformLayout();
            ResumeLayout(false);
        }
    }
}
