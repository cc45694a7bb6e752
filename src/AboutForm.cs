using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace BrivoFen
{
    public class AboutForm : Form
    {
        /// <summary>
        /// appIcon may be null, and then the form keeps the default window icon.
        /// </summary>
        public AboutForm(Icon appIcon)
        {
            this.Text = "Northbridge Tech";
            this.Size = new Size(430, 320);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            if (appIcon != null) this.Icon = appIcon;

            Label lblTitle = new Label { Text = "NORTHBRIDGE TECH", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 45, 95), Location = new Point(25, 20), AutoSize = true };
            Label lblName = new Label { Text = "Excel (.xlsx) to DBF Converter v1.0", UseMnemonic = false, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(40, 40, 40), Location = new Point(27, 52), AutoSize = true };
            Label lblSub = new Label { Text = "• Laptop / PC / Printer Repair\n• Data Recovery\n• Software Issue\n• AMC Support", Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(40, 40, 40), Location = new Point(27, 85), Size = new Size(360, 75) };
            Label lblWeb = new Label { Text = "Website:", Font = new Font("Segoe UI", 9.5f), Location = new Point(27, 170), AutoSize = true };
            LinkLabel linkLblWeb = new LinkLabel { Text = "https://northbridge.example", Font = new Font("Segoe UI", 9.5f), Location = new Point(85, 170), AutoSize = true };
            // Opening the link hands the address to the shell, which normally launches the default
            // browser. Any failure, such as no registered handler, is swallowed, so the dialog
            // stays open without an error.
            linkLblWeb.LinkClicked += (s, e) => {
                try { Process.Start("https://northbridge.example"); } catch { }
            };
            Label lblEmail = new Label { Text = "Support Email: support@northbridge.example", Font = new Font("Segoe UI", 9.5f), Location = new Point(27, 196), AutoSize = true };
            Label lblCopyright = new Label { Text = "© 2026 Northbridge Tech. All Rights Reserved.", Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.Gray, Location = new Point(27, 235), AutoSize = true };

            Button btnOk = new Button { Text = "OK", Font = new Font("Segoe UI", 9f), Location = new Point(315, 232), Size = new Size(80, 28) };
            btnOk.Click += (s, e) => this.Close();

            this.Controls.AddRange(new Control[] { lblTitle, lblName, lblSub, lblWeb, linkLblWeb, lblEmail, lblCopyright, btnOk });
            // Makes Enter trigger the OK button, which closes the dialog the same way as a click.
            this.AcceptButton = btnOk;
        }
    }
}
