/*
 * Converts each chosen .xlsx workbook into a fixed-width DBF table of character fields, one output
 * file per input. The form collects paths, reads the license state through LicenseManager, and
 * hands a copied path list to a background thread. For each workbook, ConvertXlsxToDbf reads the
 * workbook's XML parts into string rows, treats the first row as field names and sizes each
 * column. WriteDbf then writes the header, field descriptors and records. Log lines and the
 * end-of-batch reset are marshalled back to the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace BrivoFen
{
    public class MainForm : Form
    {
        private ListBox lstFiles;
        private ComboBox cmbFormat;
        private Button btnAdd, btnClear, btnConvert;
        private Button btnActivate;
        private TextBox txtLog;
        private Label lblLicenseStatus;
        /// <summary>
        /// Stays null if loading fails; the form, AboutForm and ActivationForm then fall back to
        /// their default icon.
        /// </summary>
        private Icon appIcon = null;
        /// <summary>
        /// Set and cleared only on the UI thread, and guards against starting a second batch while
        /// one is running.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Filled by RefreshLicenseUI and read by the worker thread both to trim rows and to tag
        /// log lines, so a license change takes effect on the next file converted.
        /// </summary>
        private bool isPaid = false;

        public MainForm()
        {
            // Any failure loading the icon is swallowed so the window still opens; a logo.ico in
            // the working directory takes precedence over the executable's own icon.
            try
            {
                if (File.Exists("logo.ico")) appIcon = new Icon("logo.ico");
                else appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            Text = "IxdaLio - Excel (.xlsx) to DBF Converter";
            Size = new Size(540, 595);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            if (appIcon != null) Icon = appIcon;

            MenuStrip menu = new MenuStrip { BackColor = Color.White };
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            ToolStripMenuItem activateOption = new ToolStripMenuItem("Activate License");
            activateOption.Click += delegate { OpenActivation(); };
            ToolStripMenuItem exitOption = new ToolStripMenuItem("Exit");
            exitOption.Click += delegate { Close(); };
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] { activateOption, exitOption });

            ToolStripMenuItem aboutMenu = new ToolStripMenuItem("About");
            aboutMenu.Click += delegate { using (AboutForm about = new AboutForm(appIcon)) about.ShowDialog(this); };
            menu.Items.AddRange(new ToolStripItem[] { fileMenu, aboutMenu });
            MainMenuStrip = menu;
            Controls.Add(menu);

            Panel topPanel = new Panel { BackColor = Color.FromArgb(15, 45, 95), Location = new Point(0, 24), Size = new Size(540, 68) };
            topPanel.Controls.Add(new Label { Text = "IXDALIO", ForeColor = Color.White, Font = new Font("Segoe UI", 16, FontStyle.Bold), Location = new Point(20, 10), AutoSize = true });
            topPanel.Controls.Add(new Label { Text = "Excel (.xlsx) to DBF Converter (Batch Edition)", ForeColor = Color.FromArgb(200, 215, 240), Font = new Font("Segoe UI", 9.5f), Location = new Point(22, 40), AutoSize = true });
            Controls.Add(topPanel);

            Label lblFilesHdr = new Label { Text = "Selected Excel Files (Use Ctrl + Click for multiple files):", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(24, 105), AutoSize = true };
            Controls.Add(lblFilesHdr);

            lstFiles = new ListBox { Location = new Point(24, 130), Size = new Size(476, 115), Font = new Font("Segoe UI", 8.8f), HorizontalScrollbar = true };
            Controls.Add(lstFiles);

            Label lblFormatHdr = new Label { Text = "Output DBF Format:", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(24, 258), AutoSize = true };
            cmbFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.2f), Location = new Point(165, 255), Size = new Size(335, 25) };
            cmbFormat.Items.Add("dBase IV (Standard / Visual FoxPro)");
            cmbFormat.Items.Add("dBase III (FoxBASE+ / Old FoxPro)");
            // StartConversion names index 1 dBase III and any other index dBase IV in the log;
            // both write version byte 3.
            cmbFormat.SelectedIndex = 0;
            Controls.AddRange(new Control[] { lblFormatHdr, cmbFormat });

            btnAdd = new Button { Text = "Add .xlsx Files", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = Color.FromArgb(242, 247, 255), ForeColor = Color.FromArgb(15, 45, 95), FlatStyle = FlatStyle.Flat, Location = new Point(24, 294), Size = new Size(150, 34), Cursor = Cursors.Hand };
            btnAdd.FlatAppearance.BorderColor = Color.FromArgb(15, 45, 95);
            btnAdd.Click += delegate { AddFiles(); };

            btnClear = new Button { Text = "Clear List", Font = new Font("Segoe UI", 9.5f), BackColor = Color.WhiteSmoke, FlatStyle = FlatStyle.Flat, Location = new Point(184, 294), Size = new Size(110, 34), Cursor = Cursors.Hand };
            btnClear.Click += delegate { lstFiles.Items.Clear(); };

            btnConvert = new Button { Text = "Convert to DBF", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = Color.FromArgb(15, 45, 95), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(304, 294), Size = new Size(196, 34), Cursor = Cursors.Hand };
            btnConvert.FlatAppearance.BorderSize = 0;
            btnConvert.Click += delegate { StartConversion(); };
            Controls.AddRange(new Control[] { btnAdd, btnClear, btnConvert });

            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(248, 250, 252), Location = new Point(24, 340), Size = new Size(476, 155) };
            Controls.Add(txtLog);

            lblLicenseStatus = new Label { Font = new Font("Segoe UI", 9, FontStyle.Bold), Location = new Point(24, 509), Size = new Size(340, 22) };
            btnActivate = new Button { Text = "Activate", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(390, 505), Size = new Size(110, 28) };
            btnActivate.Click += delegate { OpenActivation(); };
            Controls.AddRange(new Control[] { lblLicenseStatus, btnActivate });

            // Must run after every control exists, because it enables or disables them according
            // to the license result.
            RefreshLicenseUI();
        }

        private void RefreshLicenseUI()
        {
            string statusText;
            // Also overwrites isPaid through the out parameter, so this call is the only place the
            // paid state is refreshed.
            bool ok = LicenseManager.CheckAccess(out statusText, out isPaid);
            lblLicenseStatus.Text = statusText;
            lblLicenseStatus.ForeColor = ok ? Color.FromArgb(40, 140, 60) : Color.FromArgb(190, 30, 30);
            btnAdd.Enabled = ok;
            btnClear.Enabled = ok;
            btnConvert.Enabled = ok;
            lstFiles.Enabled = ok;
            cmbFormat.Enabled = ok;
        }

        private void OpenActivation()
        {
            using (ActivationForm af = new ActivationForm(appIcon))
            {
                af.ShowDialog(this);
                // The UI is re-read only when the dialog reports an unlock; cancelling leaves the
                // current state untouched.
                if (af.IsUnlocked) RefreshLicenseUI();
            }
        }

        private void AddFiles()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Excel Files (*.xlsx)|*.xlsx";
                ofd.Multiselect = true;
                ofd.Title = "Select Excel (.xlsx) Files (Ctrl + Click for multiple)";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // Skips paths already listed, so adding the same file twice yields one entry
                    // and one output file.
                    foreach (string f in ofd.FileNames)
                        if (!lstFiles.Items.Contains(f)) lstFiles.Items.Add(f);
                }
            }
        }

        private void StartConversion()
        {
            // A click during a running batch is ignored silently; the message appears only when
            // the list is empty.
            if (isBusy || lstFiles.Items.Count == 0)
            {
                if (lstFiles.Items.Count == 0) MessageBox.Show("Please add at least one .xlsx file.", "IxdaLio");
                return;
            }

            // Output always goes to a DBF folder beside the executable; a file with the same base
            // name overwrites an earlier output, and two inputs with the same name from different
            // folders write to the same file.
            string outDir = Path.Combine(Application.StartupPath, "DBF");
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

            // dBase III and dBase IV tables without memo fields both start with version byte 3;
            // byte 4 would mark the level-7 layout, whose field descriptors are 48 bytes long.
            byte dbfVersion = 3;
            string verStr = (cmbFormat.SelectedIndex == 1) ? "dBase III" : "dBase IV";

            List<string> files = new List<string>();
            // The paths are copied while still on the UI thread, so the worker never touches the
            // ListBox and later edits to the list do not affect a running batch.
            foreach (object o in lstFiles.Items) files.Add(o.ToString());

            isBusy = true;
            btnConvert.Enabled = false;
            txtLog.Text = "Starting batch conversion (" + verStr + ")...\r\nOutput Folder: " + outDir + "\r\n" + new string('-', 40) + "\r\n";

            new Thread(delegate()
            {
                foreach (string file in files)
                {
                    // Each file has its own try block, so one failing workbook is logged and the
                    // batch moves on to the next.
                    try
                    {
                        string outName = Path.GetFileNameWithoutExtension(file) + ".dbf";
                        string outPath = Path.Combine(outDir, outName);

                        int rows = ConvertXlsxToDbf(file, outPath, dbfVersion);
                        // Reads isPaid at log time; rows is already the count after trimming, for
                        // example 50 for a 200-row sheet on an unpaid copy.
                        string note = !isPaid ? " [Trial: Max 50 rows]" : "";
                        AppendLog("[OK] " + Path.GetFileName(file) + " -> DBF\\" + outName + " (" + rows + " rows)" + note);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("[ERROR] " + Path.GetFileName(file) + ": " + ex.Message);
                    }
                }

                AppendLog(new string('-', 40) + "\r\nAll tasks completed!");
                // The reset runs through Invoke because controls and isBusy belong to the UI
                // thread; the background thread flag lets the process exit even if a batch is
                // still running.
                Invoke((MethodInvoker)delegate()
                {
                    btnConvert.Enabled = true;
                    isBusy = false;
                    MessageBox.Show("Conversion completed! Files saved in:\n" + outDir, "IxdaLio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            })
            { IsBackground = true }.Start();
        }

        private void AppendLog(string text)
        {
            // Invoke blocks the worker until the text is appended, which keeps log lines in order;
            // the IsDisposed check avoids marshalling to a closed form.
            if (!IsDisposed) Invoke((MethodInvoker)delegate { txtLog.AppendText(text + "\r\n"); });
        }

        /// <summary>
        /// Returns the number of data rows written, that is, every collected row except the first,
        /// which supplies the field names.
        /// </summary>
        private int ConvertXlsxToDbf(string xlsxPath, string dbfPath, byte dbfVersion)
        {
            List<string> sst = new List<string>();
            List<List<string>> allRows = new List<List<string>>();

            using (Package package = Package.Open(xlsxPath, FileMode.Open, FileAccess.Read))
            {
                Uri sstUri = new Uri("/xl/sharedStrings.xml", UriKind.Relative);
                // The shared string table is optional; without it, cells of type s keep their raw
                // index text.
                if (package.PartExists(sstUri))
                {
                    XmlDocument sstDoc = new XmlDocument();
                    // Clearing the resolver stops the parser from fetching external resources
                    // named in the XML.
                    sstDoc.XmlResolver = null;
                    sstDoc.Load(package.GetPart(sstUri).GetStream());
                    // The list position must match the index cells use; InnerText joins all text
                    // runs of an entry, so rich-text formatting is dropped.
                    foreach (XmlNode si in sstDoc.GetElementsByTagName("si")) sst.Add(si.InnerText);
                }

                Uri sheetUri = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);
                // Only the part at the fixed sheet1 path is read, whatever names or order the
                // workbook gives its sheets.
                if (!package.PartExists(sheetUri)) throw new Exception("Worksheet sheet1.xml not found.");
                XmlDocument sheetDoc = new XmlDocument();
                sheetDoc.XmlResolver = null;
                sheetDoc.Load(package.GetPart(sheetUri).GetStream());

                // Only rows present in the XML become list entries, so rows the file omits are
                // skipped rather than turned into blank records, and row numbers in the r
                // attribute are ignored.
                foreach (XmlNode rowNode in sheetDoc.GetElementsByTagName("row"))
                {
                    List<string> curRow = new List<string>();
                    foreach (XmlNode cell in rowNode.ChildNodes)
                    {
                        string cellRef = cell.Attributes["r"] != null ? cell.Attributes["r"].Value : "";
                        // The cell reference fixes the column, and the row list is padded with
                        // empty strings, so a row holding only C and E yields five entries with
                        // blanks at A, B and D.
                        int colIdx = GetColIndex(cellRef);
                        while (curRow.Count <= colIdx) curRow.Add("");

                        string type = cell.Attributes["t"] != null ? cell.Attributes["t"].Value : "";
                        string val = "";
                        foreach (XmlNode child in cell.ChildNodes)
                        {
                            // The first v or is child wins; numbers and other non-string cells
                            // keep the exact text stored in the file.
                            if (child.Name == "v") { val = child.InnerText; break; }
                            if (child.Name == "is") { val = child.InnerText; break; }
                        }

                        // An index that does not parse or falls outside the table leaves the raw
                        // text in place rather than throwing.
                        if (type == "s" && !string.IsNullOrEmpty(val))
                        {
                            int idx;
                            if (int.TryParse(val, out idx) && idx >= 0 && idx < sst.Count) val = sst[idx];
                        }
                        curRow[colIdx] = val;
                    }
                    allRows.Add(curRow);
                }
            }

            if (allRows.Count == 0) throw new Exception("Excel sheet is empty.");
            // 51 keeps the header row plus 50 data rows.
            if (!isPaid && allRows.Count > 51)
            {
                allRows = allRows.GetRange(0, 51);
            }

            // The widest row sets the field count, so short rows are padded with blanks when the
            // records are written.
            int maxCols = 0;
            foreach (List<string> r in allRows) if (r.Count > maxCols) maxCols = r.Count;

            List<string> headers = new List<string>();
            int[] widths = new int[maxCols];
            for (int i = 0; i < maxCols; i++)
            {
                // Columns past the header row's length get COLn, for example COL6 for index 5.
                string rawHead = (i < allRows[0].Count) ? allRows[0][i] : "COL" + (i + 1);
                string san = SanitizeFieldName(rawHead, i);
                // A name already taken gets a number in its last characters, so a second
                // CUSTOMERNA becomes CUSTOMERN2.
                string baseName = san;
                for (int n = 2; headers.Contains(san); n++)
                    san = baseName.Substring(0, Math.Min(baseName.Length, 10 - n.ToString().Length)) + n;
                headers.Add(san);
                // Every field starts at width 10, so short columns still get 10 characters.
                widths[i] = 10;
            }

            for (int r = 1; r < allRows.Count; r++)
            {
                for (int i = 0; i < maxCols; i++)
                {
                    string v = (i < allRows[r].Count) ? allRows[r][i] : "";
                    // Only data rows affect width, capped at 254 so it fits the one-byte length in
                    // the field descriptor; a 300-character value gives 254 and is truncated when
                    // written.
                    if (v.Length > widths[i]) widths[i] = Math.Min(254, v.Length);
                }
            }

            WriteDbf(dbfPath, headers, widths, allRows, dbfVersion);
            return allRows.Count - 1;
        }

        /// <summary>
        /// Reads letters until the first non-letter as a base-26 number with A=1, for example AB12
        /// gives 1*26+2=28 and returns 27; a missing or letterless reference gives 0.
        /// </summary>
        private int GetColIndex(string cellRef)
        {
            int res = 0;
            foreach (char ch in cellRef)
            {
                if (char.IsLetter(ch)) res = res * 26 + (char.ToUpper(ch) - 'A' + 1);
                else break;
            }
            return Math.Max(0, res - 1);
        }

        /// <summary>
        /// Keeps only letters, digits and underscores, upper-cased, then cuts to 10 characters;
        /// "Unit Price ($)" becomes UNITPRICE, "Customer Name" becomes CUSTOMERNA, and "%" alone
        /// falls back to FIELD plus the one-based index.
        /// </summary>
        private string SanitizeFieldName(string name, int idx)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(char.ToUpper(c));
            
            string res = sb.ToString();
            if (string.IsNullOrEmpty(res)) res = "FIELD" + (idx + 1);
            if (res.Length > 10) res = res.Substring(0, 10);
            return res;
        }

        private void WriteDbf(string path, List<string> headers, int[] widths, List<List<string>> rows, byte dbfVersion)
        {
            int numFields = headers.Count;
            int numRecords = rows.Count - 1;
            // The header is a 32-byte file header, one 32-byte descriptor per field and a one-byte
            // 0x0D terminator; with 3 fields that is 129.
            short headerLen = (short)(32 + (numFields * 32) + 1);
            // Starts at 1 for the deletion-flag byte that opens every record; widths of 10, 25 and
            // 10 give 46.
            int recordLen = 1;
            foreach (int w in widths) recordLen += w;

            using (BinaryWriter bw = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                bw.Write(dbfVersion);
                // The date stores the year as an offset from 1900, then month and day, one byte
                // each.
                bw.Write((byte)(DateTime.Now.Year - 1900));
                bw.Write((byte)DateTime.Now.Month);
                bw.Write((byte)DateTime.Now.Day);
                bw.Write(numRecords);
                bw.Write(headerLen);
                bw.Write((short)recordLen);
                Encoding ansi = Encoding.GetEncoding(1252);
                // The 20 bytes fill the file header out to exactly 32 bytes, so descriptors start
                // at offset 32 as headerLen assumes; all are zero but byte 29, the language driver
                // 0x03 that marks the text as Windows ANSI (code page 1252).
                bw.Write(new byte[17]);
                bw.Write((byte)0x03);
                bw.Write(new byte[2]);

                for (int i = 0; i < numFields; i++)
                {
                    // Each descriptor is 11 name bytes, the type, 4 zero bytes, the length, the
                    // decimal count and 14 zero bytes, 32 in total; names are zero-padded and
                    // never longer than 10 characters.
                    byte[] nameBytes = new byte[11];
                    byte[] raw = ansi.GetBytes(headers[i]);
                    Array.Copy(raw, nameBytes, Math.Min(10, raw.Length));
                    bw.Write(nameBytes);
                    // Every field is written as type C (character) with zero decimals, whatever
                    // the cell values are.
                    bw.Write((byte)'C');
                    bw.Write(0);
                    bw.Write((byte)widths[i]);
                    bw.Write((byte)0);
                    bw.Write(new byte[14]);
                }
                bw.Write((byte)0x0D);

                for (int r = 1; r < rows.Count; r++)
                {
                    // A space in the flag byte marks the record as not deleted.
                    bw.Write((byte)0x20);
                    for (int c = 0; c < numFields; c++)
                    {
                        string val = c < rows[r].Count ? rows[r][c] : "";
                        // Values are truncated or space-padded to exactly the field width, so each
                        // record is exactly recordLen bytes and matches the header.
                        if (val.Length > widths[c]) val = val.Substring(0, widths[c]);
                        bw.Write(ansi.GetBytes(val.PadRight(widths[c], ' ')));
                    }
                }
                // 0x1A is the end-of-file marker that follows the last record.
                bw.Write((byte)0x1A);
            }
        }

        /// <summary>
        /// Windows Forms and its common file dialogs require the UI thread to run in a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
