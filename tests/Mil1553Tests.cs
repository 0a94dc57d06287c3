/*
 * Exercises the MIL-1553 side of the program. It checks the values the bus controller decodes into
 * the grids of a started sample, and follows an edited value to the bus and back. It also uses a
 * DDC1553Node directly, outside any form, to check how it refuses calls its state does not allow
 * and how it reports errors. Grid cells are found by parameter name and read through the form's
 * column constants.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using arinc_1553_CSharpGUI;
using Xunit;

namespace Tests
{
    public class Mil1553Tests
    {
        /// <summary>
        /// Reads one column (value, error or time) of the row that holds name.
        /// </summary>
        static string Cell(DataGridView grid, string name, int column)
        {
            return (string)TestHelpers.Row(grid, name).Cells[column].Value;
        }

        [Fact]
        public void BusControllerDecodesEveryTransfer()
        {
            // EMACEPL_ABSENT_RTS lists RT addresses that give no response, as the DISP_STATE check
            // below shows. It is set before the buses start and cleared in finally.
            Environment.SetEnvironmentVariable("EMACEPL_ABSENT_RTS", "9");
            MainForm form = TestHelpers.StartSample(Mil1553Configuration.Channel1_2, ArincConfiguration.LowSpeed_Channel1);
            try
            {
                // Gives the frames 500 ms to run before the grids are read.
                TestHelpers.Pump(500);
                DataGridView chan1 = TestHelpers.Grid(form.pFormMil1553.tabChannels, 0);
                DataGridView chan2 = TestHelpers.Grid(form.pFormMil1553.tabChannels, 1);

                // BC --> RT defaults come back from the bus, and an RT --> BC from the same RT and
                // subaddress reads the same words
                Assert.Equal("100", Cell(chan1, "NAV_COUNTER", MIL1553Form.COL_VALUE));
                Assert.Equal("100", Cell(chan1, "ST_COUNTER", MIL1553Form.COL_VALUE));
                Assert.Equal("ALIGN", Cell(chan1, "ST_MODE", MIL1553Form.COL_VALUE));
                Assert.Equal("-45", Cell(chan1, "ST_HEADING", MIL1553Form.COL_VALUE));
                Assert.Equal("1250.5", Cell(chan1, "ST_ALTITUDE", MIL1553Form.COL_VALUE));
                Assert.Equal("NAV", Cell(chan2, "DISP_MODE", MIL1553Form.COL_VALUE));
                Assert.Equal("", Cell(chan1, "ST_COUNTER", MIL1553Form.COL_ERROR));
                // A positive time stamp shows that a transfer was received.
                Assert.True(ulong.Parse(Cell(chan1, "ST_COUNTER", MIL1553Form.COL_TIME)) > 0);

                // The MODE message is matched by its command word too
                Assert.NotEqual(0, form.pFrames[0].msgs.Single(m => m.type == "MODE").getMsgRunTimeData().wBlkSts);

                // RT 9 is absent
                Assert.Equal("No Response from RT", Cell(chan2, "DISP_STATE", MIL1553Form.COL_ERROR));
            }
            finally
            {
                form.StopBuses();
                Environment.SetEnvironmentVariable("EMACEPL_ABSENT_RTS", null);
            }
        }

        /// <summary>
        /// Edits a value cell as a user would: BeginEdit succeeds only on an editable cell, and
        /// EndEdit commits the text through the grid's checks.
        /// </summary>
        static void Edit(DataGridView grid, string name, string text)
        {
            grid.CurrentCell = TestHelpers.Row(grid, name).Cells[MIL1553Form.COL_VALUE];
            Assert.True(grid.BeginEdit(true));
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        [Fact]
        public void EditedValueReachesTheBus()
        {
            MainForm form = TestHelpers.StartSample(Mil1553Configuration.Channel1, ArincConfiguration.LowSpeed_Channel1);
            try
            {
                TestHelpers.Pump(300);
                DataGridView grid = TestHelpers.Grid(form.pFormMil1553.tabChannels, 0);
                // ST_COUNTER is read back from the bus, so its cell cannot be edited.
                Assert.True(TestHelpers.Row(grid, "ST_COUNTER").Cells[MIL1553Form.COL_VALUE].ReadOnly);

                // The new NAV_COUNTER value goes out to the bus and is read back in ST_COUNTER.
                Edit(grid, "NAV_COUNTER", "321");
                TestHelpers.Pump(300);
                Assert.Equal("321", Cell(grid, "ST_COUNTER", MIL1553Form.COL_VALUE));
                Assert.Equal("ALIGN", Cell(grid, "ST_MODE", MIL1553Form.COL_VALUE));

                // 70000 is refused with a message box whose caption and text are returned, and the
                // cell keeps 321.
                string shown = TestHelpers.CloseMessageBox(() => Edit(grid, "NAV_COUNTER", "70000"));
                Assert.Equal("MIL-1553 Parameter: Value is not a valid UNSIGNED value.\nLow Range = n/a\nHigh Range = n/a", shown);
                TestHelpers.Pump(300);
                Assert.Equal("321", Cell(grid, "NAV_COUNTER", MIL1553Form.COL_VALUE));
            }
            finally
            {
                form.StopBuses();
            }
        }

        [Fact]
        public void NodeRefusesWhatItsStateDoesNotAllow()
        {
            // Node 0 gets its own built-in test form and a semaphore with one slot.
            DDC1553Node pNode = new DDC1553Node(0, new BuiltInTestForm(), new SemaphoreSlim(1, 1));
            string shown = TestHelpers.CloseMessageBox(() => Assert.Equal(-10000, pNode.SetupBC()));
            Assert.Contains("uninitialised node", shown);
            // After a successful Initialize the node must be freed, hence the finally block.
            Assert.Equal(0, pNode.Initialize());
            try
            {
                shown = TestHelpers.CloseMessageBox(() => Assert.Equal(-10000, pNode.Initialize()));
                Assert.Contains("not free", shown);
                Assert.Equal("Invalid Word", pNode.GetAceBSWExtErrorStr(0x1100));
                // The card's text for the error comes with it
                shown = TestHelpers.CloseMessageBox(() => Assert.NotEqual(0, pNode.StartBC(-1)));
                Assert.Contains("returned -6(ID not created)", shown);
            }
            finally
            {
                pNode.Free();
            }
        }
    }
}
