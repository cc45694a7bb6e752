/*
 * Shows the machine's request code so the user can send it off, and takes a licence key typed back
 * in, passing it to LicenseManager.ValidateAndSaveKey. On success that call has already saved the
 * key to the registry; the form then sets IsUnlocked and closes. On failure the validator's
 * message is shown and the dialog stays open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivoFen
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// Becomes true only after a successful activation; closing through Cancel or the window
        /// button leaves it false.
        /// </summary>
        public bool IsUnlocked { get; private set; } = false;

        public ActivationForm(Icon appIcon)
        {
            this.Text = "Activate Excel to DBF Converter";
            this.Size = new Size(440, 250);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            if (appIcon != null) this.Icon = appIcon;

            Label lblReq = new Label { Text = "Your Request Code (Machine ID):", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(20, 20), AutoSize = true };
            // Read-only so the code can be selected and copied but not edited; it is computed
            // once, when the form is built.
            TextBox txtReq = new TextBox { Text = LicenseManager.GetMachineId(), ReadOnly = true, Font = new Font("Consolas", 10f, FontStyle.Bold), Location = new Point(20, 44), Size = new Size(295, 24), BackColor = Color.FromArgb(245, 248, 252) };
            Button btnCopy = new Button { Text = "Copy", Location = new Point(325, 43), Size = new Size(75, 26) };
            // Puts the request code on the clipboard so the user can paste it when asking for a
            // key.
            btnCopy.Click += (s, e) => { Clipboard.SetText(txtReq.Text); MessageBox.Show("Request Code copied!", "Northbridge Tech"); };

            Label lblKey = new Label { Text = "Enter License Key:", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(20, 86), AutoSize = true };
            TextBox txtKey = new TextBox { Font = new Font("Consolas", 10f), Location = new Point(20, 110), Size = new Size(380, 24) };

            Button btnAct = new Button { Text = "Activate Now", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = Color.FromArgb(15, 45, 95), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(20, 152), Size = new Size(180, 34) };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(310, 152), Size = new Size(90, 34) };
            btnCancel.Click += (s, e) => this.Close();

            btnAct.Click += (s, e) => {
                if (LicenseManager.ValidateAndSaveKey(txtKey.Text, out string msg))
                {
                    this.IsUnlocked = true;
                    MessageBox.Show(msg, "Activation Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.Close();
                }
                else
                {
                    MessageBox.Show(msg, "Activation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            this.Controls.AddRange(new Control[] { lblReq, txtReq, btnCopy, lblKey, txtKey, btnAct, btnCancel });
            // Pressing Enter in the key box runs the activation, the same as clicking the button.
            this.AcceptButton = btnAct;
        }
    }
}
