/*
 * Loads the sample workbook and checks what each sheet puts into MainForm: the general labels, the
 * coded types, the 1553 messages with their command words and parameters, the minor frames of both
 * channels, and the ARINC 429 labels with their parameters. Other tests read the sample into a
 * DataSet, change single cells, write it out with TestHelpers.WriteWorkbook and load the copy.
 * Tables and rows are indexed from 0 and include each sheet's first row, so Rows[r][c] is sheet
 * row r + 1 and column c + 1, as the expected messages show.
 */
using System.Data;
using System.Linq;
using arinc_1553_CSharpGUI;
using Xunit;

namespace Tests
{
    public class ReadExcelTests
    {
        [Fact]
        public void SampleWorkbookLoadsEverySheet()
        {
            MainForm form = new MainForm();
            Assert.True(form.LoadConfiguration(TestHelpers.SamplePath));

            // General
            Assert.Equal("LRU part number: PN-4711-02", form.labelPartNo.Text);
            Assert.Equal("LRU serial number: SN-000123", form.labelSerialNo.Text);
            Assert.Equal("Once_on_Alt_Bus", form.pFrames[1].retryType);
            Assert.Equal(10, form.pFrames[1].minorFramePeriod);

            // Coded-Types
            Assert.Equal(new[] { "MODES", "SSM" }, form.m_CodedTypes.Select(c => c.type));
            // MODES lists its values in code order, starting with OFF.
            Assert.Equal(new[] { "OFF", "ALIGN", "NAV", "TEST" }, form.m_CodedTypes[0].values);

            // Messages: a "Both" message in each channel, and the command words
            Assert.Equal(new[] { "SYNC_A", "NAV_CMD", "NAV_STATUS", "NAV_XFER", "NAV_MODE" }, form.pFrames[0].msgs.Select(m => m.name));
            Assert.Equal(new[] { "SYNC_A", "DISP_CMD", "DISP_STATUS" }, form.pFrames[1].msgs.Select(m => m.name));
            // Command words are compared as numbers, and NAV_XFER also carries a second one in
            // cw2.
            Assert.Equal(new ushort[] { 0xF831, 0x2864, 0x2C64, 0x3044, 0x2C02 }, form.pFrames[0].msgs.Select(m => m.cw1));
            Assert.Equal(0x2C64, form.pFrames[0].msgs[3].cw2);
            // NAV_CMD's rtAddr2 holds 65535, the largest ushort value.
            Assert.Equal(65535, form.pFrames[0].msgs[1].rtAddr2);
            Assert.True(form.pFrames[0].msgs[1].retryEnabled);

            // Parameters: rows per channel, zero-based words and bits, parameters sharing a word
            Assert.Equal(new ushort[] { 11, 4 }, form.numRows1553);
            Msg1553 navCmd = form.pFrames[0].msgs[1];
            Assert.Equal(new[] { "NAV_COUNTER", "NAV_MODE_SEL", "HEADING", "ALTITUDE", "FLAGS" }, navCmd.eguParams.Select(p => p.name));
            // Display rows count from 0 in each channel, and row 0 of channel 1 is SYNC_A's
            // parameter, so NAV_CMD takes rows 1 to 5.
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5 }, navCmd.eguParams.Select(p => p.displayRowNo));
            Assert.Equal(4u, navCmd.eguParams[0].startBit);
            Assert.Equal(1u, navCmd.eguParams[2].startWord);
            // NAV_COUNTER and NAV_MODE_SEL share word 0, and HEADING starts word 1.
            Assert.Equal(2, navCmd.wordInfo[0].numOfParameters);
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, form.pFrames[1].msgs.SelectMany(m => m.eguParams).Select(p => p.displayRowNo));
            // A message on both channels gets separate parameter objects per channel, so each
            // channel's rows and values stay apart.
            Assert.NotSame(form.pFrames[0].msgs[0].eguParams[0], form.pFrames[1].msgs[0].eguParams[0]);

            // Frames of both channels
            Assert.Equal(new[] { "MF1", "MF2" }, form.pFrames[0].minorFrames.Select(f => f.name));
            Assert.Equal(new[] { "NAV_XFER", "NAV_MODE", "NAV_STATUS" }, form.pFrames[0].minorFrames[1].msgs.Select(m => m.name));
            // Minor frames hold the same Msg1553 objects as the channel's message list, not
            // copies.
            Assert.Same(form.pFrames[1].msgs[2], form.pFrames[1].minorFrames[1].msgs.Single());

            // 429 labels and their parameters
            Assert.Equal(new[] { "ALT_TX", "HDG_TX", "FUEL_RX", "STAT_RX" }, form.pArincMsgs.Select(m => m.labelName));
            Assert.Equal(new byte[] { 131, 208, 164, 184 }, form.pArincMsgs.Select(m => m.labelValue));
            Assert.Equal(new[] { "1", "Both", "1", "2" }, form.pArincMsgs.Select(m => m.channel));
            Assert.Equal(5, form.numRowsArincChan1);
            Assert.Equal(4, form.numRowsArincChan2);
            EguParameterArinc429 heading = form.pArincMsgs[1].eguParams[0];
            // HDG_TX is on both channels: its parameter is row 2 on channel 1 and row 0 on channel
            // 2, where it comes first.
            Assert.Equal(2, heading.displayRowNoChan1);
            Assert.Equal(0, heading.displayRowNoChan2);
            Assert.Equal(10u, heading.startBit);
        }

        [Fact]
        public void WordCountsOfChannel2StartAfresh()
        {
            // DISP_CMD is the last message with parameters on channel 1 and the first on channel 2
            DataSet workbook = TestHelpers.ReadWorkbook(TestHelpers.SamplePath);
            // Sheet 1, row 8, column 10 is set to Both, so DISP_CMD is on channel 1 as well.
            workbook.Tables[1].Rows[7][9] = "Both";
            workbook.Tables[2].Rows[1][0] = "//SYNC_A";
            MainForm form = new MainForm();
            Assert.True(form.LoadConfiguration(TestHelpers.WriteWorkbook(workbook)));
            // Each channel's copy counts 2 parameters in word 0, not a total taken across
            // channels.
            Assert.Equal(2, form.pFrames[0].msgs.Single(m => m.name == "DISP_CMD").wordInfo[0].numOfParameters);
            Assert.Equal(2, form.pFrames[1].msgs.Single(m => m.name == "DISP_CMD").wordInfo[0].numOfParameters);
        }

        /// <summary>
        /// Each case gives a sheet, a zero-based row and column, the value written there and the
        /// text the failed load must show.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, 0, "", "Error opening Config file.")]
        [InlineData(0, 1, 0, "Once", "RETRY_TYPE is invalid")]
        [InlineData(1, 2, 1, "BC -> RT", "MSG_TYPE in row 3 and column 2 is invalid")]
        [InlineData(2, 3, 2, "FLOAT", "DATATYPE in row 4 and column 3 is invalid")]
        [InlineData(3, 2, 1, "NAV_NONE", "\"NAV_NONE\" in row 3 not found in messages sheet")]
        [InlineData(4, 2, 1, "NAV_CMD", "\"NAV_CMD\" in row 3 not found in messages sheet")]
        [InlineData(3, 1, 0, "", "\"SYNC_A\" in row 2 comes before any minor frame")]
        [InlineData(5, 1, 1, "209", "label value in row 2 and column 2 is invalid")]
        [InlineData(6, 1, 0, "ALT_NONE", "\"ALT_NONE\" in row 2 not found in 429-Labels sheet")]
        [InlineData(7, 0, 1, "", "coded type in column 2 should not be blank")]
        public void BadCellStopsTheLoadWithItsMessage(int sheet, int row, int col, string value, string message)
        {
            // A sheet of -1 means no workbook is written, so the load opens a path that does not
            // exist.
            string path = "missing.xlsx";
            if (sheet >= 0)
            {
                DataSet workbook = TestHelpers.ReadWorkbook(TestHelpers.SamplePath);
                workbook.Tables[sheet].Rows[row][col] = value;
                path = TestHelpers.WriteWorkbook(workbook);
            }
            MainForm form = new MainForm();
            // The load must return false and show a box that contains message.
            string shown = TestHelpers.CloseMessageBox(() => Assert.False(form.LoadConfiguration(path)));
            Assert.Contains(message, shown);
            // Nothing half-read is used
            Assert.Null(form.pFrames);
        }
    }
}
