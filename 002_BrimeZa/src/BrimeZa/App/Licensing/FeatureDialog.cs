/*
 * Builds a fixed-size, read-only details box for one product model, with a Close button below it.
 * The text comes from the licence's feature lookup and from the model's attribute. Expiration and
 * device limit are shown only when the feature is granted; otherwise, if a licence exists, its
 * status message is shown instead.
 */
using System.Windows.Forms;

namespace App.Licensing {
    /// <summary>
    /// Shows how the licence grants one product: its code and name, state, expiration and limit.
    /// </summary>
    class FeatureDialog : Form {
        public FeatureDialog(LicenseBase license, ProductModel model, bool fullyValid) {
            FeatureInfo feature = null;
            bool granted = license.TryGetFeature(model, ref feature);
            ProductInfoAttribute info = ProductInfoAttribute.Of(model);
            // When granted is false the text is Not licensed, whatever fullyValid says; when
            // granted is true and fullyValid is false, the third wording is used.
            string state = !granted ? "Not licensed" : fullyValid ? "Licensed" : "Licensed, but the licence is not valid";
            // The Option of line appears only when the model's attribute names a base model, and
            // it shows that base model's name.
            string text = "Product: " + feature.GetCode() + " " + feature.GetName() + "\r\n"
                + (info.Base.HasValue ? "Option of: " + ProductInfoAttribute.Of(info.Base.Value).Name + "\r\n" : "")
                + "State: " + state + "\r\n";
            if (granted) {
                text += "Expires: " + (feature.HasExpiration() ? feature.GetExpiration().ToShortDateString() : "never") + "\r\n"
                    + "Limited to: " + feature.GetLimitText() + "\r\n";
            } else if (license.HasLicense()) {
                text += "Licence: " + license.GetStatus().GetMessage() + "\r\n";
            }
            Button closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            TextBox detailsTextBox = new TextBox { Name = "detailsTextBox", Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = text };
            // The fill box is added first, so it sits at the front of the z-order and is docked
            // last; it then takes the space the bottom button leaves.
            this.Controls.Add(detailsTextBox);
            this.Controls.Add(closeButton);
            // Both Esc and the Close button end the dialog with DialogResult.Cancel.
            this.CancelButton = closeButton;
            this.ClientSize = new System.Drawing.Size(380, 140);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "FeatureDialog";
            this.Text = feature.GetCode() + " " + feature.GetName();
        }
    }
}
