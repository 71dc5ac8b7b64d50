/*
 * Shows the state of a product license in a window and lets the user switch between a locally
 * stored license and an online one, then edit, activate, refresh or request it. LoadLicenses picks
 * the starting license and then calls RefreshView, which runs ValidateLicenses, ShowLicenseInfo
 * (which in turn fills the feature list) and UpdateButtons in that order. The validity flags and
 * effectiveLicense are shared state written only by ValidateLicenses and read by every display
 * method. A server-bound license is checked twice: once itself and once through an
 * OfflineLicenseClient wrapper. Menu handlers open modal dialogs and refresh the view once they
 * close.
 */
using App.Strings;

namespace App.Licensing {
    public class LicenseForm : System.Windows.Forms.Form {
        /// <summary>
        /// Null when the online source was unavailable during the last LoadLicenses call.
        /// </summary>
        private OnlineLicense onlineLicense;
        private LicenseBase currentLicense;
        /// <summary>
        /// The license whose features, type and expiration are shown; the same object as
        /// currentLicense unless currentLicense is server-bound, in which case it is an
        /// OfflineLicenseClient wrapping it.
        /// </summary>
        private LicenseBase effectiveLicense;
        /// <summary>
        /// True only when both isLicenseValid and isEffectiveValid are true; drives the green
        /// colors and feature states.
        /// </summary>
        private bool isFullyValid;
        private bool isLicenseValid;
        /// <summary>
        /// For a license that is not server-bound this simply copies isLicenseValid.
        /// </summary>
        private bool isEffectiveValid;
        private bool hasLocalLicense;
        private bool onlineAvailable;
        private bool onlinePreferred;
        private bool onlineActivationAllowed;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox licenseGroupBox;
        private System.Windows.Forms.Label licenseStatusLabel;
        private System.Windows.Forms.ContextMenuStrip licenseMenu;
        private MenuButton licenseButton;
        private System.Windows.Forms.TextBox errorTextBox;
        private System.Windows.Forms.TextBox detailsTextBox;
        private System.Windows.Forms.GroupBox featuresGroupBox;
        private System.Windows.Forms.ListView featuresListView;
        private System.Windows.Forms.ColumnHeader featureColumn;
        private System.Windows.Forms.ColumnHeader stateColumn;
        private System.Windows.Forms.ColumnHeader infoColumn;
        private System.Windows.Forms.ToolStripMenuItem requestMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshMenuItem;
        private MenuButton localButton;
        private MenuButton onlineButton;
        private System.Windows.Forms.ContextMenuStrip localMenu;
        private System.Windows.Forms.ToolStripMenuItem localEditMenuItem;
        private System.Windows.Forms.ToolStripMenuItem localActivateMenuItem;
        private System.Windows.Forms.ContextMenuStrip onlineMenu;
        private System.Windows.Forms.ToolStripMenuItem onlineEditMenuItem;
        private System.Windows.Forms.ToolStripMenuItem onlineActivateMenuItem;
        private System.Windows.Forms.ToolStripMenuItem onlineSettingsMenuItem;
        private System.Windows.Forms.Label expirationLabel;
        private System.Windows.Forms.Label expirationCaptionLabel;
        private System.Windows.Forms.Label effectiveStatusLabel;
        private System.Windows.Forms.Label effectiveCaptionLabel;
        private System.Windows.Forms.Label statusCaptionLabel;
        private System.Windows.Forms.Label typeLabel;
        private System.Windows.Forms.Label typeCaptionLabel;
        private System.Windows.Forms.Label hintLabel;
        private System.Windows.Forms.GroupBox sourceGroupBox;
        private System.Windows.Forms.RadioButton localRadioButton;
        private System.Windows.Forms.RadioButton onlineRadioButton;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.ToolStripMenuItem offlineRequestMenuItem;
        private readonly LicenseRecord localLicense = new LicenseRecord();
        private readonly LicenseStore licenseStore = new LicenseStore();
        /// <summary>
        /// Maps each listed feature code to its enum value so that a selected row can be turned
        /// back into a ProductModel; rebuilt from scratch on every FillFeatures call.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, ProductModel> featuresByCode = new System.Collections.Generic.Dictionary<string, ProductModel>();

