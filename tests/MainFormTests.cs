/*
 * Tests MainForm through reflection: the tests read private fields and invoke the private
 * ConvertXlsxToDbf on a form built after a profile reset, so the form runs as a trial copy.
 * Workbook builds a bare package with only a shared strings part and a first sheet, and Convert
 * feeds it to the converter. The assertions then walk the DBF bytes: file header, field
 * descriptors, terminator, records and end marker.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BrivoFen.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartsOnAFreshProfileAsAWorkingTrial()
        {
            TestProfile.Reset();
            using (MainForm form = new MainForm())
            {
                // A fresh profile shows a full trial and leaves every action button enabled.
                Assert.Equal("7-Day Free Trial (7 days remaining)", ((Label)TestProfile.Private(typeof(MainForm), "lblLicenseStatus", form)).Text);
                foreach (string name in new[] { "btnAdd", "btnClear", "btnConvert" })
                    Assert.True(((Button)TestProfile.Private(typeof(MainForm), name, form)).Enabled, name);
            }
        }

        [Fact]
        public void ConvertsAWorkbookIntoADbfTable()
        {
            // Row 2 has a cell in column D, which has no header, so the table gets a fourth field.
            string xlsx = Workbook(
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"B2\"><v>12.5</v></c><c r=\"D2\" t=\"inlineStr\"><is><t>x</t></is></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"s\"><v>4</v></c><c r=\"B3\"><v>3</v></c></row>",
                "Customer Name", "Customer-Name (2)", "%", "Alexandra Whitfield", "Zoë");
            string dbf = xlsx + ".dbf";

            Assert.Equal(2, Convert(xlsx, dbf));

            byte[] b = File.ReadAllBytes(dbf);
            // Byte 0 is the version byte passed in, and byte 29, the language driver byte, is 3.
            Assert.Equal(3, b[0]);
            Assert.Equal(3, b[29]);
            Assert.Equal(2, BitConverter.ToInt32(b, 4));
            // The header is 32 bytes, then 4 field descriptors of 32 bytes each, then 1 terminator
            // byte: 161.
            Assert.Equal(32 + 4 * 32 + 1, BitConverter.ToInt16(b, 8));
            // Each record has 1 deletion flag byte plus the field widths: 1 + 19 + 10 + 10 + 10 =
            // 50.
            Assert.Equal(1 + 19 + 10 + 10 + 10, BitConverter.ToInt16(b, 10));
            // Names are uppercased, lose non-letters and are cut to 10 characters. A duplicate
            // takes a digit suffix, a header with no letters becomes FIELD plus its position, and
            // a missing header becomes COL plus its position. Width 19 is the longest text in
            // column A; the other fields stay at 10 although their values are shorter.
            string[] names = { "CUSTOMERNA", "CUSTOMERN2", "FIELD3", "COL4" };
            int[] widths = { 19, 10, 10, 10 };
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(names[i].PadRight(11, '\0'), Encoding.ASCII.GetString(b, 32 + 32 * i, 11));
                Assert.Equal((byte)'C', b[32 + 32 * i + 11]);
                Assert.Equal(widths[i], b[32 + 32 * i + 16]);
            }
            Assert.Equal(0x0D, b[160]);
            // Each record is a space for the deletion flag, then values padded with spaces. Code
            // page 1252 stores ë as one byte, so two records take exactly 100 bytes.
            Assert.Equal(" Alexandra Whitfield12.5                x         " + " Zoë                3                             ",
                Encoding.GetEncoding(1252).GetString(b, 161, 100));
            // The file ends with one 0x1A byte at offset 161 + 100 = 261.
            Assert.Equal(new byte[] { 0x1A }, b.Skip(261).ToArray());
        }

        [Fact]
        public void TrialCopyKeepsFiftyRows()
        {
            // The sheet has an "Id" header and 200 data rows whose cells carry no r attribute. A
            // trial copy writes only the first 50 rows.
            string xlsx = Workbook("<row><c><v>Id</v></c></row>" + string.Concat(Enumerable.Range(1, 200).Select(i => "<row><c><v>" + i + "</v></c></row>")));

            Assert.Equal(50, Convert(xlsx, xlsx + ".dbf"));
            Assert.Equal(50, BitConverter.ToInt32(File.ReadAllBytes(xlsx + ".dbf"), 4));
        }

        [Fact]
        public void ConversionFailsOnFilesItCannotRead()
        {
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a workbook");
            Assert.ThrowsAny<Exception>(() => Convert(text, text + ".dbf"));

            // A package with shared strings but no sheet part, and a sheet with empty sheetData,
            // each fail with their own message.
            Assert.Equal("Worksheet sheet1.xml not found.", Assert.ThrowsAny<Exception>(() => Convert(Workbook(null, "a"), text + ".dbf")).Message);
            Assert.Equal("Excel sheet is empty.", Assert.ThrowsAny<Exception>(() => Convert(Workbook(""), text + ".dbf")).Message);
        }

        /// <summary>Runs MainForm.ConvertXlsxToDbf with the version byte StartConversion passes, on a form built on a fresh profile, so a trial copy.</summary>
        static int Convert(string xlsx, string dbf)
        {
            TestProfile.Reset();
            using (MainForm form = new MainForm())
            {
                try
                {
                    return (int)typeof(MainForm).GetMethod("ConvertXlsxToDbf", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { xlsx, dbf, (byte)3 });
                }
                catch (TargetInvocationException e)
                {
                    // Rethrowing the inner exception lets callers compare the converter's own
                    // exception message.
                    throw e.InnerException;
                }
            }
        }

        /// <summary>Writes a workbook with the given shared strings and, unless sheetData is null, a first sheet holding it.</summary>
        static string Workbook(string sheetData, params string[] sharedStrings)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                if (sharedStrings.Length > 0)
                    AddPart(package, "/xl/sharedStrings.xml", "<sst>" + string.Concat(sharedStrings.Select(s => "<si><t>" + s + "</t></si>")) + "</sst>");
                if (sheetData != null)
                    AddPart(package, "/xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + sheetData + "</sheetData></worksheet>");
            }
            return path;
        }

        static void AddPart(Package package, string uri, string xml)
        {
            PackagePart part = package.CreatePart(new Uri(uri, UriKind.Relative), "application/xml");
            // StreamWriter writes UTF-8 here, so shared strings such as "Zoë" reach the converter
            // intact.
            using (StreamWriter writer = new StreamWriter(part.GetStream())) writer.Write(xml);
        }
    }
}
