/*
 * Shows a manual license exchange for a known license ID, either an activation or a refresh, and
 * processes the response pasted or loaded back in. The private constructor picks the mode. With no
 * positive ID it shows placeholder text and disables the exchange controls. Otherwise it builds
 * either an activation request or a refresh request and records which in isActivationRequest.
 * ProcessResponseButton_Click uses that flag to pick the matching process method, then saves and
 * validates the result and closes on success.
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
    public class LicenseRequestForm : Form
    {
        private readonly LicenseBase license;

        

        /// <summary>
        /// Set by the constructor; chooses which process method handles the response, so it must
        /// match the request shown.
        /// </summary>
        private bool isActivationRequest;

       

        private IContainer components;

        private Button processResponseButton;

        private TextBox licenseIdTextBox;

        private TextBox responseTextBox;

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

        /// <summary>
        /// Uses the record's own ID and a null password, so the ID-mismatch test in the constructor
        /// is false on this path.
        /// </summary>
        internal LicenseRequestForm(LicenseRecord license) : this(license, license.LicenseID, null)
        {
        }

        /// <summary>
        /// The cast makes this call the private constructor instead of itself.
        /// </summary>
        internal LicenseRequestForm(OfflineLicenseClient license, int licenseId, string password) : this((LicenseBase)license, licenseId, password)
        {
        }

        private LicenseRequestForm(LicenseBase license, int licenseId, string password)
        {
            this.license = license;
            
            InitializeComponent();
            
        // An ID of zero or less shows placeholder text, disables the exchange controls, and
        // returns before the title, the session reset and the request are set.
        if (licenseId > 0)
        {
            licenseIdTextBox.Text = licenseId.ToString();
        }
        else
        {
            licenseIdTextBox.Text = StringTable.TextSlot270();
            copyRequestButton.Enabled = false;
            activationPageButton.Enabled = false;
            saveRequestButton.Enabled = false;
            pasteResponseButton.Enabled = false;
            loadResponseButton.Enabled = false;
            processResponseButton.Enabled = false;
            responseTextBox.Enabled = false;
            return;
        }
        // Appends to the designer title, so it must follow InitializeComponent.
        base.Text = base.Text + StringTable.TextSlot55() + this.license.GetLicenseTypeName() + StringTable.TextSlot271();
        this.license.ResetSessionCode();
        // The designer leaves paste disabled; it is enabled only once a request is about to be
        // built.
        pasteResponseButton.Enabled = true;
        // Read as (OfflineLicenseClient && not activated) || ID differs. For example, an activated
        // OfflineLicenseClient whose LicenseID is 5, opened with 7, still gets an activation
        // request.
        if (license is OfflineLicenseClient && !this.license.IsActivated() || this.license.LicenseID != licenseId)
        {
            requestTextBox.Text = this.license.GetActivationInstallationLicenseFileRequest(licenseId, password);
            isActivationRequest = true;
            return;
        }
        // Every other case, such as an activated license with a matching ID, gets a refresh
        // request.
        requestTextBox.Text = this.license.GetLicenseRefreshRequest();
        isActivationRequest = false;
    }

        private void ProcessResponseButton_Click(object sender, EventArgs e)
        {
            string licenseText = string.Empty;
            bool processed = false;
            processResponseButton.Enabled = false;
            base.Cursor = Cursors.WaitCursor;
            if (isActivationRequest)
            {
                processed = license.ProcessActivateInstallationLicenseFileResponse(responseTextBox.Text, ref licenseText);
            }
            else
            {
                processed = license.ProcessLicenseRefreshResponse(responseTextBox.Text, ref licenseText);
            }
            processResponseButton.Enabled = true;
            base.Cursor = Cursors.Default;
            string caption = license.GetLicenseTypeName() + StringTable.TextSlot272();
            // && skips SaveAndValidateLicense when processing failed; both failures share one
            // message built from LastError.
            if (processed && license.SaveAndValidateLicense(licenseText))
            {
                MessageBox.Show(this, StringTable.TextSlot273(), caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Resets the session code after success so the next exchange starts fresh.
                license.ResetSessionCode();
                Close();
            }
            else
            {
                MessageBox.Show(this, StringTable.TextSlot274() + license.LastError.ErrorString, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void ResponseTextBox_TextChanged(object sender, EventArgs e)
        {
            // Any non-empty text enables processing, including whitespace only.
            processResponseButton.Enabled = !string.IsNullOrEmpty(responseTextBox.Text);
        }

        private void ActivationPageButton_Click(object sender, EventArgs e)
        {
            Support.OpenManualActivationPage();
        }

        private void CopyRequestButton_Click(object sender, EventArgs e)
        {
            Clipboard.SetDataObject(requestTextBox.Text, false, 100, 10);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void PasteResponseButton_Click(object sender, EventArgs e)
        {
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
                // Unlike loading, save failures are not caught here.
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
                    // Setting Text raises TextChanged, which enables processing when the file is
                    // non-empty.
                    responseTextBox.Text = File.ReadAllText(openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, StringTable.TextSlot232() + ex.Message, StringTable.TextSlot275(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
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
        /// The license ID box is read-only. processResponseButton and paste start disabled, while
        /// the response box starts enabled, and the constructor then adjusts these states.
        /// </summary>
        private void InitializeComponent()
        {
            processResponseButton = new Button();
            licenseIdTextBox = new TextBox();
            responseTextBox = new TextBox();
            licenseIdLabel = new Label();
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
            requestGroupBox.SuspendLayout();
            responseGroupBox.SuspendLayout();
            SuspendLayout();
            processResponseButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            processResponseButton.Enabled = false;
            processResponseButton.Location = new Point(273, 419);
            processResponseButton.Name = StringTable.TextSlot276();
            processResponseButton.Size = new Size(105, 23);
            processResponseButton.TabIndex = 8;
            processResponseButton.Text = StringTable.TextSlot277();
            processResponseButton.UseVisualStyleBackColor = true;
            processResponseButton.Click += ProcessResponseButton_Click;
            licenseIdTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            licenseIdTextBox.Location = new Point(77, 12);
            licenseIdTextBox.MaxLength = 10;
            licenseIdTextBox.Name = StringTable.TextSlot238();
            licenseIdTextBox.ReadOnly = true;
            licenseIdTextBox.Size = new Size(168, 20);
            licenseIdTextBox.TabIndex = 1;
            responseTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            responseTextBox.Location = new Point(5, 33);
            responseTextBox.MaxLength = 0;
            responseTextBox.Multiline = true;
            responseTextBox.Name = StringTable.TextSlot278();
            responseTextBox.ScrollBars = ScrollBars.Both;
            responseTextBox.Size = new Size(431, 125);
            responseTextBox.TabIndex = 0;
            responseTextBox.TextChanged += ResponseTextBox_TextChanged;
            licenseIdLabel.AutoSize = true;
            licenseIdLabel.Location = new Point(10, 15);
            licenseIdLabel.Name = StringTable.TextSlot243();
            licenseIdLabel.Size = new Size(61, 13);
            licenseIdLabel.TabIndex = 0;
            licenseIdLabel.Text = StringTable.TextSlot244();
            activationPageButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            activationPageButton.Location = new Point(144, 202);
            activationPageButton.Name = StringTable.TextSlot279();
            activationPageButton.Size = new Size(154, 23);
            activationPageButton.TabIndex = 5;
            activationPageButton.Text = StringTable.TextSlot280();
            activationPageButton.UseVisualStyleBackColor = true;
            activationPageButton.Click += ActivationPageButton_Click;
            requestGroupBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            requestGroupBox.Controls.Add(requestTextBox);
            requestGroupBox.Controls.Add(requestLabel);
            requestGroupBox.Location = new Point(12, 52);
            requestGroupBox.Name = StringTable.TextSlot249();
            requestGroupBox.Size = new Size(445, 144);
            requestGroupBox.TabIndex = 3;
            requestGroupBox.TabStop = false;
            requestGroupBox.Text = StringTable.TextSlot281();
            requestTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            requestTextBox.Location = new Point(6, 19);
            requestTextBox.Multiline = true;
            requestTextBox.Name = StringTable.TextSlot282();
            requestTextBox.ReadOnly = true;
            requestTextBox.ScrollBars = ScrollBars.Both;
            requestTextBox.Size = new Size(433, 119);
            requestTextBox.TabIndex = 0;
            requestLabel.AutoSize = true;
            requestLabel.Location = new Point(3, 51);
            requestLabel.Name = StringTable.TextSlot283();
            requestLabel.Size = new Size(90, 13);
            requestLabel.TabIndex = 11;
            requestLabel.Text = StringTable.TextSlot284();
            copyRequestButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            copyRequestButton.Location = new Point(65, 202);
            copyRequestButton.Name = StringTable.TextSlot254();
            copyRequestButton.Size = new Size(73, 23);
            copyRequestButton.TabIndex = 4;
            copyRequestButton.Text = StringTable.TextSlot255();
            copyRequestButton.UseVisualStyleBackColor = true;
            copyRequestButton.Click += CopyRequestButton_Click;
            responseLabel.AutoSize = true;
            responseLabel.Location = new Point(7, 17);
            responseLabel.Name = StringTable.TextSlot285();
            responseLabel.Size = new Size(75, 13);
            responseLabel.TabIndex = 9;
            responseLabel.Text = StringTable.TextSlot286();
            responseGroupBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            responseGroupBox.Controls.Add(responseTextBox);
            responseGroupBox.Controls.Add(responseLabel);
            responseGroupBox.Location = new Point(13, 249);
            responseGroupBox.Name = StringTable.TextSlot258();
            responseGroupBox.Size = new Size(443, 164);
            responseGroupBox.TabIndex = 6;
            responseGroupBox.TabStop = false;
            responseGroupBox.Text = StringTable.TextSlot287();
            pasteResponseButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            pasteResponseButton.Enabled = false;
            pasteResponseButton.Location = new Point(13, 419);
            pasteResponseButton.Name = StringTable.TextSlot260();
            pasteResponseButton.Size = new Size(73, 23);
            pasteResponseButton.TabIndex = 7;
            pasteResponseButton.Text = StringTable.TextSlot261();
            pasteResponseButton.UseVisualStyleBackColor = true;
            pasteResponseButton.Click += PasteResponseButton_Click;
            closeButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Location = new Point(384, 419);
            closeButton.Name = StringTable.TextSlot262();
            closeButton.Size = new Size(73, 23);
            closeButton.TabIndex = 0;
            closeButton.Text = StringTable.TextSlot263();
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += CloseButton_Click;
            saveRequestButton.Location = new Point(303, 202);
            saveRequestButton.Name = StringTable.TextSlot288();
            saveRequestButton.Size = new Size(154, 23);
            saveRequestButton.TabIndex = 9;
            saveRequestButton.Text = StringTable.TextSlot289();
            saveRequestButton.UseVisualStyleBackColor = true;
            saveRequestButton.Click += SaveRequestButton_Click;
            loadResponseButton.Location = new Point(92, 419);
            loadResponseButton.Name = StringTable.TextSlot290();
            loadResponseButton.Size = new Size(175, 23);
            loadResponseButton.TabIndex = 10;
            loadResponseButton.Text = StringTable.TextSlot291();
            loadResponseButton.UseVisualStyleBackColor = true;
            loadResponseButton.Click += LoadResponseButton_Click;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = closeButton;
            base.ClientSize = new Size(468, 454);
            base.Controls.Add(licenseIdTextBox);
            base.Controls.Add(licenseIdLabel);
            base.Controls.Add(loadResponseButton);
            base.Controls.Add(saveRequestButton);
            base.Controls.Add(closeButton);
            base.Controls.Add(processResponseButton);
            base.Controls.Add(copyRequestButton);
            base.Controls.Add(pasteResponseButton);
            base.Controls.Add(activationPageButton);
            base.Controls.Add(requestGroupBox);
            base.Controls.Add(responseGroupBox);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.Name = StringTable.TextSlot292();
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            Text = StringTable.TextSlot293();
            requestGroupBox.ResumeLayout(false);
            requestGroupBox.PerformLayout();
            responseGroupBox.ResumeLayout(false);
            responseGroupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
