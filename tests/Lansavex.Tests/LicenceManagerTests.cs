/*
 * Drives the licensing windows through their controls, covering the unlicensed state, the
 * credential editor, manual activation and product details. The License class of Licensing.cs
 * verifies nothing, so activation is expected to fail with its messages, and Board's module
 * initializer puts the licence store in a temporary folder. Modal windows block the test thread,
 * so Modal answers them from a WinForms timer that ticks inside their message loop, and Choose
 * fills in file dialogs through their visible controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Licensing;
using SglSecurity;
using Xunit;

namespace Lansavex.Tests
{
    public class LicenceManagerTests
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            // Controls.Find searches child controls too; Single fails the test when the name is
            // missing or repeated.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Runs the action; the modal window it opens is answered (closed by default), and its text (a message box's message) returned.</summary>
        static string Modal(Action action, out Form modal, Action<Form> answer = null)
        {
            Form seen = null;
            string text = null;
            Exception failure = null;
            var ticks = 0;
            var timer = new Timer { Interval = 50 };
            // The timer ticks only while a message loop runs, which here is the modal window's own
            // loop.
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                // ticks counts only ticks that find a window, so the window must be seen three
                // times, about 150 ms, before it is answered.
                if (form == null || ++ticks < 3)
                    return;
                // One modal window is expected per action. A second one is recorded as a failure
                // and closed so the action can return.
                if (seen != null)
                {
                    failure = new InvalidOperationException("Unexpected window: " + form.Text);
                    form.Close();
                    return;
                }
                seen = form;
                // A message box's text comes from the private msgbox_text field, read by
                // reflection. Other windows give their title, such as Save request for the save
                // dialog.
                text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text;
                try
                {
                    (answer ?? (f => f.Close()))(form);
                }
                catch (Exception ex)
                {
                    // The exception is kept and rethrown on the test's stack once action returns,
                    // and the window is closed so that action does return.
                    failure = ex;
                    form.Close();
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            modal = seen;
            if (failure != null)
                throw failure;
            return text;
        }

        static string Modal(Action action)
        {
            return Modal(action, out _);
        }

        /// <summary>Answers a file dialog: the path typed over its proposed file name, then its Save or Open button.</summary>
        static Action<Form> Choose(string proposed, string path, string button)
        {
            return dialog =>
            {
                Func<Control, System.Collections.Generic.IEnumerable<Control>> all = null;
                // all yields a control and then each of its descendants recursively; it is
                // declared before being assigned because the lambda calls itself.
                all = control => new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(all));
                // The combo box is found by the file name it proposes, so the test fails if the
                // dialog proposes another name.
                all(dialog).OfType<ComboBox>().First(box => box.Text == proposed).Text = path;
                all(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
            };
        }

        [Fact]
        public void WindowShowsTheMissingLicenceAndEveryProduct()
        {
            using (var form = new LicenseForm())
            {
                Assert.Equal("Not licensed", Find<Label>(form, "licenseStatusLabel").Text);
                // 9200 is the NotFound code Licensing.cs sets when no licence is stored.
                Assert.StartsWith("Licence error 9200: No licence is available.", Find<TextBox>(form, "errorTextBox").Text);
                var rows = Find<ListView>(form, "featuresListView").Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToList();
                var products = Enum.GetValues(typeof(ProductModel)).Cast<ProductModel>().Select(model => ProductInfoAttribute.Of(model)).ToList();
                // Each ProductModel value must have one row reading its code and name; both sides
                // are sorted, so row order does not matter.
                Assert.Equal(products.Select(p => p.Code + " " + p.Name).OrderBy(s => s), rows.OrderBy(s => s));
                Assert.True(Find<RadioButton>(form, "localRadioButton").Checked);
                Assert.False(Find<RadioButton>(form, "onlineRadioButton").Enabled);
                Assert.False(Find<Button>(form, "licenseButton").Enabled);
                Assert.True(Find<Button>(form, "localButton").Enabled);
            }
        }

        [Fact]
        public void EditorKeepsTheCredentials()
        {
            using (var form = new LicenseForm())
            {
                form.Show();
                // The menu item is private and reached by reflection; clicking it opens the editor
                // modally.
                var menu = (ToolStripMenuItem)form.GetType().GetField("localEditMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Modal(() => menu.PerformClick(), out var opened);
                Assert.IsType<LicenseEditorDialog>(opened);
            }
            var editor = new LicenseEditorDialog(new LicenseStore(), new LicenseRecord(), true);
            editor.Show();
            Find<TextBox>(editor, "licenseIdTextBox").Text = "x7";
            // An ID that is not a number is refused with a message box.
            Assert.Equal("The licence ID must be a number.", Modal(() => Find<Button>(editor, "okButton").PerformClick()));
            Find<TextBox>(editor, "licenseIdTextBox").Text = "4711";
            Find<TextBox>(editor, "passwordTextBox").Text = "secret";
            Find<Button>(editor, "okButton").PerformClick();
            Assert.Equal(DialogResult.OK, editor.DialogResult);

            var again = new LicenseEditorDialog(new LicenseStore(), new LicenseRecord(), true);
            // A new editor on a fresh store shows the ID and password saved by OK, so they live in
            // the licence store, not in the dialog.
            Assert.Equal("4711", Find<TextBox>(again, "licenseIdTextBox").Text);
            Assert.Equal("secret", Find<TextBox>(again, "passwordTextBox").Text);
            Assert.Equal(4711, new LicenseRecord().GetLicenseId());
        }

        [Fact]
        public void ActivationFormChecksItsInputWritesTheRequestAndRefusesResponses()
        {
            using (var form = new ActivationForm(new LicenseRecord()))
            {
                form.Show();
                var generate = Find<Button>(form, "generateRequestButton");
                // Inputs are checked in order: a missing ID, a non-numeric one, then a missing
                // password, each with its own message.
                Assert.Equal("Enter the licence ID.", Modal(() => generate.PerformClick()));
                Find<TextBox>(form, "licenseIdTextBox").Text = "12a";
                Assert.Equal("The licence ID must be a number.", Modal(() => generate.PerformClick()));
                Find<TextBox>(form, "licenseIdTextBox").Text = "12";
                Assert.Equal("Enter the password.", Modal(() => generate.PerformClick()));
                Find<TextBox>(form, "passwordTextBox").Text = "secret";
                generate.PerformClick();
                var request = Find<TextBox>(form, "requestTextBox").Text;
                Assert.Contains("LicenseID=12", request);
                // Each computer identifier is written as its type and name=value, so the machine
                // name appears after ComputerName=.
                Assert.Contains("ComputerName=" + Environment.MachineName, request);
                var folder = VideoRfPdnTests.Folder();
                // The save dialog has no message field, so its title is returned; the file written
                // must match the request shown.
                Assert.Equal("Save request", Modal(() => Find<Button>(form, "saveRequestButton").PerformClick(), out _, Choose("request.req", Path.Combine(folder, "request.req"), "Save")));
                Assert.Equal(request, File.ReadAllText(Path.Combine(folder, "request.req")));
                File.WriteAllText(Path.Combine(folder, "response.rsp"), "LicenseID=12\nSignature=00");
                Modal(() => Find<Button>(form, "loadResponseButton").PerformClick(), out _, Choose("response.rsp", Path.Combine(folder, "response.rsp"), "Open"));
                Assert.Equal("LicenseID=12\nSignature=00", Find<TextBox>(form, "responseTextBox").Text);

                // ProcessResponse in Licensing.cs refuses every response, so activation reports
                // that message and stores no licence.
                Assert.Equal("The activation failed: The response does not verify against this computer's request.", Modal(() => Find<Button>(form, "activateButton").PerformClick()));
                Assert.False(new LicenseRecord().IsStored());
            }
        }

        [Fact]
        public void RequestFormShowsAMissingLicenceIdOrOffersToPasteTheResponse()
        {
            using (var form = new LicenseRequestForm(new LicenseRecord()))
            {
                // Without a licence ID, every action button and the response box are disabled.
                Assert.Equal("(no licence ID)", Find<TextBox>(form, "licenseIdTextBox").Text);
                foreach (var name in new[] { "copyRequestButton", "activationPageButton", "saveRequestButton", "pasteResponseButton", "loadResponseButton", "processResponseButton" })
                    Assert.False(Find<Button>(form, name).Enabled);
                Assert.False(Find<TextBox>(form, "responseTextBox").Enabled);
            }
            using (var form = new LicenseRequestForm(new OfflineLicenseClient(new LicenseRecord()), 12, "secret"))
            {
                Assert.True(Find<Button>(form, "pasteResponseButton").Enabled);
            }
        }

        [Fact]
        public void DoubleClickOnAProductShowsItsDetails()
        {
            using (var form = new LicenseForm())
            {
                form.Show();
                var list = Find<ListView>(form, "featuresListView");
                var row = list.Items.Cast<ListViewItem>().Single(item => item.SubItems[1].Text.StartsWith("QIS8108 "));
                row.Selected = true;
                var handler = form.GetType().GetMethod("featuresListView_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
                // The private handler is invoked by reflection with the row selected, and the
                // details window it opens is captured.
                Modal(() => handler.Invoke(form, new object[] { list, EventArgs.Empty }), out var dialog);
                Assert.IsType<FeatureDialog>(dialog);
                Assert.Equal("QIS8108 Eye BERT with Mask", dialog.Text);
                var details = Find<TextBox>(dialog, "detailsTextBox").Text;
                Assert.Contains("Option of: BER Tester (BERT)", details);
                Assert.Contains("State: Not licensed", details);
            }
        }

        [Fact]
        public void NoDongleAnswers()
        {
            Assert.Equal(6u, SglChipInterop.AuthenticateChip(new uint[12]));
            var key = new uint[] { 0x01234567, 0x89ABCDEF, 0xFEDCBA98, 0x76543210 };
            var block = new uint[] { 0xDEADBEEF, 0x00C0FFEE };
            var encrypted = new uint[2];
            var decrypted = new uint[2];
            // Encryption must change the block, and decryption with the same key must restore it
            // exactly.
            SglChipInterop.EncryptBlock(block, encrypted, key);
            Assert.NotEqual(block, encrypted);
            SglChipInterop.DecryptBlock(encrypted, decrypted, key);
            Assert.Equal(block, decrypted);
        }
    }
}