        /// <summary>
        /// LoadLicenses must follow InitializeComponent because it sets the radio buttons and
        /// labels created there.
        /// </summary>
        public LicenseForm() {
            this.InitializeComponent();
            this.LoadLicenses();
            // Appends the executing assembly's version to the title that InitializeComponent set.
            this.Text = this.Text + StringTable.TextSlot121() + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Can be called again from outside to reload both sources and redraw the whole form.
        /// </summary>
        public void LoadLicenses() {
            hasLocalLicense = localLicense.IsStored();
            this.UpdateOnlineAvailability();
            onlineAvailable = OnlineLicense.IsAvailable(out onlinePreferred, out onlineActivationAllowed);
            // A new OnlineLicense is created on every load, so any earlier online object is
            // dropped.
            onlineLicense = onlineAvailable ? new OnlineLicense() : null;
            currentLicense = this.SelectLicense();
            // Setting Checked can raise CheckedChanged, whose handlers assign the same object to
            // currentLicense and refresh; the RefreshView below covers the case where no event
            // fires.
            localRadioButton.Checked = currentLicense is LicenseRecord;
            onlineRadioButton.Checked = currentLicense is OnlineLicense;
            localRadioButton.Enabled = true;
            // The online radio is enabled only when an OnlineLicense was created just above.
            onlineRadioButton.Enabled = onlineAvailable;
            this.RefreshView();
        }

        /// <summary>
        /// Also refreshes the two out flags, which UpdateButtons and the hint text read.
        /// </summary>
        private void UpdateOnlineAvailability() {
            onlineAvailable = OnlineLicense.IsAvailable(out onlinePreferred, out onlineActivationAllowed);
        }

        /// <summary>
        /// Priority order: a preferred online source wins, then a stored local license, then an
        /// online source that allows activation, and local as the fallback. Example: online
        /// available but not preferred, nothing stored locally, activation allowed, so the online
        /// license is returned.
        /// </summary>
        private LicenseBase SelectLicense() {
            if (onlineAvailable && onlinePreferred) {
                return onlineLicense;
            }
            if (hasLocalLicense) {
                return localLicense;
            }
            if (onlineAvailable && onlineActivationAllowed) {
                return onlineLicense;
            }
            return localLicense;
        }

        /// <summary>
        /// The order matters: ShowLicenseInfo and UpdateButtons read the flags and effectiveLicense
        /// set by ValidateLicenses.
        /// </summary>
        private void RefreshView() {
            this.ValidateLicenses();
            this.ShowLicenseInfo();
            this.UpdateButtons();
        }

        /// <summary>
        /// All flags are reset first so a failed Refresh leaves them false rather than holding
        /// stale results.
        /// </summary>
        private void ValidateLicenses() {
            isLicenseValid = false;
            isEffectiveValid = false;
            isFullyValid = false;
            if (currentLicense.Refresh() && currentLicense.HasLicense()) {
                isLicenseValid = currentLicense.IsValid();
            }
            effectiveLicense = currentLicense;
            // A server-bound license needs its own check plus a separate check through the offline
            // client wrapper; the two results are kept apart so each can be shown with its own
            // status line.
            if (currentLicense.HasLicense() && currentLicense.IsServerBound()) {
                effectiveLicense = new OfflineLicenseClient(currentLicense);
                if (effectiveLicense.Refresh() && effectiveLicense.HasLicense()) {
                    isEffectiveValid = effectiveLicense.IsValid();
                }
            } else {
                isEffectiveValid = isLicenseValid;
            }
            isFullyValid = isLicenseValid && isEffectiveValid;
        }

        /// <summary>
        /// Both source buttons start disabled and only the one matching the type of currentLicense
        /// is enabled again.
        /// </summary>
        private void UpdateButtons() {
            bool hasLicense = currentLicense.HasLicense();
            localButton.Enabled = false;
            onlineButton.Enabled = false;
            if (currentLicense is OnlineLicense) {
                onlineButton.Enabled = true;
                onlineEditMenuItem.Enabled = onlineActivationAllowed;
                onlineActivateMenuItem.Enabled = onlineActivationAllowed;
                onlineSettingsMenuItem.Enabled = hasLicense;
                requestMenuItem.Enabled = false;
            } else if (currentLicense is LicenseRecord) {
                localButton.Enabled = true;
                // Local edit and activation are offered only while no license is loaded.
                localEditMenuItem.Enabled = !hasLicense;
                localActivateMenuItem.Enabled = !hasLicense;
                requestMenuItem.Enabled = true;
            }
            // Enabled only for the wrapper, which is what makes the cast in
            // offlineRequestMenuItem_Click hold.
            offlineRequestMenuItem.Enabled = effectiveLicense is OfflineLicenseClient;
            // Refresh, request and offline request all live in licenseMenu, so none of them can be
            // reached without a loaded license.
            licenseButton.Enabled = hasLicense;
        }

        /// <summary>
        /// Fills the status, type, expiration, details and hint fields, then colors the status
        /// labels and rebuilds the feature list.
        /// </summary>
        private void ShowLicenseInfo() {
            errorTextBox.Visible = true;
            if (currentLicense.HasLicense()) {
                detailsTextBox.Text = currentLicense.GetDescription(true);
                detailsTextBox.Text += StringTable.TextSlot59() + effectiveLicense.GetExtraInfo();
                typeLabel.ForeColor = System.Drawing.SystemColors.WindowText;
                typeLabel.Text = effectiveLicense.GetTypeText();
                expirationLabel.Text = effectiveLicense.GetExpirationText();
            } else {
                typeLabel.Text = StringTable.TextSlot122();
                expirationLabel.Text = StringTable.TextSlot2();
                detailsTextBox.Text = StringTable.TextSlot123();
            }
            licenseStatusLabel.Text = currentLicense.GetStatusText(isLicenseValid);
            // When no wrapper is in use the second status line is hidden, since it would repeat
            // the first.
            if (currentLicense == effectiveLicense) {
                effectiveCaptionLabel.Visible = false;
                effectiveStatusLabel.Text = StringTable.TextSlot124();
                effectiveStatusLabel.Visible = false;
            } else {
                statusCaptionLabel.Visible = true;
                effectiveCaptionLabel.Visible = true;
                effectiveStatusLabel.Text = effectiveLicense.GetStatusText(isEffectiveValid);
                effectiveStatusLabel.Visible = true;
            }
            hintLabel.Text = StringTable.TextSlot2();
            if (isFullyValid) {
                errorTextBox.Text = StringTable.TextSlot2();
                errorTextBox.Visible = false;
            } else {
                // Reports the license that failed first: currentLicense if its own check failed,
                // otherwise the wrapper.
                this.ShowError(!isLicenseValid ? currentLicense : effectiveLicense);
                // The hints are tried in order and only the first match is shown; for example, an
                // online license with activation allowed gets the activation hint even when its
                // license ID differs from the wrapper's.
                if (currentLicense == localLicense && !isLicenseValid && !hasLocalLicense) {
                    hintLabel.Text = StringTable.TextSlot125();
                } else if (currentLicense is OnlineLicense && onlineAvailable && onlineActivationAllowed) {
                    hintLabel.Text = StringTable.TextSlot126();
                } else if (currentLicense is OnlineLicense && isLicenseValid && effectiveLicense.HasLicense() && currentLicense.GetLicenseId() != effectiveLicense.LicenseID) {
                    hintLabel.Text = StringTable.TextSlot127();
                } else if (currentLicense == localLicense && isLicenseValid && effectiveLicense.HasLicense() && currentLicense.GetLicenseId() != effectiveLicense.LicenseID) {
                    hintLabel.Text = StringTable.TextSlot128();
                } else if (isLicenseValid && effectiveLicense is OfflineLicenseClient && !effectiveLicense.IsStored()) {
                    hintLabel.Text = StringTable.TextSlot129();
                }
            }
            licenseStatusLabel.Font = new System.Drawing.Font(licenseStatusLabel.Font, isLicenseValid ? System.Drawing.FontStyle.Regular : System.Drawing.FontStyle.Bold);
            // Three colors: success when fully valid, neutral when the license passes but the
            // wrapper fails, error when the license itself fails.
            licenseStatusLabel.ForeColor = isFullyValid ? SuccessColor : isLicenseValid ? System.Drawing.SystemColors.ControlText : ErrorColor;
            effectiveStatusLabel.ForeColor = isEffectiveValid ? SuccessColor : ErrorColor;
            effectiveStatusLabel.Font = new System.Drawing.Font(effectiveStatusLabel.Font, isEffectiveValid ? System.Drawing.FontStyle.Regular : System.Drawing.FontStyle.Bold);
            this.FillFeatures();
        }

        /// <summary>
        /// Builds a message from a prefix picked by license kind, the error number, a short text
        /// per known number, then a line break and LastError's full text.
        /// </summary>
        private void ShowError(LicenseBase license) {
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            bool isOffline = license is OfflineLicenseClient;
            if (isOffline) {
                message.Append(StringTable.TextSlot130());
            } else {
                message.Append(StringTable.TextSlot131());
            }
            switch (license.LastError.ErrorNumber) {
            case 9200:
                message.Append(license.LastError.ErrorNumber);
                message.Append(StringTable.TextSlot24());
                message.Append(StringTable.TextSlot132());
                if (!isOffline) {
                    message.Append(StringTable.TextSlot133());
                } else {
                    message.Append(StringTable.TextSlot134());
                }
                break;
            case 9202:
                message.Append(license.LastError.ErrorNumber);
                message.Append(StringTable.TextSlot24());
                message.Append(StringTable.TextSlot135());
                // The start date is turned to local time and compared with today's date at
                // midnight; the cast truncates. Example: a start three days ahead at 10:00 gives
                // 3.42, so 3 and the long-date branch; a start at midnight tomorrow gives 1; a
                // start later today gives 0 and shows only the time.
                System.DateTime startDate = license.EffectiveStartDate.ToLocalTime();
                int days = (int)startDate.Subtract(System.DateTime.Now.Date).TotalDays;
                if (1 < days) {
                    message.Append(startDate.ToLongDateString());
                    message.Append(StringTable.TextSlot55());
                    message.Append(days);
                    message.Append(StringTable.TextSlot90());
                } else if (1 == days) {
                    message.Append(StringTable.TextSlot89());
                } else {
                    message.Append(startDate.ToShortTimeString() + StringTable.TextSlot88());
                }
                break;
            case 9203:
                message.Append(license.LastError.ErrorNumber);
                message.Append(StringTable.TextSlot24());
                message.Append(StringTable.TextSlot136());
                break;
            case 9102:
                // This case reports the extended number and asks the licensing client's
                // LicenseError for the web service message instead of using the plain error
                // number.
                message.Append(license.LastError.ExtendedErrorNumber);
                message.Append(StringTable.TextSlot24());
                message.Append(com.garravan.Client.Licensing.LicenseError.GetWebServiceErrorMessage(license.LastError.ExtendedErrorNumber));
                break;
            default:
                message.Append(license.LastError.ErrorNumber);
                message.Append(StringTable.TextSlot24());
                message.Append(StringTable.TextSlot137());
                break;
            }
            message.Append(StringTable.TextSlot121());
            message.Append(license.LastError.ToString());
            errorTextBox.ForeColor = WarningColor;
            errorTextBox.Text = message.ToString();
            errorTextBox.Visible = true;
        }

        /// <summary>
        /// Every ProductModel value is tried, but only those for which the wrapper returns a
        /// non-null FeatureInfo get a row.
        /// </summary>
        private void FillFeatures() {
            featuresByCode.Clear();
            featuresListView.Items.Clear();
            System.Drawing.Font boldFont = new System.Drawing.Font(featuresListView.Font, System.Drawing.FontStyle.Bold);
            foreach (ProductModel model in System.Enum.GetValues(typeof(ProductModel))) {
                FeatureInfo feature = null;
                bool enabled = effectiveLicense.TryGetFeature(model, ref feature);
                if (feature != null) {
                    featuresByCode[feature.GetCode()] = model;
                    string name = feature.GetCode() + StringTable.TextSlot17() + feature.GetName();
                    // Three states: enabled and fully valid, enabled but not fully valid, and not
                    // enabled.
                    string state = enabled ? isFullyValid ? StringTable.TextSlot84() : StringTable.TextSlot139() : StringTable.TextSlot138();
                    string info = StringTable.TextSlot2();
                    if (enabled) {
                        if (feature.HasExpiration()) {
                            info = info + StringTable.TextSlot140() + feature.GetExpiration().ToShortDateString();
                        }
                        if (!string.IsNullOrEmpty(feature.GetLimit())) {
                            // The separator is added only when an expiration text came first, so a
                            // limit alone has no leading separator.
                            if (info.Length > 0) {
                                info += StringTable.TextSlot60();
                            }
                            info = info + StringTable.TextSlot141() + feature.GetLimitText();
                        }
                    } else if (effectiveLicense.GetStatus().GetCode() != LicenseStatusCode.Valid) {
                        info += effectiveLicense.GetStatus().GetMessage();
                    }
                    // Columns are state, name, info; ShowSelectedFeature reads the name from index
                    // 1.
                    System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem(new string[]{state, name, info});
                    // With per-subitem styling the item's color and bold font apply to the state
                    // column only.
                    item.UseItemStyleForSubItems = false;
                    item.ForeColor = enabled ? isFullyValid ? SuccessColor : WarningColor : ErrorColor;
                    item.Font = boldFont;
                    featuresListView.Items.Add(item);
                }
            }
        }

        private void ShowFeature(ProductModel model) {
            FeatureDialog dialog = new FeatureDialog(effectiveLicense, model, isFullyValid);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Needs exactly one selected row with at least two sub-items; otherwise it does nothing.
        /// </summary>
        private void ShowSelectedFeature() {
            if (featuresListView.SelectedItems.Count != 1) {
                return;
            }
            if (featuresListView.SelectedItems[0].SubItems.Count < 2) {
                return;
            }
            string text = featuresListView.SelectedItems[0].SubItems[1].Text;
            // The code is taken as the text before the first space in the name column, so the
            // lookup succeeds only when the code contains no space and is followed by one.
            int index = text.IndexOf(' ');
            if (index < 0) {
                return;
            }
            string code = text.Substring(0, index).Trim();
            if (featuresByCode.ContainsKey(code)) {
                this.ShowFeature(featuresByCode[code]);
            }
        }

        /// <summary>
        /// After the editor closes, the license is revalidated; for a server-bound license that
        /// passes, the offline copy is then brought in line, which may show an error box.
        /// </summary>
        private void EditLicense(LicenseBase license) {
            LicenseEditorDialog dialog = new LicenseEditorDialog(licenseStore, license, true);
            dialog.ShowDialog();
            this.ValidateLicenses();
            // Both checks use the flags just recomputed by ValidateLicenses.
            if (effectiveLicense is OfflineLicenseClient && isLicenseValid) {
                this.ValidateOfflineLicense((OfflineLicenseClient)effectiveLicense);
            }
        }

        private void ActivateLicense(LicenseBase license) {
            ActivationForm form = new ActivationForm(license);
            form.ShowDialog();
            this.ValidateLicenses();
            if (effectiveLicense is OfflineLicenseClient && isLicenseValid) {
                // The user is asked to request an offline license when the wrapper has no license,
                // fails its check, or holds a different license ID than currentLicense.
                if (!effectiveLicense.HasLicense() || !isEffectiveValid || effectiveLicense.LicenseID != currentLicense.GetLicenseId()) {
                    if (System.Windows.Forms.MessageBox.Show(this, StringTable.TextSlot142(), StringTable.TextSlot143(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes) {
                        this.RequestOfflineLicense((OfflineLicenseClient)effectiveLicense, currentLicense);
                    }
                }
            }
        }

        /// <summary>
        /// Online licenses are refreshed in place and local ones updated from the store; any other
        /// type stops here with no message. The success box appears only after every step passes,
        /// and the caller redraws the view either way.
        /// </summary>
        private void RefreshLicense() {
            if (currentLicense is OnlineLicense) {
                currentLicense.Refresh();
            } else if (currentLicense is LicenseRecord) {
                if (!currentLicense.Update(licenseStore)) {
                    System.Windows.Forms.MessageBox.Show(this, StringTable.TextSlot144(), StringTable.TextSlot145(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
            } else {
                return;
            }
            this.ValidateLicenses();
            // When the offline step fails, ValidateOfflineLicense has already shown its error, so
            // the method returns without the success box.
            if (effectiveLicense is OfflineLicenseClient && !this.ValidateOfflineLicense((OfflineLicenseClient)effectiveLicense)) {
                return;
            }
            System.Windows.Forms.MessageBox.Show(this, StringTable.TextSlot146(), StringTable.TextSlot147(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        private void RequestOfflineLicense(OfflineLicenseClient client, LicenseBase license) {
            LicenseRequestForm form = new LicenseRequestForm(client, license.GetLicenseId(), license.GetPassword());
            form.ShowDialog();
        }

        /// <summary>
        /// Fetches offline data only for a server-bound license with a nonzero ID or a non-empty
        /// password; extraId is always passed as zero. Otherwise it shows an error box and returns
        /// false.
        /// </summary>
        private bool UpdateOfflineLicense(OfflineLicenseClient client) {
            int licenseId = currentLicense.GetLicenseId();
            string password = currentLicense.GetPassword();
            int extraId = 0;
            if (currentLicense.IsServerBound()) {
                if (licenseId != 0 || !string.IsNullOrEmpty(password)) {
                    return client.Update(licenseStore, licenseId, extraId, password, StringTable.TextSlot2());
                }
            }
            System.Windows.Forms.MessageBox.Show(this, StringTable.TextSlot148(), StringTable.TextSlot149(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            return false;
        }

        /// <summary>
        /// If the wrapper already holds the same license ID it is updated from the store; otherwise
        /// a fresh offline license is fetched by ID and password. One error box covers both
        /// failures.
        /// </summary>
        private bool ValidateOfflineLicense(OfflineLicenseClient client) {
            bool result = effectiveLicense.HasLicense() && effectiveLicense.LicenseID == currentLicense.GetLicenseId() ? effectiveLicense.Update(licenseStore) : this.UpdateOfflineLicense((OfflineLicenseClient)effectiveLicense);
            if (!result) {
                System.Windows.Forms.MessageBox.Show(this, StringTable.TextSlot150(), StringTable.TextSlot151(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            return result;
        }

        private void featuresListView_DoubleClick(object sender, System.EventArgs e) {
            this.ShowSelectedFeature();
        }

        private void featuresListView_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
            // Enter arrives as a carriage return in KeyPress, so Enter acts like a double-click.
            if (e.KeyChar == '\r') {
                this.ShowSelectedFeature();
            }
        }

        private void refreshMenuItem_Click(object sender, System.EventArgs e) {
            this.RefreshLicense();
            this.RefreshView();
        }

        private void requestMenuItem_Click(object sender, System.EventArgs e) {
            // The cast holds because requestMenuItem is enabled only when currentLicense is a
            // LicenseRecord.
            LicenseRequestForm form = new LicenseRequestForm((LicenseRecord)currentLicense);
            form.ShowDialog();
            this.RefreshView();
        }

        private void offlineRequestMenuItem_Click(object sender, System.EventArgs e) {
            this.RequestOfflineLicense((OfflineLicenseClient)effectiveLicense, currentLicense);
            this.RefreshView();
        }

        private void localEditMenuItem_Click(object sender, System.EventArgs e) {
            this.EditLicense(currentLicense);
            this.RefreshView();
        }

        private void localActivateMenuItem_Click(object sender, System.EventArgs e) {
            this.ActivateLicense(currentLicense);
            this.RefreshView();
        }

        private void onlineEditMenuItem_Click(object sender, System.EventArgs e) {
            this.EditLicense(currentLicense);
            // Editing may change whether online is preferred or activation allowed, so the flags
            // are re-read before the redraw that depends on them.
            this.UpdateOnlineAvailability();
            this.RefreshView();
        }

        private void onlineActivateMenuItem_Click(object sender, System.EventArgs e) {
            this.ActivateLicense(currentLicense);
            this.UpdateOnlineAvailability();
            this.RefreshView();
        }

        /// <summary>
        /// Fires for both the newly checked and the unchecked button; only the checked one acts.
        /// </summary>
        private void localRadioButton_CheckedChanged(object sender, System.EventArgs e) {
            if (localRadioButton.Checked) {
                currentLicense = localLicense;
                this.RefreshView();
            }
        }

        private void onlineRadioButton_CheckedChanged(object sender, System.EventArgs e) {
            if (onlineRadioButton.Checked) {
                currentLicense = onlineLicense;
                this.RefreshView();
            }
        }

        private void onlineSettingsMenuItem_Click(object sender, System.EventArgs e) {
            // Passing false here, unlike the true in EditLicense, opens the same editor for
            // settings only; its result may change the online flags re-read below.
            LicenseEditorDialog dialog = new LicenseEditorDialog(licenseStore, currentLicense, false);
            dialog.ShowDialog();
            this.UpdateOnlineAvailability();
            this.RefreshView();
        }

        /// <summary>
        /// The components container holds the three context menus, so disposing it releases them
        /// along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates all controls with layout suspended, wires each context menu to a MenuButton
        /// through DropDownMenu, attaches the event handlers and starts with the local radio
        /// checked; FillFeatures clears the list items added here.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            System.Windows.Forms.ListViewItem sampleItem1 = new System.Windows.Forms.ListViewItem(new string[]{StringTable.TextSlot84(), StringTable.TextSlot152(), StringTable.TextSlot153()}, -1);
            System.Windows.Forms.ListViewItem sampleItem2 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[]{new System.Windows.Forms.ListViewItem.ListViewSubItem(null, StringTable.TextSlot84(), System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font(StringTable.TextSlot102(), 7.2f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204)), new System.Windows.Forms.ListViewItem.ListViewSubItem(null, StringTable.TextSlot154(), System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font(StringTable.TextSlot102(), 7.2f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204)), new System.Windows.Forms.ListViewItem.ListViewSubItem(null, StringTable.TextSlot155())}, -1);
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseForm));
            licenseGroupBox = new System.Windows.Forms.GroupBox();
            effectiveCaptionLabel = new System.Windows.Forms.Label();
            typeLabel = new System.Windows.Forms.Label();
            expirationLabel = new System.Windows.Forms.Label();
            statusCaptionLabel = new System.Windows.Forms.Label();
            typeCaptionLabel = new System.Windows.Forms.Label();
            expirationCaptionLabel = new System.Windows.Forms.Label();
            effectiveStatusLabel = new System.Windows.Forms.Label();
            errorTextBox = new System.Windows.Forms.TextBox();
            detailsTextBox = new System.Windows.Forms.TextBox();
            licenseStatusLabel = new System.Windows.Forms.Label();
            hintLabel = new System.Windows.Forms.Label();
            licenseMenu = new System.Windows.Forms.ContextMenuStrip(components);
            refreshMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            requestMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            offlineRequestMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            featuresGroupBox = new System.Windows.Forms.GroupBox();
            featuresListView = new System.Windows.Forms.ListView();
            stateColumn = new System.Windows.Forms.ColumnHeader();
            featureColumn = new System.Windows.Forms.ColumnHeader();
            infoColumn = new System.Windows.Forms.ColumnHeader();
            localMenu = new System.Windows.Forms.ContextMenuStrip(components);
            localEditMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            localActivateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            onlineMenu = new System.Windows.Forms.ContextMenuStrip(components);
            onlineEditMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            onlineActivateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            onlineSettingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            sourceGroupBox = new System.Windows.Forms.GroupBox();
            sourceLabel = new System.Windows.Forms.Label();
            onlineRadioButton = new System.Windows.Forms.RadioButton();
            localRadioButton = new System.Windows.Forms.RadioButton();
            onlineButton = new MenuButton();
            localButton = new MenuButton();
            licenseButton = new MenuButton();
            licenseGroupBox.SuspendLayout();
            licenseMenu.SuspendLayout();
            featuresGroupBox.SuspendLayout();
            localMenu.SuspendLayout();
            onlineMenu.SuspendLayout();
            sourceGroupBox.SuspendLayout();
            this.SuspendLayout();
            licenseGroupBox.Controls.Add(effectiveCaptionLabel);
            licenseGroupBox.Controls.Add(hintLabel);
            licenseGroupBox.Controls.Add(typeLabel);
            licenseGroupBox.Controls.Add(expirationLabel);
            licenseGroupBox.Controls.Add(statusCaptionLabel);
            licenseGroupBox.Controls.Add(typeCaptionLabel);
            licenseGroupBox.Controls.Add(expirationCaptionLabel);
            licenseGroupBox.Controls.Add(effectiveStatusLabel);
            licenseGroupBox.Controls.Add(errorTextBox);
            licenseGroupBox.Controls.Add(detailsTextBox);
            licenseGroupBox.Controls.Add(licenseStatusLabel);
            licenseGroupBox.Location = new System.Drawing.Point(12, 7);
            licenseGroupBox.Name = StringTable.TextSlot156();
            licenseGroupBox.Size = new System.Drawing.Size(589, 180);
            licenseGroupBox.TabIndex = 3;
            licenseGroupBox.TabStop = false;
            licenseGroupBox.Text = StringTable.TextSlot157();
            effectiveCaptionLabel.AutoSize = true;
            effectiveCaptionLabel.Location = new System.Drawing.Point(22, 36);
            effectiveCaptionLabel.Name = StringTable.TextSlot158();
            effectiveCaptionLabel.Size = new System.Drawing.Size(45, 13);
            effectiveCaptionLabel.TabIndex = 9;
            effectiveCaptionLabel.Text = StringTable.TextSlot159();
            typeLabel.AutoSize = true;
            typeLabel.Location = new System.Drawing.Point(70, 72);
            typeLabel.Name = StringTable.TextSlot160();
            typeLabel.Size = new System.Drawing.Size(317, 13);
            typeLabel.TabIndex = 6;
            typeLabel.Text = StringTable.TextSlot161();
            expirationLabel.AutoSize = true;
            expirationLabel.Location = new System.Drawing.Point(70, 87);
            expirationLabel.Name = StringTable.TextSlot162();
            expirationLabel.Size = new System.Drawing.Size(245, 13);
            expirationLabel.TabIndex = 6;
            expirationLabel.Text = StringTable.TextSlot163();
            statusCaptionLabel.AutoSize = true;
            statusCaptionLabel.Location = new System.Drawing.Point(8, 19);
            statusCaptionLabel.Name = StringTable.TextSlot164();
            statusCaptionLabel.Size = new System.Drawing.Size(59, 13);
            statusCaptionLabel.TabIndex = 7;
            statusCaptionLabel.Text = StringTable.TextSlot165();
            typeCaptionLabel.AutoSize = true;
            typeCaptionLabel.Location = new System.Drawing.Point(20, 72);
            typeCaptionLabel.Name = StringTable.TextSlot106();
            typeCaptionLabel.Size = new System.Drawing.Size(47, 13);
            typeCaptionLabel.TabIndex = 7;
            typeCaptionLabel.Text = StringTable.TextSlot166();
            expirationCaptionLabel.AutoSize = true;
            expirationCaptionLabel.Location = new System.Drawing.Point(33, 87);
            expirationCaptionLabel.Name = StringTable.TextSlot167();
            expirationCaptionLabel.Size = new System.Drawing.Size(34, 13);
            expirationCaptionLabel.TabIndex = 7;
            expirationCaptionLabel.Text = StringTable.TextSlot168();
            effectiveStatusLabel.AutoSize = true;
            effectiveStatusLabel.Font = new System.Drawing.Font(StringTable.TextSlot102(), 7.854546f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            effectiveStatusLabel.ForeColor = System.Drawing.SystemColors.WindowText;
            effectiveStatusLabel.Location = new System.Drawing.Point(70, 36);
            effectiveStatusLabel.Name = StringTable.TextSlot169();
            effectiveStatusLabel.Size = new System.Drawing.Size(130, 13);
            effectiveStatusLabel.TabIndex = 8;
            effectiveStatusLabel.Text = StringTable.TextSlot170();
            errorTextBox.Location = new System.Drawing.Point(306, 16);
            errorTextBox.Multiline = true;
            errorTextBox.Name = StringTable.TextSlot171();
            errorTextBox.ReadOnly = true;
            errorTextBox.Size = new System.Drawing.Size(277, 50);
            errorTextBox.TabIndex = 3;
            errorTextBox.Text = StringTable.TextSlot172();
            detailsTextBox.Location = new System.Drawing.Point(11, 106);
            detailsTextBox.Multiline = true;
            detailsTextBox.Name = StringTable.TextSlot173();
            detailsTextBox.ReadOnly = true;
            detailsTextBox.Size = new System.Drawing.Size(572, 68);
            detailsTextBox.TabIndex = 5;
            detailsTextBox.Text = StringTable.TextSlot174();
            licenseStatusLabel.AutoSize = true;
            licenseStatusLabel.Font = new System.Drawing.Font(StringTable.TextSlot102(), 7.854546f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            licenseStatusLabel.ForeColor = System.Drawing.SystemColors.WindowText;
            licenseStatusLabel.Location = new System.Drawing.Point(70, 19);
            licenseStatusLabel.Name = StringTable.TextSlot103();
            licenseStatusLabel.Size = new System.Drawing.Size(189, 13);
            licenseStatusLabel.TabIndex = 0;
            licenseStatusLabel.Text = StringTable.TextSlot175();
            hintLabel.AutoSize = true;
            hintLabel.Font = new System.Drawing.Font(StringTable.TextSlot102(), 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 186);
            hintLabel.ForeColor = System.Drawing.SystemColors.Highlight;
            hintLabel.Location = new System.Drawing.Point(20, 53);
            hintLabel.Name = StringTable.TextSlot176();
            hintLabel.Size = new System.Drawing.Size(110, 13);
            hintLabel.TabIndex = 6;
            hintLabel.Text = StringTable.TextSlot177();
            licenseMenu.ImageScalingSize = new System.Drawing.Size(18, 18);
            licenseMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]{refreshMenuItem, requestMenuItem, offlineRequestMenuItem});
            licenseMenu.Name = StringTable.TextSlot178();
            licenseMenu.Size = new System.Drawing.Size(326, 70);
            refreshMenuItem.Name = StringTable.TextSlot179();
            refreshMenuItem.Size = new System.Drawing.Size(325, 22);
            refreshMenuItem.Text = StringTable.TextSlot180();
            refreshMenuItem.Click += new System.EventHandler(this.refreshMenuItem_Click);
            requestMenuItem.Name = StringTable.TextSlot181();
            requestMenuItem.Size = new System.Drawing.Size(325, 22);
            requestMenuItem.Text = StringTable.TextSlot182();
            requestMenuItem.Click += new System.EventHandler(this.requestMenuItem_Click);
            offlineRequestMenuItem.Name = StringTable.TextSlot183();
            offlineRequestMenuItem.Size = new System.Drawing.Size(325, 22);
            offlineRequestMenuItem.Text = StringTable.TextSlot184();
            offlineRequestMenuItem.Click += new System.EventHandler(this.offlineRequestMenuItem_Click);
            featuresGroupBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            featuresGroupBox.Controls.Add(featuresListView);
            featuresGroupBox.Location = new System.Drawing.Point(12, 230);
            featuresGroupBox.Name = StringTable.TextSlot185();
            featuresGroupBox.Size = new System.Drawing.Size(589, 220);
            featuresGroupBox.TabIndex = 4;
            featuresGroupBox.TabStop = false;
            featuresGroupBox.Text = StringTable.TextSlot186();
            featuresListView.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            featuresListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]{stateColumn, featureColumn, infoColumn});
            featuresListView.FullRowSelect = true;
            featuresListView.GridLines = true;
            featuresListView.HideSelection = false;
            sampleItem1.StateImageIndex = 0;
            sampleItem2.StateImageIndex = 0;
            sampleItem2.UseItemStyleForSubItems = false;
            featuresListView.Items.AddRange(new System.Windows.Forms.ListViewItem[]{sampleItem1, sampleItem2});
            featuresListView.Location = new System.Drawing.Point(6, 19);
            featuresListView.MultiSelect = false;
            featuresListView.Name = StringTable.TextSlot187();
            featuresListView.ShowItemToolTips = true;
            featuresListView.Size = new System.Drawing.Size(577, 145);
            featuresListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            featuresListView.TabIndex = 1;
            featuresListView.UseCompatibleStateImageBehavior = false;
            featuresListView.View = System.Windows.Forms.View.Details;
            featuresListView.DoubleClick += new System.EventHandler(this.featuresListView_DoubleClick);
            featuresListView.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.featuresListView_KeyPress);
            stateColumn.Text = StringTable.TextSlot2();
            stateColumn.Width = 30;
            featureColumn.Text = StringTable.TextSlot188();
            featureColumn.Width = 210;
            infoColumn.Text = StringTable.TextSlot189();
            infoColumn.Width = 314;
            localMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]{localEditMenuItem, localActivateMenuItem});
            localMenu.Name = StringTable.TextSlot190();
            localMenu.Size = new System.Drawing.Size(226, 48);
            localEditMenuItem.Name = StringTable.TextSlot191();
            localEditMenuItem.Size = new System.Drawing.Size(225, 22);
            localEditMenuItem.Text = StringTable.TextSlot192();
            localEditMenuItem.Click += new System.EventHandler(this.localEditMenuItem_Click);
            localActivateMenuItem.Name = StringTable.TextSlot193();
            localActivateMenuItem.Size = new System.Drawing.Size(225, 22);
            localActivateMenuItem.Text = StringTable.TextSlot194();
            localActivateMenuItem.Click += new System.EventHandler(this.localActivateMenuItem_Click);
            onlineMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]{onlineEditMenuItem, onlineActivateMenuItem, onlineSettingsMenuItem});
            onlineMenu.Name = StringTable.TextSlot195();
            onlineMenu.Size = new System.Drawing.Size(226, 70);
            onlineEditMenuItem.Name = StringTable.TextSlot196();
            onlineEditMenuItem.Size = new System.Drawing.Size(225, 22);
            onlineEditMenuItem.Text = StringTable.TextSlot192();
            onlineEditMenuItem.Click += new System.EventHandler(this.onlineEditMenuItem_Click);
            onlineActivateMenuItem.Name = StringTable.TextSlot197();
            onlineActivateMenuItem.Size = new System.Drawing.Size(225, 22);
            onlineActivateMenuItem.Text = StringTable.TextSlot194();
            onlineActivateMenuItem.Click += new System.EventHandler(this.onlineActivateMenuItem_Click);
            onlineSettingsMenuItem.Name = StringTable.TextSlot198();
            onlineSettingsMenuItem.Size = new System.Drawing.Size(225, 22);
            onlineSettingsMenuItem.Text = StringTable.TextSlot199();
            onlineSettingsMenuItem.Click += new System.EventHandler(this.onlineSettingsMenuItem_Click);
            sourceGroupBox.Controls.Add(sourceLabel);
            sourceGroupBox.Controls.Add(onlineRadioButton);
            sourceGroupBox.Controls.Add(localRadioButton);
            sourceGroupBox.Location = new System.Drawing.Point(12, 187);
            sourceGroupBox.Name = StringTable.TextSlot200();
            sourceGroupBox.Size = new System.Drawing.Size(589, 35);
            sourceGroupBox.TabIndex = 6;
            sourceGroupBox.TabStop = false;
            sourceLabel.AutoSize = true;
            sourceLabel.Location = new System.Drawing.Point(6, 14);
            sourceLabel.Name = StringTable.TextSlot201();
            sourceLabel.Size = new System.Drawing.Size(84, 13);
            sourceLabel.TabIndex = 1;
            sourceLabel.Text = StringTable.TextSlot202();
            onlineRadioButton.AutoSize = true;
            onlineRadioButton.Location = new System.Drawing.Point(109, 12);
            onlineRadioButton.Name = StringTable.TextSlot203();
            onlineRadioButton.Size = new System.Drawing.Size(59, 17);
            onlineRadioButton.TabIndex = 0;
            onlineRadioButton.Text = StringTable.TextSlot204();
            onlineRadioButton.UseVisualStyleBackColor = true;
            onlineRadioButton.CheckedChanged += new System.EventHandler(this.onlineRadioButton_CheckedChanged);
            localRadioButton.AutoSize = true;
            localRadioButton.Checked = true;
            localRadioButton.Location = new System.Drawing.Point(191, 12);
            localRadioButton.Name = StringTable.TextSlot205();
            localRadioButton.Size = new System.Drawing.Size(74, 17);
            localRadioButton.TabIndex = 0;
            localRadioButton.TabStop = true;
            localRadioButton.Text = StringTable.TextSlot206();
            localRadioButton.UseVisualStyleBackColor = true;
            localRadioButton.CheckedChanged += new System.EventHandler(this.localRadioButton_CheckedChanged);
            onlineButton.Font = new System.Drawing.Font(StringTable.TextSlot102(), 11.12727f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            onlineButton.Location = new System.Drawing.Point(462, 458);
            onlineButton.DropDownMenu = onlineMenu;
            onlineButton.Name = StringTable.TextSlot207();
            onlineButton.Size = new System.Drawing.Size(139, 35);
            onlineButton.TabIndex = 5;
            onlineButton.Text = StringTable.TextSlot208();
            onlineButton.UseVisualStyleBackColor = true;
            localButton.Font = new System.Drawing.Font(StringTable.TextSlot102(), 11.12727f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            localButton.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            localButton.Location = new System.Drawing.Point(339, 458);
            localButton.DropDownMenu = localMenu;
            localButton.Name = StringTable.TextSlot209();
            localButton.Size = new System.Drawing.Size(117, 35);
            localButton.TabIndex = 5;
            localButton.Text = StringTable.TextSlot210();
            localButton.UseVisualStyleBackColor = true;
            licenseButton.Font = new System.Drawing.Font(StringTable.TextSlot102(), 11.12727f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            licenseButton.Location = new System.Drawing.Point(12, 458);
            licenseButton.DropDownMenu = licenseMenu;
            licenseButton.Name = StringTable.TextSlot211();
            licenseButton.Size = new System.Drawing.Size(146, 35);
            licenseButton.TabIndex = 1;
            licenseButton.Text = StringTable.TextSlot212();
            licenseButton.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(613, 527);
            this.Controls.Add(sourceGroupBox);
            this.Controls.Add(onlineButton);
            this.Controls.Add(localButton);
            this.Controls.Add(featuresGroupBox);
            this.Controls.Add(licenseButton);
            this.Controls.Add(licenseGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = (System.Drawing.Icon)resources.GetObject(StringTable.TextSlot213());
            this.MaximizeBox = false;
            this.Name = StringTable.TextSlot214();
            this.Text = StringTable.TextSlot215();
            licenseGroupBox.ResumeLayout(false);
            licenseGroupBox.PerformLayout();
            licenseMenu.ResumeLayout(false);
            featuresGroupBox.ResumeLayout(false);
            localMenu.ResumeLayout(false);
            onlineMenu.ResumeLayout(false);
            sourceGroupBox.ResumeLayout(false);
            sourceGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shared colors for the status labels, feature rows and error text; internal so other
        /// license windows can use the same scheme.
        /// </summary>
        internal static readonly System.Drawing.Color SuccessColor = System.Drawing.Color.ForestGreen;
        internal static readonly System.Drawing.Color ErrorColor = System.Drawing.Color.Firebrick;
        internal static readonly System.Drawing.Color WarningColor = System.Drawing.Color.DarkGoldenrod;
    }
}
