/*
 * Builds one tab per ARINC channel that the configuration selects, each with a read-only grid
 * whose used rows carry, in their Tag, a parameter placed at its display row for that channel. A
 * 200 ms timer copies each parameter's value and its label's timestamp into the grids under the
 * card's _arrayLock, and blanks both cells while the parameter is not valid. Send, Schedule and
 * Stop share TransmitSelected, which packs one 32-bit word from the selected TX label. It hands
 * that word, with the channel number kept in the grid's Tag, to the matching call on the card
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// Shows, for each channel of the ARINC configuration, every parameter of the labels on that
    /// channel as the last word with its label was received. The word of a selected TX label can
    /// be sent once, scheduled and stopped on the channel of its grid.
    /// </summary>
    public class ARINC429Form : Form
    {
        /// <summary>
        /// Indexes into the six columns that AddChannel creates: Label 0, TX/RX 1, Parameter 2,
        /// Value 3, Units 4, Time stamp 5.
        /// </summary>
        public const int COL_VALUE = 3;
        public const int COL_TIMESTAMP = 5;

        public TabControl tabChannels = new TabControl();
        public Button buttonSend = new Button();
        public Button buttonSchedule = new Button();
        public Button buttonStop = new Button();
        private Timer refreshTimer = new Timer();
        /// <summary>
        /// Card handle given by the caller; its _arrayLock guards the parameter values that
        /// RefreshValues reads and TransmitSelected packs.
        /// </summary>
        private DDCARINC429 pArinc429;
        private List<MsgArinc429> pArincMsgs;
        private List<CodedType> m_CodedTypes;

        public ARINC429Form(DDCARINC429 pArinc429Hdl, List<MsgArinc429> arincMsgs, List<CodedType> paraCodedTypes, ArincConfiguration arincConfig, ushort numRowsChan1, ushort numRowsChan2)
        {
            pArinc429 = pArinc429Hdl;
            pArincMsgs = arincMsgs;
            m_CodedTypes = paraCodedTypes;
            Text = "ARINC 429";
            Width = 900;
            Height = 600;

            // The channels follow the configuration as ThreadRx does: 1 only, 2 only, or both
            if (arincConfig != ArincConfiguration.LowSpeed_Channel2 && arincConfig != ArincConfiguration.HighSpeed_Channel2)
            {
                AddChannel(1, numRowsChan1);
            }
            // With LowSpeed_Channel1 the first test adds channel 1 and this one skips channel 2;
            // any configuration other than the four named passes both tests and gets both tabs.
            if (arincConfig != ArincConfiguration.LowSpeed_Channel1 && arincConfig != ArincConfiguration.HighSpeed_Channel1)
            {
                AddChannel(2, numRowsChan2);
            }
            tabChannels.Dock = DockStyle.Fill;

            FlowLayoutPanel panelButtons = new FlowLayoutPanel();
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 36;
            buttonSend.Text = "Send";
            buttonSchedule.Text = "Schedule";
            buttonStop.Text = "Stop";
            panelButtons.Controls.AddRange(new Control[] { buttonSend, buttonSchedule, buttonStop });
            // The Fill control goes in before the bottom panel because docking lays out the
            // later-added panel first, so the tabs fill only the space above the buttons.
            Controls.Add(tabChannels);
            Controls.Add(panelButtons);

            // The three buttons differ only in the card call they pass; the short each call
            // returns is not looked at.
            buttonSend.Click += (sender, e) => TransmitSelected((chanNo, word) => pArinc429.TxData(chanNo, word));
            buttonSchedule.Click += (sender, e) => TransmitSelected((chanNo, word) => pArinc429.ScheduleTx(chanNo, word));
            buttonStop.Click += (sender, e) => TransmitSelected((chanNo, word) => pArinc429.StopTx(chanNo, word));

            refreshTimer.Interval = 200;
            refreshTimer.Tick += (sender, e) => RefreshValues();
            refreshTimer.Start();
            // Disposing the timer stops its ticks, so RefreshValues no longer runs on a closed
            // window.
            FormClosed += (sender, e) => refreshTimer.Dispose();
        }

        /// <summary>
        /// Rows that no parameter claims keep a null Tag and stay empty; RefreshValues and
        /// TransmitSelected skip them.
        /// </summary>
        private void AddChannel(byte chanNo, ushort numRows)
        {
            DataGridView grid = MIL1553Form.NewParameterGrid(numRows, "Label", "TX/RX", "Parameter", "Value", "Units", "Time stamp");
            // Kept as a boxed byte, because TransmitSelected unboxes it with a (byte) cast, which
            // needs exactly that type.
            grid.Tag = chanNo;
            grid.ReadOnly = true;
            foreach (MsgArinc429 pMsg in pArincMsgs)
            {
                // A label on "Both" is placed on both tabs, at displayRowNoChan1 on one and
                // displayRowNoChan2 on the other.
                if (pMsg.channel != chanNo.ToString() && pMsg.channel != "Both")
                {
                    continue;
                }
                foreach (EguParameterArinc429 pEguParameter in pMsg.eguParams)
                {
                    // The chosen row number must be below numRows, or the Rows indexer throws.
                    DataGridViewRow row = grid.Rows[(chanNo == 1) ? pEguParameter.displayRowNoChan1 : pEguParameter.displayRowNoChan2];
                    row.Tag = pEguParameter;
                    // Labels are shown in octal: a labelValue of 49 shows as "61".
                    row.Cells[0].Value = Convert.ToString(pMsg.labelValue, 8);
                    row.Cells[1].Value = pMsg.type;
                    row.Cells[2].Value = pEguParameter.name;
                    row.Cells[4].Value = pEguParameter.units;
                }
            }
            TabPage page = new TabPage("Channel " + chanNo);
            page.Controls.Add(grid);
            tabChannels.TabPages.Add(page);
        }

        /// <summary>
        /// Hands the word of the selected TX label and the channel of its grid to transmit. Rows
        /// of RX labels are left alone.
        /// </summary>
        private void TransmitSelected(Func<byte, uint, short> transmit)
        {
            // The grid is the only control that AddChannel puts on a page.
            DataGridView grid = (DataGridView)tabChannels.SelectedTab.Controls[0];
            if (grid.CurrentRow == null || grid.CurrentRow.Tag == null)
            {
                return;
            }
            // Any selected row of a label sends the whole label, since every parameter of its pMsg
            // is packed below.
            MsgArinc429 pMsg = ((EguParameterArinc429)grid.CurrentRow.Tag).pMsg;
            // The comparison is exact, so any type text other than "TX" sends nothing.
            if (pMsg.type != "TX")
            {
                return;
            }

            // The parameters' values packed into their fields, and the label in bits 1 to 8 in
            // the bit order that ThreadRx turns back
            uint[] word = { DDCARINC429.ReverseBits(pMsg.labelValue) };
            // Holding the lock keeps ThreadRx from changing values while they are packed.
            lock (pArinc429._arrayLock)
            {
                foreach (EguParameterArinc429 pEguParameter in pMsg.eguParams)
                {
                    // Each call writes its parameter's field into word[0]; the array lets
                    // GetRawValue change the word in place.
                    pEguParameter.GetRawValue(word, m_CodedTypes);
                }
            }
            // The word goes to the channel of the tab being shown, even for a label that is on
            // "Both".
            transmit((byte)grid.Tag, word[0]);
        }

        private void RefreshValues()
        {
            // ThreadRx updates a label and its values under the same lock
            lock (pArinc429._arrayLock)
            {
                foreach (TabPage page in tabChannels.TabPages)
                {
                    foreach (DataGridViewRow row in ((DataGridView)page.Controls[0]).Rows)
                    {
                        EguParameterArinc429 pEguParameter = (EguParameterArinc429)row.Tag;
                        if (pEguParameter == null)
                        {
                            continue;
                        }
                        // While a parameter is not valid both its cells are cleared, so stale
                        // values are not left on screen.
                        row.Cells[COL_VALUE].Value = pEguParameter.isValid ? GetValueText(pEguParameter) : "";
                        row.Cells[COL_TIMESTAMP].Value = pEguParameter.isValid ? pEguParameter.pMsg.timestamp.ToString() : "";
                    }
                }
            }
        }

        /// <summary>
        /// The type is matched case-insensitively; any type other than the three named, unsigned
        /// included, is shown from u19Value.
        /// </summary>
        private static string GetValueText(EguParameterArinc429 pEguParameter)
        {
            switch (pEguParameter.dataType.ToUpper())
            {
                case "INTEGER": return pEguParameter.value.s19Value.ToString();
                case "REALIEEE754": return pEguParameter.value.fValue.ToString();
                case "CODED": return pEguParameter.value.strValue;
                default: return pEguParameter.value.u19Value.ToString();
            }
        }
    }
}
