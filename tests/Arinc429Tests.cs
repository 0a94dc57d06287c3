/*
 * Drives the ARINC 429 form of the started sample configuration through its Send, Schedule and
 * Stop buttons. It then checks what the channel grids and the label objects hold after the form's
 * timers have run. Each test starts the buses with TestHelpers.StartSample and stops them in a
 * finally block, because the tests share the simulated cards.
 */
using System.Windows.Forms;
using arinc_1553_CSharpGUI;
using Xunit;

namespace Tests
{
    public class Arinc429Tests
    {
        /// <summary>
        /// Returns the text of the value column in the row that holds name.
        /// </summary>
        static string Value(DataGridView grid, string name)
        {
            return (string)TestHelpers.Row(grid, name).Cells[ARINC429Form.COL_VALUE].Value;
        }

        /// <summary>
        /// The buttons work on the grid's current row, so the row's first cell is selected before
        /// the click.
        /// </summary>
        static void Click(DataGridView grid, string name, Button button)
        {
            grid.CurrentCell = TestHelpers.Row(grid, name).Cells[0];
            button.PerformClick();
        }

        [Fact]
        public void SentLabelComesBackThroughTheLoopback()
        {
            MainForm form = TestHelpers.StartSample(Mil1553Configuration.Channel1, ArincConfiguration.HighSpeed_Channel1_2);
            try
            {
                ARINC429Form pForm = form.pFormArinc429;
                DataGridView chan1 = TestHelpers.Grid(pForm.tabChannels, 0);
                DataGridView chan2 = TestHelpers.Grid(pForm.tabChannels, 1);
                // ALT_TX's parameters get values directly, but the grid shows only received words,
                // so after the pump the value cell is still blank.
                form.pArincMsgs[0].eguParams[0].value.u19Value = 1000;
                form.pArincMsgs[0].eguParams[1].value.strValue = "NORM";
                TestHelpers.Pump(300);
                Assert.Equal("", Value(chan1, "ALT_VALUE"));

                // The sent word comes back on channel 1 and is decoded into both parameters of the
                // label.
                Click(chan1, "ALT_VALUE", pForm.buttonSend);
                TestHelpers.Pump(300);
                Assert.Equal("1000", Value(chan1, "ALT_VALUE"));
                Assert.Equal("NORM", Value(chan1, "ALT_SSM"));

                // An RX label stays blank until a word with its label arrives
                pForm.tabChannels.SelectedIndex = 1;
                Click(chan2, "STAT_COUNT", pForm.buttonSend);
                TestHelpers.Pump(300);
                Assert.Equal("", Value(chan2, "STAT_COUNT"));
                // A word is put on channel 2 directly. 0xB8 is 184, STAT_RX's label value in the
                // sample, and the word also carries 42 shifted to bit 12 and a 1 at bit 10, which
                // the assertions expect as STAT_COUNT 42 and STAT_MODE NCD.
                form.pArinc429.TxData(2, DDCARINC429.ReverseBits(0xB8) | (42u << 12) | (1u << 10));
                TestHelpers.Pump(300);
                Assert.Equal("42", Value(chan2, "STAT_COUNT"));
                Assert.Equal("NCD", Value(chan2, "STAT_MODE"));
            }
            finally
            {
                form.StopBuses();
            }
        }

        [Fact]
        public void ScheduledLabelKeepsArrivingUntilStopped()
        {
            MainForm form = TestHelpers.StartSample(Mil1553Configuration.Channel1, ArincConfiguration.LowSpeed_Channel2);
            try
            {
                ARINC429Form pForm = form.pFormArinc429;
                DataGridView grid = TestHelpers.Grid(pForm.tabChannels, 0);
                MsgArinc429 heading = form.pArincMsgs[1];
                // A scheduled label is sent again and again, and each received copy moves
                // heading.timestamp forward, so the reading after a further 1200 ms must be
                // larger.
                Click(grid, "HDG_VALUE", pForm.buttonSchedule);
                TestHelpers.Pump(300);
                ulong first = heading.timestamp;
                TestHelpers.Pump(1200);
                Assert.True(heading.timestamp > first);
                Assert.Equal(2, heading.rxChannel);

                Click(grid, "HDG_VALUE", pForm.buttonStop);
                // The 300 ms after Stop lets words already under way arrive before the timestamp
                // is taken as the last one.
                TestHelpers.Pump(300);
                ulong last = heading.timestamp;
                TestHelpers.Pump(1200);
                Assert.Equal(last, heading.timestamp);
            }
            finally
            {
                form.StopBuses();
            }
        }
    }
}
