/*
 * Shows one tab per started 1553 channel: the grid's Tag holds the channel's node and each used
 * row's Tag holds its parameter. A 200 ms timer copies each parameter's value, its message's last
 * time tag and any bus error text into the grid under the node's _arrayLock, skipping rows being
 * edited. CellBeginEdit flags the edited parameter, and CellEndEdit checks the text through
 * SetModifiedValue. On success CellEndEdit rebuilds the message's data block from all its
 * parameters and writes it to the node. NewParameterGrid is also used by the ARINC window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// Shows, for each running 1553 channel, every parameter in its displayRowNo row: its value
    /// from the last transfer of its message, the time of that transfer and its bus error. The
    /// values of BC --> RT parameters can be edited; an accepted value goes into the message's
    /// data block.
    /// </summary>
    public class MIL1553Form : Form
    {
        /// <summary>
        /// Indexes into the columns that AddChannel creates: Message 0, Parameter 1, Value 2, Units
        /// 3, Time (us) 4, Bus error 5.
        /// </summary>
        public const int COL_VALUE = 2;
        public const int COL_TIME = 4;
        public const int COL_ERROR = 5;

        public TabControl tabChannels = new TabControl();
        private Timer refreshTimer = new Timer();
        private List<CodedType> m_CodedTypes;

        /// <summary>
        /// The form starts with no tabs; the caller adds one per started channel through
        /// AddChannel.
        /// </summary>
        public MIL1553Form(List<CodedType> paraCodedTypes)
        {
            m_CodedTypes = paraCodedTypes;
            Text = "MIL-STD-1553";
            Width = 900;
            Height = 600;
            tabChannels.Dock = DockStyle.Fill;
            Controls.Add(tabChannels);

            refreshTimer.Interval = 200;
            refreshTimer.Tick += (sender, e) => RefreshValues();
            refreshTimer.Start();
            FormClosed += (sender, e) => refreshTimer.Dispose();
        }

        /// <summary>
        /// A grid of numRows rows with the given columns, for a tab page.
        /// </summary>
        public static DataGridView NewParameterGrid(ushort numRows, params string[] columns)
        {
            DataGridView grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (string column in columns)
            {
                // Columns.Add returns the new column's index; sorting is off so each row stays at
                // the position given by its parameter's display row number.
                grid.Columns[grid.Columns.Add(column, column)].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // Rows.Add throws for a count below 1, so a channel without parameters keeps an empty
            // grid.
            if (numRows > 0)
            {
                grid.Rows.Add(numRows);
            }
            return grid;
        }

        /// <summary>
        /// Adds the grid of a running channel: every parameter of its frame's messages.
        /// </summary>
        public void AddChannel(short devNum, DDC1553Node pNode, MajorFrame pFrame, ushort numRows)
        {
            DataGridView grid = NewParameterGrid(numRows, "Message", "Parameter", "Value", "Units", "Time (us)", "Bus error");
            // CellEndEdit and RefreshValues read the node back from here to find its lock and its
            // data block.
            grid.Tag = pNode;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Only the Value column can be edited; the per-row setting below narrows that
                // further.
                column.ReadOnly = column.Index != COL_VALUE;
            }
            foreach (Msg1553 pMsg in pFrame.msgs)
            {
                foreach (EguParameter pEguParameter in pMsg.eguParams)
                {
                    // displayRowNo must be below numRows, or the Rows indexer throws.
                    DataGridViewRow row = grid.Rows[pEguParameter.displayRowNo];
                    row.Tag = pEguParameter;
                    row.Cells[0].Value = pMsg.name;
                    row.Cells[1].Value = pEguParameter.name;
                    row.Cells[3].Value = pEguParameter.units;
                    row.Cells[COL_VALUE].ToolTipText = pEguParameter.GetTooltipText();
                    // Only the values of BC --> RT parameters can be edited
                    row.Cells[COL_VALUE].ReadOnly = pMsg.type != "BC --> RT";
                }
            }
            grid.CellBeginEdit += Grid_CellBeginEdit;
            grid.CellEndEdit += Grid_CellEndEdit;

            // Device numbers start at 0, so device 0 shows as "Channel 1".
            TabPage page = new TabPage("Channel " + (devNum + 1));
            page.Controls.Add(grid);
            tabChannels.TabPages.Add(page);
        }

        /// <summary>
        /// Flags the parameter so that RefreshValues stops writing into the cell while it is being
        /// typed.
        /// </summary>
        private void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            ((EguParameter)((DataGridView)sender).Rows[e.RowIndex].Tag).bEditInProgress = true;
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = (DataGridView)sender;
            DDC1553Node pNode = (DDC1553Node)grid.Tag;
            EguParameter pEguParameter = (EguParameter)grid.Rows[e.RowIndex].Tag;

            // A result of 0 accepts the text; -2 means above the high range, -3 below the low
            // range, and any other non-zero value an invalid value.
            int result = pEguParameter.SetModifiedValue(Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
            if (result == 0)
            {
                // The new value goes into the message's data block, so the next transfers carry it
                lock (pNode._arrayLock)
                {
                    // The accepted value replaces the shown one under the lock that the polling
                    // thread also takes.
                    pEguParameter.value = pEguParameter.modifiedValue;
                    // The block starts at zero and PopulateDataBlkUpdateBuffer keeps bits outside
                    // the parameters' fields, so those bits are written as 0.
                    ushort[] data = new ushort[64];
                    pEguParameter.pMsg.PopulateDataBlkUpdateBuffer(ref data, m_CodedTypes);
                    pNode.WriteMsg2DataBlk(pEguParameter.pMsg, data);
                }
            }
            else
            {
                string reason = "Value is not a valid " + pEguParameter.dataType + " value.";
                if (result == -2) reason = "Value is above the high range.";
                else if (result == -3) reason = "Value is below the low range.";
                MessageBox.Show(reason + "\n" + pEguParameter.GetRangeTipText(), "MIL-1553 Parameter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Cleared on both outcomes; after a rejected edit the next tick writes the held value
            // back over the typed text.
            pEguParameter.bEditInProgress = false;
        }

        private void RefreshValues()
        {
            foreach (TabPage page in tabChannels.TabPages)
            {
                DataGridView grid = (DataGridView)page.Controls[0];
                DDC1553Node pNode = (DDC1553Node)grid.Tag;
                // The polling thread updates a message and its values under the same lock
                lock (pNode._arrayLock)
                {
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        EguParameter pEguParameter = (EguParameter)row.Tag;
                        // Unused rows and the row being edited are left as they are.
                        if (pEguParameter == null || pEguParameter.bEditInProgress)
                        {
                            continue;
                        }
                        MSGSTRUCT msg = pEguParameter.pMsg.getMsgRunTimeData();
                        row.Cells[COL_VALUE].Value = GetValueText(pEguParameter);
                        // The three 16-bit time tag words form one 48-bit count: wTimeTag3 0,
                        // wTimeTag2 1 and wTimeTag 5 give 65541 counts, which a resolution of 1
                        // shows as 65541 us.
                        row.Cells[COL_TIME].Value = ((((ulong)msg.wTimeTag3 << 32) | ((ulong)msg.wTimeTag2 << 16) | msg.wTimeTag) * pEguParameter.pMsg.timeTagResolution).ToString();
                        // The extended error text is shown only when the block status word has its
                        // error flag set.
                        row.Cells[COL_ERROR].Value = ((msg.wBlkSts & DDC1553Node.ACE_BC_BSW_ERRFLG) != 0) ? pNode.GetAceBSWExtErrorStr(msg.wBlkSts) : "";
                    }
                }
            }
        }

        /// <summary>
        /// The type is matched case-insensitively; coded and any unknown types show strValue.
        /// </summary>
        private static string GetValueText(EguParameter pEguParameter)
        {
            switch (pEguParameter.dataType.ToUpper())
            {
                case "UNSIGNED": return pEguParameter.value.u16Value.ToString();
                case "INTEGER": return pEguParameter.value.s16Value.ToString();
                case "REALIEEE754": return pEguParameter.value.fValue.ToString();
                default: return pEguParameter.value.strValue;
            }
        }
    }
}
