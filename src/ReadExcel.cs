/*
 * Loads an Excel configuration workbook into the MIL-STD-1553 frame structures and ARINC 429 label
 * list that the caller hands to the constructor. InitExcelRead opens the file and reads every
 * sheet into one DataSet, and each Read method then takes one sheet by its index constant, checks
 * it row by row and appends what it accepts to the shared pFrames or pArincMsgs. The order of
 * calls matters: the 1553 message list must be read before the 1553 parameter and frame sheets,
 * which look names up in each channel's message list. Coded types must be read before either
 * parameter sheet, which receives them, and ARINC labels before ARINC parameters. Every reader
 * stops at the first bad cell, shows a message box naming the one-based sheet row and column, and
 * returns false. DeInitExcelRead closes the reader afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ExcelDataReader;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// Holds the loaded DataSet, the open reader and the caller's collections between calls, so one
    /// instance serves a whole load sequence from InitExcelRead to DeInitExcelRead.
    /// </summary>
    class ReadExcel
    {
        /// <summary>
        /// These numbers are positions in dsresult.Tables, so the workbook's sheets must be in this
        /// order. Sheet names are never checked, and the names in the error texts only describe the
        /// expected sheets.
        /// </summary>
        public const ushort EXCEL_SHEET_GENERAL = 0;
        public const ushort EXCEL_SHEET_1553MESSAGES = 1;
        public const ushort EXCEL_SHEET_1553PARAMETERS = 2;
        public const ushort EXCEL_SHEET_1553FRAMES_CHAN1 = 3;
        public const ushort EXCEL_SHEET_1553FRAMES_CHAN2 = 4;
        public const ushort EXCEL_SHEET_ARINCMESSAGES = 5;
        public const ushort EXCEL_SHEET_ARINCPARAMETERS = 6;
        public const ushort EXCEL_SHEET_CODEDTYPES = 7;
        /// <summary>
        /// Bounds the channel loop in Read1553ParameterListFromExcel. It matches the two pFrames
        /// entries and the two numRows slots that loop writes.
        /// </summary>
        public const byte NUM_1553_CHANNELS = 2;

        /// <summary>
        /// Filled by InitExcelRead. Every Read method dereferences it, so none of them can run
        /// until InitExcelRead has returned true.
        /// </summary>
        DataSet dsresult;

        /// <summary>
        /// Kept after InitExcelRead so DeInitExcelRead can close it later. Calling DeInitExcelRead
        /// before a successful InitExcelRead dereferences a null reader.
        /// </summary>
        IExcelDataReader excelReader;
        /// <summary>
        /// Shared with the caller. The readers only append to each frame's msgs and minorFrames
        /// lists and set its retry and period fields, so anything already in those lists stays.
        /// </summary>
        MajorFrame[] pFrames; //0th index is for channel 1, 1st index is for channel 2
        /// <summary>
        /// Every label from the 429-Labels sheet goes into this single list in sheet order, RX and
        /// TX alike. FindArincMessageInList searches it by name.
        /// </summary>
        List<MsgArinc429> pArincMsgs;       //0-RX, 1-TX msgs
        /// <summary>
        /// Besides naming the file to open, its extension decides which reader format InitExcelRead
        /// uses.
        /// </summary>
        string m_fileName;

        /// <summary>
        /// The caller's array and list are filled in place. pFrames must hold one initialized
        /// MajorFrame per channel (two in all), and pArincMsgs receives the 429 labels.
        /// </summary>
        public ReadExcel(string fileName, ref MajorFrame[] majFrame,ref List<MsgArinc429> arincMsgs)
        {
            // Only references are stored, so everything the readers add shows up in the caller's
            // own array and list. Neither ref parameter is reassigned here.
            pFrames = majFrame;
            pArincMsgs = arincMsgs;
            m_fileName = fileName;
        }
        /// <summary>
        /// This function initializes excel read process
        /// </summary>
        /// <returns>true if initialization is successful. False of unable to read file</returns>
        public bool InitExcelRead()
        {
            // Declared outside the try blocks so the second catch can close a stream that opened
            // but could not be read as a workbook.
            FileStream stream;
            try
            {
                // No FileShare value is passed, so the open asks for exclusive sharing. A missing
                // file, a file held open elsewhere, or a denied access all land in the catch
                // below.
                stream = File.Open(m_fileName, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                // Any exception from the open is reported the same way, and the caller gets false
                // with no reader created.
                MessageBox.Show("Error opening Config file.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The whole workbook is read into dsresult in one pass. UseHeaderRow is false, so each
            // sheet's heading row stays as Rows[0]. That is why every reader starts at row index 1
            // and reports i + 1 as the spreadsheet row.
            try
            {
                // The comparison is on the upper-cased extension, so ".xls" and ".Xls" both choose
                // the binary reader. Every other extension, or none at all, goes to the OpenXml
                // reader. A file whose content does not match its reader throws inside this try.
                if (Path.GetExtension(m_fileName).ToUpper() == ".XLS")
                {
                    //1. Reading from a binary Excel file('97-2003 format; *.xls)
                    excelReader = ExcelReaderFactory.CreateBinaryReader(stream);
                }
                else
                {
                    //2. Reading from a OpenXml Excel file(2007 format; *.xlsx)
                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                }

                //3. DataSet - First row is not used as column names
                dsresult = excelReader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = false
                    }
                });
            }
            catch (Exception)
            {
                // A file that is not a readable workbook is closed again
                stream.Close();
                // By this point the stream has been closed, and dsresult keeps whatever value it
                // had before.
                MessageBox.Show("Error reading Config file.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // On success the stream stays open, because excelReader reads from it. The DataSet in
            // dsresult is already in memory, so all later reads use it and not the stream.
            return true;
        }

        /// <summary>
        /// Closes the reader that InitExcelRead created. dsresult still holds the loaded tables
        /// after this.
        /// </summary>
        public void DeInitExcelRead()
        {
            excelReader.Close();
        }
        /// <summary>
        /// This function reads "General" sheet from Excel file
        /// </summary>
        /// <param name="LRU_Part_No"></param>
        /// <param name="LRU_Serial_No"></param>
        /// <returns>true is config file is valid</returns>
        public bool ReadGeneralSheetFromExcel(out string LRU_Part_No, out string LRU_Serial_No)
        {
            // Settings come from the second sheet row (index 1), below the headings. The columns
            // are retry type, minor frame period, LRU part number and LRU serial number.
            var dataTable = dsresult.Tables[EXCEL_SHEET_GENERAL];
            // Both out values must be assigned before any return, so the failure paths give back
            // empty strings.
            LRU_Part_No = LRU_Serial_No = "";
            //Minor frame 1 and 2 will have same values 
            pFrames[0].retryType = dataTable.Rows[1][0].ToString().Trim();
            // Only these six exact strings are accepted, compared after Trim and with case intact.
            // The sheet needs at least two rows, since Rows[1] is read outside any try.
            if (pFrames[0].retryType != "Once_on_Same_Bus" && pFrames[0].retryType != "Once_on_Alt_Bus"
                && pFrames[0].retryType != "1st_2nd_on_Same_Bus" && pFrames[0].retryType != "1st_2nd_on_Alt_Bus"
                && pFrames[0].retryType != "1st_on_Same_Bus-2nd_on_Alt_Bus" && pFrames[0].retryType != "1st_on_Alt_Bus-2nd_on_Same_Bus")
            {
                // The message box lists the same six values the condition tests, so a change to
                // one list must be made in the other as well.
                MessageBox.Show("In \"General\" sheet, RETRY_TYPE is invalid. Valid values are:\n" +
                        "Once_on_Same_Bus\n" +
                        "Once_on_Alt_Bus\n" +
                        "1st_2nd_on_Same_Bus\n" +
                        "1st_2nd_on_Alt_Bus\n" +
                        "1st_on_Same_Bus-2nd_on_Alt_Bus\n" +
                        "1st_on_Alt_Bus-2nd_on_Same_Bus",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            //Minor Frame Period in ms
            try
            {
                // ushort.Parse accepts whole numbers from 0 to 65535. A numeric cell holding 20
                // gives the text "20" and parses to 20. Text such as "20.5", "-1" or a blank cell
                // throws and lands in the catch. Zero passes, because no range is checked beyond
                // the type.
                pFrames[0].minorFramePeriod = ushort.Parse(dataTable.Rows[1][1].ToString());
               
            }
            catch (Exception)
            {
                // The retry type has already been written into pFrames[0] when this failure is
                // reported.
                MessageBox.Show("In \"General\" sheet, minor frame period is invalid.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Channel 2 takes channel 1's settings, so both pFrames entries must already exist.
            pFrames[1].retryType = pFrames[0].retryType;
            // This copy runs only after both checks pass, so on failure channel 2 keeps its
            // earlier values.
            pFrames[1].minorFramePeriod = pFrames[0].minorFramePeriod;
          
            //LRU P/N, S/N
            LRU_Part_No = dataTable.Rows[1][2].ToString().Trim();
            // The part and serial numbers are taken as trimmed text with no check. A blank cell
            // gives an empty string and still returns true.
            LRU_Serial_No = dataTable.Rows[1][3].ToString().Trim();


            // True means the retry type and period were accepted and copied to both channels.
            return true;
        }
        /// <summary>
        /// Read MIL-STD-1553 messages from excel sheet and fill them in message list.
        /// </summary>
        /// <returns>Returns true if config file is proper.</returns>
        public bool Read1553MessageListFromExcel()
        {
            // Collects every name accepted so far. The duplicate check below compares each new
            // name against the entries before it.
            List<string> AllMsgs =new List<string>();
            bool SynAFound = false;
            // Rows.Count includes the heading row at index 0, which the loop skips by starting at
            // 1.
            int last_row_no = dsresult.Tables[EXCEL_SHEET_1553MESSAGES].Rows.Count;
            var dataTable = dsresult.Tables[EXCEL_SHEET_1553MESSAGES];

            // i is the zero-based DataTable row, and i + 1 is the row number shown to the user.
            for (int i = 1; i < last_row_no; i++)
            {
                // A fresh object for each row. Rows that are skipped simply drop it.
                Msg1553 pMsg = new Msg1553();

                //Ignore blank rows
                pMsg.name = dataTable.Rows[i][0].ToString().Trim();
                // A blank name skips the whole row, even if its other cells hold values.
                if (pMsg.name.Length == 0)
                {
                    continue;
                }
                //Ignore comment rows
                if (pMsg.name.StartsWith("//"))  //If the row contains comment, ignore the row
                {
                    // A name starting with "//" marks the row as a comment. The test runs after
                    // Trim, so leading spaces before "//" still count.
                    continue;
                }

                // Trim has already removed spaces at the ends, so only inner spaces are rejected
                // here.
                if (pMsg.name.Contains(' '))
                {
                    MessageBox.Show("In \"Messages\" sheet, message name \"" + pMsg.name + "\" in row " + (i + 1) + " and column 1 contains space inbetween."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //checking duplicates
                AllMsgs.Add(pMsg.name);
                // The new name is already the last entry, so the loop stops one short of Count to
                // avoid matching itself. Example: names A, B, A give the list [A, B, A], index
                // runs 0 to 1, and the match at 0 rejects the third row. The comparison is
                // case-sensitive, so "Sync_A" and "SYNC_A" are different names.
                for (int index=0;index< AllMsgs.Count-1;index++)
                {
                    if(pMsg.name== AllMsgs[index])
                    {
                        MessageBox.Show("In \"Messages\" sheet, message name \"" + pMsg.name + "\" in row " + (i + 1) + " and column 1 is duplicate."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                //Checking SYNC_A
                if (pMsg.name == "SYNC_A")
                {
                    SynAFound=true;
                }

                //Type of Message
                pMsg.type = dataTable.Rows[i][1].ToString().Trim();
                // The four accepted strings must match exactly, including the single spaces around
                // the arrow, after Trim.
                if (pMsg.type != "BC --> RT" && pMsg.type != "RT --> BC" && pMsg.type != "RT --> RT" && pMsg.type != "MODE")
                {
                    MessageBox.Show("In \"Messages\" sheet, MSG_TYPE in row " + (i + 1) + " and column 2 is invalid. Valid values are:\n" +
                        "BC --> RT\n" +
                        "RT --> BC\n" +
                        "RT --> RT\n" +
                        "MODE",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                try
                {
                    //RT Address 1
                    pMsg.rtAddr1 = ushort.Parse(dataTable.Rows[i][2].ToString());
                    // The RT address fills the five bits shifted by 11 in cw1, so it must fit 0 to
                    // 31. A negative entry never reaches this test, because ushort.Parse throws on
                    // it and the catch reports it as invalid.
                    if (pMsg.rtAddr1 < 0 || pMsg.rtAddr1 > 31)
                    {
                        MessageBox.Show("In \"Messages\" sheet, RT Address 1 value in row " + (i + 1) + " and column 3 is not between 0 and 31."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    //For SYNC_A and SYNC_B RT Address 1 should be 31
                    if ((pMsg.name == "SYNC_A" || pMsg.name == "SYNC_B") && (pMsg.rtAddr1 != 31))
                    {
                        // Address 31 is the 1553 broadcast address, and the two sync messages must
                        // use it.
                        MessageBox.Show("In \"Messages\" sheet, RT Address 1 value in row " + (i + 1) + " and column 3 for SYNC_A/SYNC_B message should be 31."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("In \"Messages\" sheet, RT Address 1 value in row " + (i + 1) + " and column 3 is invalid."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //Sub Address-1
                try
                {
                    pMsg.sa1 = ushort.Parse(dataTable.Rows[i][3].ToString());
                    // For MODE messages the subaddress field marks a mode command, and 1553 uses 0
                    // and 31 for that, so no other value is allowed.
                    if (pMsg.type == "MODE")
                    {
                        if (pMsg.sa1 != 0 && pMsg.sa1 != 31)
                        {
                            MessageBox.Show("In \"Messages\" sheet, Sub address 1 should be 0 or 31 in row " + (i + 1) + " and column 4."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                    else if (pMsg.sa1 < 0 || pMsg.sa1 > 31)
                    {
                        MessageBox.Show("In \"Messages\" sheet, Sub address 1 value in row " + (i + 1) + " and column 4 should be between 0 and 31."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("In \"Messages\" sheet, Sub address 1 value in row " + (i + 1) + " and column 4 is invalid."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //Word count Mode Code
                try
                {
                    // A single column serves as word count for data messages and as mode code for
                    // MODE messages. Both go through the same 1 to 32 check and the same
                    // conversion of 32 to 0 below.
                    pMsg.wordCount_ModeCode = ushort.Parse(dataTable.Rows[i][4].ToString());

                    //For MODE messages, mode codes are entered
                    //Word count values parameter for MODE and other messages is 
                    //stored in same variable wordCount_ModeCode

                    //For message types other than MODE, word count value is from 1 to 32
                    //If value is 32 then it is converted to 0

                    if (pMsg.wordCount_ModeCode < 1 || pMsg.wordCount_ModeCode > 32)
                    {
                        MessageBox.Show("In \"Messages\" sheet, value of WC_MC in row " + (i + 1) + " and column 5 should be between 1 and 32."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    // The word count field has only five bits, so 32 is sent as 0. Stored as 32
                    // (0x20), it would be added into cw1 and carry into the subaddress field,
                    // raising sa1 by one.
                    if (pMsg.wordCount_ModeCode == 32)
                    {
                        pMsg.wordCount_ModeCode = 0;
                    }

                    //For SYNC_A, SYNC_B message, word count should be 17
                    if ((pMsg.name == "SYNC_A" || pMsg.name == "SYNC_B") && (pMsg.wordCount_ModeCode != 17))
                    {
                        // This test runs after the 32-to-0 conversion and needs exactly 17 data
                        // words for either sync message.
                        MessageBox.Show("In \"Messages\" sheet, value of WC_MC in row " + (i + 1) + " and column 5 for SYNC_A/SYNC_B message should be 17."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("In \"Messages\" sheet, value of WC_MC in row " + (i + 1) + " and column 5 is invalid."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // The length test runs on the untrimmed cell text, so a cell with only spaces
                // counts as filled and fails in ushort.Parse. A truly blank cell stores 65535, a
                // value outside 0 to 31, in place of a second address. The column is read for
                // every message type, not only RT --> RT.
                if (dataTable.Rows[i][5].ToString().Length != 0)
                {
                    //Read only RT-RT messages
                    //RT Address 2
                    try
                    {
                        pMsg.rtAddr2 = ushort.Parse(dataTable.Rows[i][5].ToString());
                        if (pMsg.rtAddr2 < 0 || pMsg.rtAddr2 > 31)
                        {
                            MessageBox.Show("In \"Messages\" sheet, RT Address 2 value in row " + (i + 1) + " and column 6 is not between 0 and 31."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("In \"Messages\" sheet, RT Address 2 value in row " + (i + 1) + " and column 6 is invalid."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                }
                else
                    pMsg.rtAddr2 = 65535;

                // Works the same way as the RT Address 2 column: a blank cell stores 65535, and a
                // filled one must parse to 0 to 31.
                if (dataTable.Rows[i][6].ToString().Length != 0)
                {
                    //Sub Address-2(RT-RT)
                    try
                    {
                        pMsg.sa2 = ushort.Parse(dataTable.Rows[i][6].ToString());
                        if (pMsg.sa2 < 0 || pMsg.sa2 > 31)
                        {
                            MessageBox.Show("In \"Messages\" sheet, Sub Address 2 value in row " + (i + 1) + " and column 7 should be between 0 and 31."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("In \"Messages\" sheet, Sub Address 2 value in row " + (i + 1) + " and column 7 is invalid."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                else
                    pMsg.sa2 = 65535;

                //BUS
                pMsg.bus = dataTable.Rows[i][7].ToString().Trim();
                // Only the exact uppercase strings BUS_A and BUS_B are accepted.
                if (pMsg.bus != "BUS_A" && pMsg.bus != "BUS_B")
                {
                    MessageBox.Show("In \"Messages\" sheet, BUS in row " + (i + 1) + " and column 8 is invalid. Valid values are:\n" +
                        "BUS_A\n" +
                        "BUS_B",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //SYNC_A should always be on BUS_A
                //SYNC_B should always be on BUS_B
                if (pMsg.name == "SYNC_A" && pMsg.bus != "BUS_A")
                {
                    // The sync message's bus is fixed by its name: SYNC_A on BUS_A here and SYNC_B
                    // on BUS_B below.
                    MessageBox.Show("In \"Messages\" sheet, value of BUS in row " + (i + 1) + " and column 8 for SYNC_A message should be BUS_A"
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                if (pMsg.name == "SYNC_B" && pMsg.bus != "BUS_B")
                {
                    MessageBox.Show("In \"Messages\" sheet, value of BUS in row " + (i + 1) + " and column 8 for SYNC_B message should be BUS_B"
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //Retry
                string retry = dataTable.Rows[i][8].ToString().Trim();
                // Blank is allowed alongside YES and NO, and both blank and NO leave retry
                // disabled.
                if (retry != "YES" && retry != "NO" && retry != "")
                {
                    MessageBox.Show("In \"Messages\" sheet, RETRY_ENABLED in row " + (i + 1) + " and column 9 is invalid. Valid values are:\n" +
                        "YES\n" +
                        "NO\n" +
                        "Blank value",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                pMsg.retryEnabled = (retry == "YES") ? true : false;

                //Channel
                pMsg.channel = dataTable.Rows[i][9].ToString().Trim();
                // "Both" makes the loop add one message per channel further down, each a separate
                // object.
                if (pMsg.channel != "1" && pMsg.channel != "2" && pMsg.channel != "Both")
                {
                    MessageBox.Show("In \"Messages\" sheet, channel in row " + (i + 1) + " and column 10 is invalid. Valid values are:\n" +
                        "1\n" +
                        "2\n" +
                        "Both",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }


                // Builds the 1553 command word: RT address in bits 15 to 11, the T/R bit in bit 10
                // (clear here), subaddress in bits 9 to 5 and word count or mode code in bits 4 to
                // 0. Example: RT 5, SA 3, WC 4 give 0x2800 + 0x60 + 4 = 0x2864. Addition works
                // like OR because the range checks keep the fields from overlapping.
                pMsg.cw1 = (ushort)((pMsg.rtAddr1 << 11) + (pMsg.sa1 << 5) + (pMsg.wordCount_ModeCode));
                if (pMsg.type == "RT --> BC" || (pMsg.type == "MODE" && pMsg.wordCount_ModeCode != 0x11))
                {
                    // RT --> BC sets the transmit bit, so the example above becomes 0x2C64. A MODE
                    // message carries the T/R bit that SetupBC sends: set for every mode code but
                    // 0x11. BC --> RT and RT --> RT leave bit 10 clear in cw1. For RT --> RT, cw1 is
                    // therefore the receive command.
                    pMsg.cw1 += 0x0400;
                }
                if (pMsg.type == "RT --> RT")
                {
                    // The second command word is the transmit command to the second RT, so 0x0400
                    // is always added. Example: rtAddr2 7, sa2 2 and word count 4 give 0x3800 +
                    // 0x0400 + 0x40 + 4 = 0x3C44.
                    pMsg.cw2 = (ushort)((pMsg.rtAddr2 << 11) + 0x0400 + (pMsg.sa2 << 5) + (pMsg.wordCount_ModeCode));
                }
                // Resets all 32 word slots, so Read1553ParameterListFromExcel starts from empty
                // names and zero parameter counts.
                for (int i_word = 0; i_word < 32; i_word++)
                {
                    pMsg.wordInfo[i_word].wordName = "";
                    pMsg.wordInfo[i_word].numOfParameters = 0;
                }

                // Channel "1" goes to pFrames[0] and channel "2" to pFrames[1]. Only "Both" takes
                // the copying branch below.
                if (pMsg.channel == "1")
                {
                    pFrames[0].msgs.Add(pMsg);
                }
                else if (pMsg.channel == "2")
                {
                    pFrames[1].msgs.Add(pMsg);
                }
                else
                {
                    pFrames[0].msgs.Add(pMsg);
                    // Each channel gets its own object, so the parameters and word information
                    // that Read1553ParameterListFromExcel adds per channel stay separate. The copy
                    // keeps channel "Both" and both command words.
                    Msg1553 pMsg2 = new Msg1553();

                    //Message was already validated hence don't check for errors while copying

                    pMsg2.name = pMsg.name;
                    pMsg2.type = pMsg.type;
                    pMsg2.rtAddr1 = pMsg.rtAddr1;
                    pMsg2.sa1 = pMsg.sa1;
                    pMsg2.wordCount_ModeCode = pMsg.wordCount_ModeCode;
                    pMsg2.rtAddr2 = pMsg.rtAddr2;
                    pMsg2.sa2 = pMsg.sa2;
                    pMsg2.bus = pMsg.bus;
                    pMsg2.retryEnabled = pMsg.retryEnabled;
                    pMsg2.channel = pMsg.channel;
                    pMsg2.cw1 = pMsg.cw1;
                    pMsg2.cw2 = pMsg.cw2;
                    //Clear all words information
                    for (int i_word = 0; i_word < 32; i_word++)
                    {
                        pMsg2.wordInfo[i_word].wordName = "";
                        pMsg2.wordInfo[i_word].numOfParameters = 0;
                    }

                    // Nothing from pMsg's parameter data is copied, so the channel 2 copy starts
                    // with only its cleared word slots.
                    pFrames[1].msgs.Add(pMsg2);
                }
            }
            // True once every non-blank, non-comment row has passed. A sheet with only its heading
            // row returns true and adds no messages.
            return true;
        }
        /// <summary>
        /// Read the coded types from the "Coded-Types" sheet. Each column holds a type name in the first row, followed by its values.
        /// </summary>
        /// <returns></returns>
        public bool ReadCodedTypesFromExcel(ref List<CodedType> m_CodedTypes)
        {
            // Every column up to Columns.Count must carry a type name in row 0. A blank heading in
            // any column rejects the whole sheet, even one to the right of the used area.
            int last_col_no = dsresult.Tables[EXCEL_SHEET_CODEDTYPES].Columns.Count;
            var dataTable = dsresult.Tables[EXCEL_SHEET_CODEDTYPES];

            // Includes the heading row, so a sheet holding only type names gives each type an
            // empty value list.
            int last_row_no = dsresult.Tables[EXCEL_SHEET_CODEDTYPES].Rows.Count;

            for (int col = 0; col < last_col_no; col++)
            {
                // Row 0 holds the type names, and the rows below hold each type's values.
                string strType = dataTable.Rows[0][col].ToString().Trim();
                if (strType.Length != 0)
                {
                    CodedType c = new CodedType();
                    c.type = strType;
                    // Values are read downward from row 1 and stop at the first blank cell.
                    // Example: MODE with ON, OFF, a blank cell, then TEST keeps only ON and OFF.
                    int row = 1;
                    // Stops at the end of the sheet when a column has no blank cell below its
                    // values, and reads none when the sheet has only its header row.
                    while (row < last_row_no)
                    {
                        string strValue = dataTable.Rows[row][col].ToString().Trim();
                        if (strValue.Length != 0)
                        {
                            c.values.Add(strValue);
                        }
                        else
                            break;
                        row++;
                    }
                    // Types are appended in column order to the caller's list, which is not
                    // cleared first. The parameter readers search it with foreach and stop at the
                    // first equal name.
                    m_CodedTypes.Add(c);
                }
                else
                {
                    // Reports the one-based column number, so index 0 appears as column 1.
                    MessageBox.Show("In \"Coded-Types\" sheet, value of coded type in column " + (col + 1) + " should not be blank",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            // The caller's list now holds one CodedType per column of this sheet, after anything
            // it held before.
            return true;

        }
        /// <summary>
        /// Expects a non-empty, trimmed name. Both callers check that the cell is not blank after
        /// Trim before calling. rowNoInConfigFile is already one-based and goes straight into the
        /// messages. The checks run in order, and the first one that fails decides the message.
        /// </summary>
        bool ValidateParameterName(string parameterName,int rowNoInConfigFile)
        {
            // Names of 60 characters or more are rejected before any character checks.
            if (parameterName.Length > 59)
            {
                MessageBox.Show("In \"Parameters\" sheet, Parameter name \"" + parameterName + "\" in row " + (rowNoInConfigFile)
                            + " and column 2 exceeds permitted lenght of 59.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Spaces would also fail the character loop below, but this check gives the more
            // specific message first.
            if (parameterName.Contains(' '))
            {
                MessageBox.Show("In \"Parameters\" sheet, Parameter name \"" + parameterName + "\" in row " + (rowNoInConfigFile)
                            + " and column 2 contains space inbetween.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // char.IsLetter accepts any Unicode letter, not only A to Z, so accented first letters
            // pass.
            if (!char.IsLetter(parameterName[0])&&( parameterName[0] != '_'))
            {
                //Parameter name does not start with letter
                MessageBox.Show("In \"Parameters\" sheet, Parameter name \"" + parameterName + "\" in row " + (rowNoInConfigFile)
                        + " and column 2 does not start with a letter or underscore.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else
            {
                // The loop checks index 0 again. It passes there, since a letter or underscore
                // also meets this looser test.
                for (int i = 0; i < parameterName.Length; i++)
                {
                    if (!char.IsLetterOrDigit(parameterName[i])&&(parameterName[i]!='_'))
                    {
                        //Parameter name contains invalid characters
                        MessageBox.Show("In \"Parameters\" sheet, Parameter name \"" + parameterName + "\" in row " + (rowNoInConfigFile)
                                + " and column 2 contains one or more characters that are not alphanumeric nor underscores.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            // The name has passed all four checks.
            return true;
        }
        /// <summary>
        /// numRows needs at least two slots. Each one receives the number of parameters accepted
        /// for that channel. The sheet is scanned once per channel, and names are looked up only in
        /// that channel's message list, so a "Both" message gets its parameters on each copy. A
        /// name found on neither channel is skipped without an error.
        /// </summary>
        public bool Read1553ParameterListFromExcel(ref ushort[] numRows, List<CodedType> m_CodedTypes)
        {
            int parameterWordNo;
            // These word-grouping counters live outside the channel loop. The message-name reset
            // below restarts them whenever a new message's parameters begin.
            int parameterWordNoPrev=-1;
            byte paramInSameWordCount=0;
            string currentMsgName;
            string messageName="";
            int last_row_num = dsresult.Tables[EXCEL_SHEET_1553PARAMETERS].Rows.Count;
            var dataTable = dsresult.Tables[EXCEL_SHEET_1553PARAMETERS];

            //For both channels
            for (byte channel = 0; channel < NUM_1553_CHANNELS; channel++)
            {
                // Stays null until the first message name found on this pass. Parameter rows
                // before it, with a blank first column, are skipped.
                Msg1553 prevMsg = null;
                // A channel's first message starts its word counters afresh
                messageName = "";
                //Keeps track of displayed parameters
                ushort displayRow = 0;
                //reading messages
                for (int i = 1; i < last_row_num; i++)
                {
                    //Read first column and see if it refers to message or blank or comment

                    var currentMsg = dataTable.Rows[i][0].ToString().Trim();


                    //Ignore comment rows
                    if (currentMsg.StartsWith("//"))  //If the row contains comment, ignore the row
                    {
                        continue;
                    }

                    // A blank first column means the row adds another parameter to the message
                    // named on an earlier row.
                    if (currentMsg == "")
                    {
                        //If previous message is not set, skip this row and take next row as message row
                        if (prevMsg == null)
                            continue;
                    }
                    else
                    {
                        // prevMsg is handed to FindMessageInList by ref. Parameters below are
                        // added to whatever object it holds after that call.
                        prevMsg = new Msg1553();
                        bool found = pFrames[channel].FindMessageInList(currentMsg, ref prevMsg);

                        // A name missing from this channel's list skips the row quietly. This is
                        // how the pass for one channel passes over messages that belong only to
                        // the other.
                        if (!found)
                        {
                            //Message not found
                            continue;
                        }

                        //Always 1 microsecond
                        prevMsg.setTimeTagResolution(1);

                    }
                    //Now the so called prevMsg is the 1553 message name found in the first column.
                    //Read parameter info
                    if (dataTable.Rows[i][1].ToString().Trim().Length != 0)
                    {
                        //Name
                        EguParameter pEguParameter = new EguParameter();
                        // Read and trimmed in two steps. The blank test above made sure the
                        // trimmed name is not empty, which ValidateParameterName needs.
                        pEguParameter.name = dataTable.Rows[i][1].ToString();
                        pEguParameter.name = pEguParameter.name.Trim();

                        // i + 1 is the one-based spreadsheet row used in the messages.
                        if (!ValidateParameterName(pEguParameter.name, i + 1))
                            return false;

                        //Data Type
                        pEguParameter.dataType = dataTable.Rows[i][2].ToString().Trim();
                        // The comparison ignores case, but dataType keeps the text as entered, so
                        // "Coded" passes and is stored as "Coded".
                        if (pEguParameter.dataType.ToUpper() != "UNSIGNED" && pEguParameter.dataType.ToUpper() != "INTEGER"
                            && pEguParameter.dataType.ToUpper() != "REALIEEE754" && pEguParameter.dataType.ToUpper() != "CODED")
                        {
                            MessageBox.Show("In \"Parameters\" sheet, DATATYPE in row " + (i + 1) + " and column 3 is invalid. Valid values are:\n" +
                                "UNSIGNED\n" +
                                "INTEGER\n" +
                                "REALIEEE754\n" +
                                "CODED",
                                "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                        //Parameter Length

                        try
                        {
                            // The length is a bit count from 1 to 64. A numeric cell holding 12
                            // gives the text "12". A blank or fractional value fails in uint.Parse
                            // and is reported as invalid.
                            pEguParameter.length = uint.Parse(dataTable.Rows[i][3].ToString());
                            if (pEguParameter.length < 1 || pEguParameter.length > 64)
                            {
                                MessageBox.Show("In \"Parameters\" sheet, parameter length in row " + (i + 1) + " and column 4 is not between 1 and 64."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"Parameters\" sheet, parameter length in row " + (i + 1) + " and column 4 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Starting word
                        try
                        {
                            // The starting word is entered as 1 to 32 and becomes a zero-based
                            // index into wordInfo. Example: an entry of 3 is stored as 2 and
                            // counted in wordInfo[2].
                            pEguParameter.startWord = UInt32.Parse(dataTable.Rows[i][4].ToString());
                            if (pEguParameter.startWord < 1 || pEguParameter.startWord > 32)
                            {
                                MessageBox.Show("In \"Parameters\" sheet, starting word in row " + (i + 1) + " and column 5 is not between 1 and 32."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                            //Next Data words zero based index for internal use
                            pEguParameter.startWord -= 1;
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"Parameters\" sheet, starting word in row " + (i + 1) + " and column 5 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Starting bit(1 through 16)
                        try
                        {
                            // The starting bit is entered as 1 to 16 and stored as 0 to 15 by the
                            // decrement below.
                            pEguParameter.startBit = uint.Parse(dataTable.Rows[i][5].ToString());
                            if (pEguParameter.startBit < 1 || pEguParameter.startBit > 16)
                            {
                                MessageBox.Show("In \"Parameters\" sheet, starting bit in row " + (i + 1) + " and column 6 is not between 1 and 16."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                            pEguParameter.startBit -= 1;
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"Parameters\" sheet, starting bit in row " + (i + 1) + " and column 6 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Scaling factor
                        try
                        {
                            // Any value double.Parse accepts is taken, including zero and negative
                            // numbers.
                            pEguParameter.scaleFactor = double.Parse(dataTable.Rows[i][6].ToString());
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"Parameters\" sheet, Scaling factor in row " + (i + 1) + " and column 7 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Offset
                        try
                        {
                            pEguParameter.offset = double.Parse(dataTable.Rows[i][7].ToString());
                            // The offset must lie from 0 to 15 inclusive, and fractional values
                            // such as 2.5 pass.
                            if (pEguParameter.offset < 0 || pEguParameter.offset > 15)
                            {
                                MessageBox.Show("In \"Parameters\" sheet, offset in row " + (i + 1) + " and column 8 is not between 0 and 15."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"Parameters\" sheet, offset in row " + (i + 1) + " and column 8 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Units
                        pEguParameter.units = dataTable.Rows[i][8].ToString().Trim();

                        //Coded Type
                        pEguParameter.codedType = dataTable.Rows[i][9].ToString().Trim();

                        // A coded type name is allowed only when the data type is CODED, in any
                        // case. A CODED parameter with a blank column 10 passes this block without
                        // a check.
                        if (pEguParameter.codedType.Length != 0)
                        {
                            if (pEguParameter.dataType.ToUpper() == "CODED")
                            {
                                //Coded Name must be defined in Coded-Types sheet
                                bool found = false;
                                // The lookup is exact and case-sensitive against the names read
                                // from the Coded-Types sheet.
                                foreach (CodedType type in m_CodedTypes)
                                {
                                    if (type.type == pEguParameter.codedType)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)
                                {
                                    MessageBox.Show("In \"Parameters\" sheet, CODED_TYPE in row " + (i + 1) + " and column 10 should match one of the types given in \"Coded-Types\" sheet."
                                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return false;
                                }
                            }
                            else
                            {
                                MessageBox.Show("In \"Parameters\" sheet, CODED_TYPE in row " + (i + 1) + " and column 10 should be blank for this data type."
                                         , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }

                        //Bit order
                        pEguParameter.isReverseBits = dataTable.Rows[i][10].ToString().Trim();
                        // YES in any case, or a blank cell, is accepted. The stored string keeps
                        // the case as entered.
                        if (pEguParameter.isReverseBits.ToUpper() != "YES" && pEguParameter.isReverseBits.ToUpper() != "")
                        {
                            MessageBox.Show("In \"Parameters\" sheet, REVERSE_BITS in row " + (i + 1) + " and column 11 is invalid. Valid values are:\n" +
                                "YES\n" +
                                "Blank Value",
                                "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                        //Default value
                        string defaultValue = dataTable.Rows[i][11].ToString().Trim();
                        string message = "";
                        // SetDefaultValue gets the trimmed cell text and the coded types. On
                        // failure it fills message, and the box shows that text after the row and
                        // column.
                        if (!pEguParameter.SetDefaultValue(defaultValue, ref message,m_CodedTypes))
                        {
                            MessageBox.Show("In \"Parameters\" sheet, in row " + (i + 1) + " and column 12. " + message
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }


                        // Links the parameter to the message it belongs to. The word-slot update
                        // and the duplicate check below reach the message through this link or
                        // prevMsg.
                        pEguParameter.pMsg = prevMsg;
                        currentMsgName = pEguParameter.pMsg.name;

                        // The word counters reset when the message name changes between parameter
                        // rows, and at the start of each channel.
                        if (currentMsgName != messageName)
                        {
                            //This is new message, iteration over
                            messageName = currentMsgName;
                            parameterWordNoPrev = -1;
                            paramInSameWordCount = 0;
                        }


                        // Counts runs of consecutive parameters that share a starting word within
                        // one message. Example: entered start words 3, 3, 5, 3 become indices 2,
                        // 2, 4, 2. wordInfo[2] gets 1 and then 2, wordInfo[4] gets 1, and then
                        // wordInfo[2] is set back to 1, because the run broke at word 5.
                        parameterWordNo = (int)pEguParameter.startWord;
                        //Count how many parameters are in same word
                        if (parameterWordNo == parameterWordNoPrev)
                        {
                            paramInSameWordCount++;
                        }
                        else
                        {
                            parameterWordNoPrev = parameterWordNo;
                            paramInSameWordCount = 1;
                        }

                        //Update wordInfo for current param variable
                        pEguParameter.pMsg.wordInfo[pEguParameter.startWord].numOfParameters = paramInSameWordCount;

                        //Check for duplicate names
                        foreach (var param in prevMsg.eguParams)
                        {
                            if (param.name == pEguParameter.name)
                            {
                                MessageBox.Show("In \"Parameters\" sheet, Parameter name \"" + pEguParameter.name + "\" in row " + (i + 1)
                                            + " and column 2 is duplicated.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }

                        //Row no in 0 based index
                        pEguParameter.displayRowNo = displayRow;
                        displayRow++;

                        // Adds the parameter to the message only after every check has passed. A
                        // failure earlier in the row leaves the message as it was.
                        prevMsg.AddNewEguParameter(pEguParameter);


                    }
                }
                // Equals the number of parameters added on this channel. It is written only when
                // the pass finishes, so a failed row leaves numRows unchanged for that channel.
                numRows[channel] = displayRow;
            }
            // True after both channel passes finish without error.
            return true;
        }
        /// <summary>
        /// Read Minor frame excel sheet
        /// </summary>
        /// <returns></returns>
        public bool ReadFrameListFromExcel(byte devNum)
        {
            // devNum 0 reads the channel 1 frames sheet and devNum 1 the channel 2 sheet. Minor
            // frames go into pFrames[devNum]. Message names are looked up only in that channel's
            // list, so Read1553MessageListFromExcel must run first.
            ushort sheetNo = 0;
            // devNum also indexes pFrames below, so only 0 and 1 have a matching sheet and frame.
            if (devNum == 0)
            {
                sheetNo = EXCEL_SHEET_1553FRAMES_CHAN1;
            }
            else if (devNum == 1)
            {
                sheetNo = EXCEL_SHEET_1553FRAMES_CHAN2;
            }
            int last_row_num = dsresult.Tables[sheetNo].Rows.Count;
            var dataTable = dsresult.Tables[sheetNo];
            // Holds the minor frame being filled. It is added to the major frame only when the
            // next frame name appears, or after the loop.
            MinorFrame pMinorFrame = null;

            //Reading messages
            for (int i = 1; i < last_row_num; i++)
            {
                // A fresh object for each row, passed to FindMessageInList. It is added to the
                // minor frame only when the lookup succeeds.
                Msg1553 pMsg = new Msg1553();

                //Read first column and see if it refers to minor frame or blank or comment
                var messageName = dataTable.Rows[i][0].ToString().Trim();

                //Ignore comment rows
                if (messageName.StartsWith("//"))  //If the row contains comment, ignore the row
                {
                    // Comment rows leave the current minor frame open, so message rows after a
                    // comment still join it.
                    continue;
                }

                //If minor frame name is there, start a new minor frame
                if (messageName != "")
                {
                    // Closes the previous frame by storing it, so minor frames keep sheet order. A
                    // frame name followed by no message rows is still stored, with an empty msgs
                    // list.
                    if (pMinorFrame != null)
                        pFrames[devNum].minorFrames.Add(pMinorFrame);
                    pMinorFrame = new MinorFrame();
                    pMinorFrame.name = messageName;
                }

                //Read value in second column
                messageName = dataTable.Rows[i][1].ToString().Trim();

                //Find this message 1553 message, in previously read messages
                bool result = pFrames[devNum].FindMessageInList(messageName, ref pMsg);

                // A blank second column adds nothing and raises no error. A named message that is
                // missing from this channel's list, or comes before any minor frame, stops loading.
                if (result)
                {
                    if (pMinorFrame == null)
                    {
                        MessageBox.Show("In \"Frames\" sheet, message name \"" + messageName + "\" in row " + (i + 1) + " comes before any minor frame.",
                            "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    //Add this message to the minor frame
                    pMinorFrame.msgs.Add(pMsg);
                }
                else
                {
                    //Print log to alert user for message not defined
                    //No message name in the message list
                    if (messageName.Length != 0)
                    {
                        // A non-blank name that the lookup did not find stops the load here.
                        MessageBox.Show("In \"Frames\" sheet, message name \"" + messageName + "\" in row " + (i + 1) + " not found in messages sheet.",
                            "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            // Stores the final minor frame, since no later frame name closes it. A sheet with no
            // minor frame adds none.
            if (pMinorFrame != null)
                pFrames[devNum].minorFrames.Add(pMinorFrame);

            // True means every minor frame in the sheet has been added to pFrames[devNum].
            return true;
        }
        /// <summary>
        /// Appends each valid row of the 429-Labels sheet to pArincMsgs. Like the 1553 message
        /// list, it skips blank and comment rows, rejects names with inner spaces and rejects
        /// duplicate names.
        /// </summary>
        public bool ReadArincMessageListFromExcel()
        {
            // Holds the accepted label names for the duplicate check. It is separate from the 1553
            // names, so a label may share a name with a 1553 message.
            List<string> AllMsgs = new List<string>();
            int last_row_num = dsresult.Tables[EXCEL_SHEET_ARINCMESSAGES].Rows.Count;
            var dataTable = dsresult.Tables[EXCEL_SHEET_ARINCMESSAGES];

            for (int row = 1; row < last_row_num; row++)
            {
                MsgArinc429 pMsg = new MsgArinc429();

                //Ignore blank rows
                pMsg.labelName = dataTable.Rows[row][0].ToString().Trim();
                // A blank label name skips the row, even if its other cells hold values.
                if (pMsg.labelName.Length == 0)
                {
                    continue;
                }
                //Ignore comment rows
                if (pMsg.labelName.StartsWith("//"))  //If the row contains comment, ignore the row
                {
                    continue;
                }
                // Trim has already removed spaces at the ends, so only spaces inside the name are
                // rejected.
                if (pMsg.labelName.Contains(' '))
                {
                    MessageBox.Show("In \"429-Labels\" sheet, label name \"" + pMsg.labelName + "\" in row " + (row + 1) + " and column 1 contains space inbetween."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                //checking duplicates
                AllMsgs.Add(pMsg.labelName);
                // The new name is already the last entry, so the loop stops one short of Count to
                // avoid matching itself. The comparison is case-sensitive.
                for (int index = 0; index < AllMsgs.Count - 1; index++)
                {
                    if (pMsg.labelName == AllMsgs[index])
                    {
                        MessageBox.Show("In \"429-Labels\" sheet, label name \"" + pMsg.labelName + "\" in row " + (row + 1) + " and column 1 is duplicate."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                //Value of label
                try
                {
                    // The label is parsed as octal, the usual way ARINC 429 labels are written.
                    // Example: "310" gives 3*64 + 1*8 + 0 = 200. A digit 8 or 9, or a blank cell,
                    // throws and is reported as invalid.
                    int num = Convert.ToInt32(dataTable.Rows[row][1].ToString().Trim(), 8);
                    // A label fits in eight bits, from octal 0 to 377, which is decimal 0 to 255.
                    pMsg.labelValue = (byte)num;
                }
                catch (Exception)
                {
                    MessageBox.Show("In \"429-Labels\" sheet, label value in row " + (row + 1) + " and column 2 is invalid."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //Type of Message
                pMsg.type = dataTable.Rows[row][2].ToString().Trim();
                // Only the exact uppercase strings RX and TX are accepted.
                if (pMsg.type != "RX" && pMsg.type != "TX")
                {
                    MessageBox.Show("In \"429-Labels\" sheet, TYPE in row " + (row + 1) + " and column 3 is invalid. Valid values are:\n" +
                        "TX\n" +
                        "RX",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }


                //Channel
                pMsg.channel = dataTable.Rows[row][4].ToString().Trim();
                if (pMsg.channel != "1" && pMsg.channel != "2" && pMsg.channel != "Both")
                {
                    MessageBox.Show("In \"429-Labels\" sheet, channel in row " + (row + 1) + " and column 5 is invalid. Valid values are:\n" +
                        "1\n" +
                        "2\n" +
                        "Both",
                        "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
              

                // Added only after all checks pass, in sheet order, without regard to type or
                // channel.
                pArincMsgs.Add(pMsg);
            }
            // True once every row has passed. A sheet with only its heading row adds no labels.
            return true;
        }
        /// <summary>
        /// Runs after ReadArincMessageListFromExcel, since each label name is looked up in
        /// pArincMsgs. A missing label stops the load here, where the 1553 parameter sheet would
        /// skip the row. The two ref counts receive the number of display rows for each channel.
        /// </summary>
        public bool ReadArincParameterListFromExcel(ref ushort numRowsChan1, ref ushort numRowsChan2, List<CodedType> m_CodedTypes)
        {
            int last_row_num = dsresult.Tables[EXCEL_SHEET_ARINCPARAMETERS].Rows.Count;
            var dataTable = dsresult.Tables[EXCEL_SHEET_ARINCPARAMETERS];

            // Null until the first label row. Parameter rows before any label, with a blank first
            // column, are skipped.
            MsgArinc429 pArincMsg = null;
            // Separate counters give each channel a dense zero-based row numbering. A parameter of
            // a "Both" label takes a row on each channel.
            ushort displayRowNoChan1 = 0;
            ushort displayRowNoChan2 = 0;

            //Reading messages
            for (int i = 1; i < last_row_num; i++)
            {
                //Read first column and see if it refers to message or blank or comment

                var messageName = dataTable.Rows[i][0].ToString().Trim();


                //Ignore comment rows
                if (messageName.StartsWith("//"))  //If the row contains comment, ignore the row
                {
                    continue;
                }

                // A blank first column adds another parameter to the label named on an earlier
                // row.
                if (messageName == "")
                {
                    //If previous message is not set, skip this row and take next row as message row
                    if (pArincMsg == null)
                        continue;
                }
                else
                {
                    // The new object is always replaced. FindArincMessageInList sets pArincMsg to
                    // the matching entry of pArincMsgs, or to null on a miss, so parameters attach
                    // to the label stored in the shared list.
                    pArincMsg = new MsgArinc429();
                    var found = FindArincMessageInList(messageName, ref pArincMsg);

                    if (!found)
                    {
                        //Message not found
                        MessageBox.Show("In \"429-Parameters\" sheet, label name \"" + messageName + "\" in row " + (i + 1) + " not found in 429-Labels sheet."
                                , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Stops the whole load at the first unknown label name.
                        return false;
                    }
                }
                //Now the so called prevMsg is the Arinc 429 message name found in the first column.
                //Read parameter info
                if (dataTable.Rows[i][1].ToString().Trim().Length != 0)
                {
                    //Name
                    EguParameterArinc429 pEguParameter = new EguParameterArinc429();
                    pEguParameter.name = dataTable.Rows[i][1].ToString();
                    pEguParameter.name = pEguParameter.name.Trim();

                    // Applies the same name rules as the 1553 sheet, with i + 1 as the spreadsheet
                    // row.
                    if (!ValidateParameterName(pEguParameter.name, i + 1))
                        return false;

                    //Data Type
                    pEguParameter.dataType = dataTable.Rows[i][2].ToString().Trim();
                    // BCD is accepted here on top of the four 1553 data types. The comparison
                    // ignores case, but the stored text keeps the case as entered.
                    if (pEguParameter.dataType.ToUpper() != "UNSIGNED" && pEguParameter.dataType.ToUpper() != "INTEGER"
                        && pEguParameter.dataType.ToUpper() != "REALIEEE754" && pEguParameter.dataType.ToUpper() != "CODED"
                        && pEguParameter.dataType.ToUpper() != "BCD")
                    {
                        MessageBox.Show("In \"429-Parameters\" sheet, DATATYPE in row " + (i + 1) + " and column 3 is invalid. Valid values are:\n" +
                            "UNSIGNED\n" +
                            "INTEGER\n" +
                            "REALIEEE754\n" +
                            "CODED\n" +
                            "BCD",
                            "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    //Parameter Length

                    try
                    {
                        // At most 19 bits, the width of the ARINC 429 data field, bits 11 to 29.
                        pEguParameter.length = uint.Parse(dataTable.Rows[i][3].ToString());
                        if (pEguParameter.length < 1 || pEguParameter.length > 19)
                        {
                            MessageBox.Show("In \"429-Parameters\" sheet, parameter length in row " + (i + 1) + " and column 4 is not between 1 and 19."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("In \"429-Parameters\" sheet, parameter length in row " + (i + 1) + " and column 4 is invalid."
                                    , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                        //Starting bit(11 through 28)
                        try
                        {
                            // Accepted as 11 to 28 and stored zero-based. Example: 11 becomes 10.
                            pEguParameter.startBit = uint.Parse(dataTable.Rows[i][4].ToString());
                            if (pEguParameter.startBit < 11 || pEguParameter.startBit > 28)
                            {
                                MessageBox.Show("In \"429-Parameters\" sheet, starting bit in row " + (i + 1) + " and column 5 is not between 11 and 28."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                            pEguParameter.startBit -= 1;
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"429-Parameters\" sheet, starting bit in row " + (i + 1) + " and column 5 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Scaling factor
                        try
                        {
                            // Any value double.Parse accepts is taken, including zero and negative
                            // numbers.
                            pEguParameter.scaleFactor = double.Parse(dataTable.Rows[i][5].ToString());
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"429-Parameters\" sheet, Scaling factor in row " + (i + 1) + " and column 6 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                        //Offset
                        try
                        {
                            // Any value double.Parse accepts is taken. There is no range check,
                            // unlike the 0 to 15 check on the 1553 sheet.
                            pEguParameter.offset = double.Parse(dataTable.Rows[i][6].ToString());
                           
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("In \"429-Parameters\" sheet, offset in row " + (i + 1) + " and column 7 is invalid."
                                        , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }

                    //Units
                    pEguParameter.units = dataTable.Rows[i][7].ToString().Trim();

                    //Coded Type
                    pEguParameter.codedType = dataTable.Rows[i][8].ToString().Trim();

                    // The same rule as the 1553 sheet: a coded type name only with data type
                    // CODED, and the name must exist in the Coded-Types list. A CODED parameter
                    // with a blank column passes this block.
                    if (pEguParameter.codedType.Length != 0)
                    {
                        if (pEguParameter.dataType.ToUpper() == "CODED")
                        {
                            //Coded Name must be defined in Coded-Types sheet
                            bool found = false;
                            // The search is exact and case-sensitive, and it stops at the first
                            // matching type name.
                            foreach (CodedType type in m_CodedTypes)
                            {
                                if (type.type == pEguParameter.codedType)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                MessageBox.Show("In \"429-Parameters\" sheet, CODED_TYPE in row " + (i + 1) + " and column 9 should match one of the types given in \"Coded-Types\" sheet."
                                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("In \"429-Parameters\" sheet, CODED_TYPE in row " + (i + 1) + " and column 9 should be blank for this data type."
                                     , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }

                    //Default value

                    string defaultValue = "";
                    // Every parameter passes an empty default string to SetDefaultValue. A false
                    // result, along with the message it fills in, stops the load.
                    string message = "";
                    if (!pEguParameter.SetDefaultValue(defaultValue, ref message,m_CodedTypes))
                    {
                        MessageBox.Show("In \"429-Parameters\" sheet, in row " + (i + 1) + " and column 11. " + message
                            , "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }


                    // Links the parameter to the label entry it belongs to in pArincMsgs.
                    pEguParameter.pMsg = pArincMsg;

                        //Check for duplicate names
                        foreach (var param in pArincMsg.eguParams)
                        {
                            // Names must be unique only within one label. Two labels may each hold
                            // a parameter with the same name.
                            if (param.name == pEguParameter.name)
                            {
                                MessageBox.Show("In \"429-Parameters\" sheet, Parameter name \"" + pEguParameter.name + "\" in row " + (i + 1)
                                            + " and column 2 is duplicated.", "Config file error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }

                        //Row no in 0 based index
                        if (pArincMsg.channel == "1" || pArincMsg.channel == "Both")
                        {
                            pEguParameter.displayRowNoChan1 = displayRowNoChan1;
                            displayRowNoChan1++;
                        }
                        if (pArincMsg.channel == "2" || pArincMsg.channel == "Both")
                        {
                            pEguParameter.displayRowNoChan2 = displayRowNoChan2;
                            displayRowNoChan2++;
                        }
                        // Added only after every check on the row has passed.
                        pArincMsg.AddNewEguParameter(pEguParameter);
                    }
                
            }
            // Written only on success. A failed row returns before this and leaves the caller's
            // counts unchanged.
            numRowsChan1 = displayRowNoChan1;
            numRowsChan2 = displayRowNoChan2;
            return true;
        }
        /// <summary>
        /// A linear, case-sensitive search of pArincMsgs that returns the first label with this
        /// name. On a miss, pMsg is set to null and the result is false. Names are unique once
        /// ReadArincMessageListFromExcel has passed.
        /// </summary>
        public bool FindArincMessageInList(string labelName, ref MsgArinc429 pMsg)
        {
            foreach (var msg in pArincMsgs)
            {
                if (msg.labelName == labelName)
                {
                    pMsg = msg;
                    return true;
                }
            }
            pMsg = null;
            return false;
        }
    }
}
