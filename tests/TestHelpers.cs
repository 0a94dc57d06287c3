/*
 * Shared helpers for the form tests: starting the sample configuration, pumping the forms' events,
 * finding grids and rows, closing the message boxes the code under test shows, and reading or
 * writing whole workbooks as DataSets. WriteWorkbook produces a minimal .xlsx that
 * LoadConfiguration can read, so a test can change one cell of the sample and load the copy. The
 * test thread also owns the forms, so their timers fire only while Pump or a modal box is pumping
 * messages.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using arinc_1553_CSharpGUI;
using ExcelDataReader;
using Xunit;

// The tests share the simulated cards and the forms' thread, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestHelpers
    {
        /// <summary>
        /// The sample workbook is looked for next to the test assembly.
        /// </summary>
        public static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample_config.xlsx");

        /// <summary>
        /// Runs action and closes the MessageBox that it shows; returns its caption and text.
        /// </summary>
        public static string CloseMessageBox(Action action)
        {
            string shown = null;
            // A Windows Forms timer ticks on this thread and keeps ticking inside the message
            // box's modal loop, which lets it find and close the box while action is still blocked
            // in it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The box is found by its form class name, and its text is read from a private
                // field; both are details of the runtime's MessageBox form, not public API.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm");
                if (box != null)
                {
                    shown = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    // The timer is stopped before Close, so no further tick runs while the box
                    // closes.
                    timer.Stop();
                    box.Close();
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            // The result is null when action showed no box.
            return shown;
        }

        /// <summary>
        /// Lets the forms' timers and invokes run for ms milliseconds.
        /// </summary>
        public static void Pump(int ms)
        {
            // DoEvents runs queued timer ticks and invoked callbacks, and the 10 ms sleep keeps
            // the loop from spinning.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static MainForm StartSample(Mil1553Configuration mil1553Config, ArincConfiguration arincConfig)
        {
            MainForm form = new MainForm();
            Assert.True(form.LoadConfiguration(SamplePath));
            // The enum values are used as combo indices, so their order must match the combo
            // items.
            form.combo1553Config.SelectedIndex = (int)mil1553Config;
            form.comboArincConfig.SelectedIndex = (int)arincConfig;
            // The caller owns the started buses and must call StopBuses, as the tests do in
            // finally.
            Assert.True(form.StartBuses());
            return form;
        }

        public static DataGridView Grid(TabControl tabChannels, int page)
        {
            // The grid is the first control on each tab page.
            return (DataGridView)tabChannels.TabPages[page].Controls[0];
        }

        /// <summary>
        /// The row of the parameter named name; its name is in column 1 of a 1553 grid and column
        /// 2 of an ARINC 429 grid.
        /// </summary>
        public static DataGridViewRow Row(DataGridView grid, string name)
        {
            // Single throws when no row, or more than one row, holds name in any cell, so names
            // must be unique within a grid.
            return grid.Rows.Cast<DataGridViewRow>().Single(row => row.Cells.Cast<DataGridViewCell>().Any(cell => (cell.Value as string) == name));
        }

        public static DataSet ReadWorkbook(string path)
        {
            // No configuration is passed to AsDataSet, so no header row is taken: each sheet's
            // first row is data row 0, and the columns are named Column0, Column1 and so on.
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateOpenXmlReader(stream))
            {
                return reader.AsDataSet();
            }
        }

        /// <summary>
        /// Writes every table of workbook as a sheet, every cell as an inline string, into a new
        /// .xlsx file and returns its path.
        /// </summary>
        public static string WriteWorkbook(DataSet workbook)
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string pkg = "http://schemas.openxmlformats.org/package/2006";
            // Each call writes a new file in the temp folder, so copies from different tests never
            // overwrite each other.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            // sheets, rels and types gather one entry per table for workbook.xml, its
            // relationships and [Content_Types].xml, which are written after the loop.
            StringBuilder sheets = new StringBuilder(), rels = new StringBuilder(), types = new StringBuilder();
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 1; i <= workbook.Tables.Count; i++)
                {
                    // The sheets are named Sheet1, Sheet2 and so on, so only the order of the
                    // tables is kept.
                    sheets.Append($"<sheet name=\"Sheet{i}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
                    rels.Append($"<Relationship Id=\"rId{i}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
                    types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    StringBuilder data = new StringBuilder();
                    foreach (DataRow row in workbook.Tables[i - 1].Rows)
                    {
                        data.Append("<row>");
                        // Rows and cells carry no r references, so readers place them in document
                        // order, and DBNull becomes an empty string through ToString.
                        foreach (object cell in row.ItemArray)
                        {
                            // Every cell is written as an inline string, so numbers come back as
                            // text; SecurityElement.Escape keeps <, & and quotes from breaking the
                            // XML.
                            data.Append("<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(cell.ToString()) + "</t></is></c>");
                        }
                        data.Append("</row>");
                    }
                    AddEntry(zip, $"xl/worksheets/sheet{i}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{data}</sheetData></worksheet>");
                }
                // The content types declare the workbook part and each worksheet part, and a
                // package without them is not a valid workbook.
                AddEntry(zip, "[Content_Types].xml", $"<Types xmlns=\"{pkg}/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" + types + "</Types>");
                // The package root points at xl/workbook.xml, which lists its sheets through
                // workbook.xml.rels.
                AddEntry(zip, "_rels/.rels", $"<Relationships xmlns=\"{pkg}/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                AddEntry(zip, "xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>{sheets}</sheets></workbook>");
                AddEntry(zip, "xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{pkg}/relationships\">{rels}</Relationships>");
            }
            return path;
        }

        private static void AddEntry(ZipArchive zip, string name, string text)
        {
            // Disposing the writer flushes and closes the entry stream, which must happen before
            // the next CreateEntry because a ZipArchive in Create mode allows only one open entry
            // at a time.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }
    }
}
