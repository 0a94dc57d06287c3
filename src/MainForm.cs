/*
 * Holds two 1553 nodes, device 0 and device 1, sharing one API semaphore, and the handle of ARINC
 * card 0; all of them report to a single built-in test window. Loading reads the workbook into
 * local objects and only when every sheet succeeds replaces the frames, lists and row counts and
 * enables Start. The self test runs on a worker thread and turns the buttons back on through
 * BeginInvoke. Start builds fresh display windows, starts each selected 1553 node and then the
 * ARINC card, and records what is running. Stop, a failed Start and closing the window all use
 * StopBuses, which stops and frees only what was recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// The main window: the ARINC and 1553 configurations, loading the configuration workbook, the
    /// built-in self tests, and Start and Stop of the buses.
    /// </summary>
    public class MainForm : Form
    {
        public ComboBox comboArincConfig = new ComboBox();
        public ComboBox combo1553Config = new ComboBox();
        public Label labelPartNo = new Label();
        public Label labelSerialNo = new Label();
        private Button buttonLoad = new Button();
        private Button buttonSelfTest = new Button();
        private Button buttonStart = new Button();
        private Button buttonStop = new Button();

        /// <summary>
        /// Created once and passed to both nodes and the card, so all self test text goes to this
        /// one window, which hides instead of closing.
        /// </summary>
        public BuiltInTestForm pFormBuiltInTest = new BuiltInTestForm();
        public MIL1553Form pFormMil1553;
        public ARINC429Form pFormArinc429;
        public Thread threadSelfTest;

        // One semaphore for the API calls of both 1553 nodes; device 0 is channel 1, device 1 channel 2
        private SemaphoreSlim APILock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Indexed by 1553 device number.
        /// </summary>
        public DDC1553Node[] pNodes1553;
        public DDCARINC429 pArinc429;

        // What the workbook gave; index 0 of pFrames and numRows1553 is channel 1
        public MajorFrame[] pFrames;
        public List<MsgArinc429> pArincMsgs;
        public List<CodedType> m_CodedTypes;
        public ushort[] numRows1553;
        public ushort numRowsArincChan1;
        public ushort numRowsArincChan2;

        /// <summary>
        /// Nodes on which StartBC was called; StopBuses stops and frees exactly these and then
        /// empties the list.
        /// </summary>
        private List<DDC1553Node> running1553Nodes = new List<DDC1553Node>();
        /// <summary>
        /// Set only after StartReception, so StopBuses stops and frees the card only when it was
        /// started.
        /// </summary>
        private bool isArincRunning = false;

        public MainForm()
        {
            pNodes1553 = new DDC1553Node[] { new DDC1553Node(0, pFormBuiltInTest, APILock), new DDC1553Node(1, pFormBuiltInTest, APILock) };
            pArinc429 = new DDCARINC429(0, pFormBuiltInTest);

            Text = "ARINC 429 / MIL-STD-1553 Test";
            ClientSize = new Size(420, 200);
            // Get1553Devices and StartBuses cast SelectedIndex back to the enums, so item i has to
            // be the name of value i; Enum.GetNames lists names in value order, which fits when
            // the values run 0, 1, 2 and so on.
            comboArincConfig.DropDownStyle = combo1553Config.DropDownStyle = ComboBoxStyle.DropDownList;
            comboArincConfig.Items.AddRange(Enum.GetNames(typeof(ArincConfiguration)));
            combo1553Config.Items.AddRange(Enum.GetNames(typeof(Mil1553Configuration)));
            comboArincConfig.SelectedIndex = combo1553Config.SelectedIndex = 0;
            comboArincConfig.SetBounds(140, 12, 200, 24);
            combo1553Config.SetBounds(140, 42, 200, 24);
            labelPartNo.SetBounds(12, 110, 400, 20);
            labelSerialNo.SetBounds(12, 132, 400, 20);
            buttonLoad.Text = "Load configuration";
            buttonSelfTest.Text = "Self test";
            buttonStart.Text = "Start";
            buttonStop.Text = "Stop";
            buttonLoad.SetBounds(12, 74, 140, 28);
            buttonSelfTest.SetBounds(12, 160, 120, 28);
            buttonStart.SetBounds(140, 160, 120, 28);
            buttonStop.SetBounds(268, 160, 120, 28);
            // Start stays off until a configuration has loaded, since StartBuses uses the loaded
            // frames and lists.
            buttonStart.Enabled = buttonStop.Enabled = false;
            Controls.AddRange(new Control[] {
                new Label { Text = "ARINC 429", Location = new Point(12, 15), AutoSize = true }, comboArincConfig,
                new Label { Text = "MIL-STD-1553", Location = new Point(12, 45), AutoSize = true }, combo1553Config,
                buttonLoad, labelPartNo, labelSerialNo, buttonSelfTest, buttonStart, buttonStop });

            buttonLoad.Click += (sender, e) =>
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "Excel workbook (*.xlsx;*.xls)|*.xlsx;*.xls";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    LoadConfiguration(dialog.FileName);
                }
            };
            buttonSelfTest.Click += (sender, e) => SelfTest();
            buttonStart.Click += (sender, e) => StartBuses();
            buttonStop.Click += (sender, e) => StopBuses();
            // Closing the main window stops the buses and frees the cards first.
            FormClosing += (sender, e) => StopBuses();
        }

        /// <summary>
        /// Reads the workbook into fresh frames and lists. A sheet that fails stops the load
        /// (ReadExcel has said why) and nothing of it is used.
        /// </summary>
        public bool LoadConfiguration(string fileName)
        {
            // Everything is read into new local objects, so a failed load leaves the last good
            // configuration in place.
            MajorFrame[] frames = { new MajorFrame(), new MajorFrame() };
            List<MsgArinc429> arincMsgs = new List<MsgArinc429>();
            List<CodedType> codedTypes = new List<CodedType>();
            ushort[] numRows = new ushort[ReadExcel.NUM_1553_CHANNELS];
            ushort numRowsChan1 = 0, numRowsChan2 = 0;
            string LRU_Part_No = "", LRU_Serial_No = "";

            ReadExcel excel = new ReadExcel(fileName, ref frames, ref arincMsgs);
            if (!excel.InitExcelRead())
            {
                return false;
            }
            // The && chain stops at the first sheet that fails; coded types are read first because
            // both parameter sheets are given codedTypes.
            bool result = excel.ReadGeneralSheetFromExcel(out LRU_Part_No, out LRU_Serial_No)
                && excel.ReadCodedTypesFromExcel(ref codedTypes)
                && excel.Read1553MessageListFromExcel()
                && excel.Read1553ParameterListFromExcel(ref numRows, codedTypes)
                && excel.ReadFrameListFromExcel(0)
                && excel.ReadFrameListFromExcel(1)
                && excel.ReadArincMessageListFromExcel()
                && excel.ReadArincParameterListFromExcel(ref numRowsChan1, ref numRowsChan2, codedTypes);
            // The workbook is closed whether or not the reading succeeded.
            excel.DeInitExcelRead();
            if (!result)
            {
                return false;
            }

            // The TX labels send their parameters' default values
            foreach (MsgArinc429 pMsg in arincMsgs)
            {
                foreach (EguParameterArinc429 pEguParameter in pMsg.eguParams)
                {
                    pEguParameter.LoadDefaultData();
                }
            }
            // Only here, after every sheet has been read, are the form's fields replaced.
            pFrames = frames;
            pArincMsgs = arincMsgs;
            m_CodedTypes = codedTypes;
            numRows1553 = numRows;
            numRowsArincChan1 = numRowsChan1;
            numRowsArincChan2 = numRowsChan2;
            labelPartNo.Text = "LRU part number: " + LRU_Part_No;
            labelSerialNo.Text = "LRU serial number: " + LRU_Serial_No;
            buttonStart.Enabled = true;
            return true;
        }

        // The 1553 device numbers of the 1553 configuration
        private short[] Get1553Devices()
        {
            // Any value other than Channel1 and Channel2 selects both devices.
            switch ((Mil1553Configuration)combo1553Config.SelectedIndex)
            {
                case Mil1553Configuration.Channel1: return new short[] { 0 };
                case Mil1553Configuration.Channel2: return new short[] { 1 };
                default: return new short[] { 0, 1 };
            }
        }

        /// <summary>
        /// Runs the self tests of the 1553 device(s) and of ARINC 429 card 0 off the UI thread.
        /// The cards are opened for the tests, so neither Start nor another self test runs
        /// meanwhile.
        /// </summary>
        public void SelfTest()
        {
            // The device list is read here on the UI thread, before the worker starts.
            short[] devices = Get1553Devices();
            pFormBuiltInTest.Show();
            pFormBuiltInTest.BringToFront();
            // Both stay off while the cards are open for the tests.
            buttonSelfTest.Enabled = buttonStart.Enabled = false;
            threadSelfTest = new Thread(() =>
            {
                foreach (short devNum in devices)
                {
                    pNodes1553[devNum].DoSelfTest(devNum);
                }
                pArinc429.DoSelfTest(0);
                // BeginInvoke runs the button updates on the UI thread, as WinForms controls
                // require.
                BeginInvoke((MethodInvoker)(() =>
                {
                    buttonSelfTest.Enabled = true;
                    // Start comes back only if a configuration has loaded.
                    buttonStart.Enabled = pFrames != null;
                }));
            });
            threadSelfTest.Start();
        }

        /// <summary>
        /// Starts the bus controller on each channel of the 1553 configuration and the ARINC 429
        /// card, then shows their windows. A step that fails stops the start and what has started
        /// is stopped again.
        /// </summary>
        public bool StartBuses()
        {
            ArincConfiguration arincConfig = (ArincConfiguration)comboArincConfig.SelectedIndex;
            // Fresh windows are made on each start, since StopBuses closes and so disposes the
            // previous ones.
            pFormMil1553 = new MIL1553Form(m_CodedTypes);
            pFormArinc429 = new ARINC429Form(pArinc429, pArincMsgs, m_CodedTypes, arincConfig, numRowsArincChan1, numRowsArincChan2);

            bool result = true;
            // The loop stops at the first device that fails, and only started devices get a tab.
            foreach (short devNum in Get1553Devices())
            {
                result = Start1553Node(devNum);
                if (!result)
                {
                    break;
                }
                pFormMil1553.AddChannel(devNum, pNodes1553[devNum], pFrames[devNum], numRows1553[devNum]);
            }
            if (result)
            {
                // The card is set up with the loaded labels and the chosen configuration before
                // InitCard opens it.
                pArinc429.InitDDCARINC429(ref pArincMsgs, pFormArinc429, m_CodedTypes, (int)arincConfig);
                result = pArinc429.InitCard() == DDCARINC429.ERR_SUCCESS;
            }
            if (result)
            {
                pArinc429.StartReception();
                isArincRunning = true;
            }
            // Any failure goes through StopBuses, which closes the two unshown windows and stops
            // whatever was recorded as running.
            if (!result)
            {
                StopBuses();
                return false;
            }

            // Load, Self test and Start stay off while the buses run; only Stop is on.
            buttonLoad.Enabled = buttonSelfTest.Enabled = buttonStart.Enabled = false;
            buttonStop.Enabled = true;
            pFormMil1553.Show();
            pFormArinc429.Show();
            return true;
        }

        /// <summary>
        /// Runs Initialize, SetTimeTagRes, InitDDC1553Node, SetupBC and StartBC in that order. A
        /// failure before StartBC frees the node and returns false; after StartBC the node is
        /// always recorded, so StopBuses also stops a node whose StartBC failed.
        /// </summary>
        private bool Start1553Node(short devNum)
        {
            DDC1553Node pNode = pNodes1553[devNum];
            if (pNode.Initialize() != DDC1553Node.ACE_ERR_SUCCESS)
            {
                return false;
            }
            // Read1553ParameterListFromExcel gives every message a time tag of 1 us
            short result = pNode.SetTimeTagRes(ddc1553Constants.TTResValues.ACE_TT_1US);
            // The node is set up with this channel's frame and this start's 1553 window, which
            // must exist before this call.
            if (result == DDC1553Node.ACE_ERR_SUCCESS)
            {
                pNode.InitDDC1553Node(ref pFrames[devNum], pFormMil1553, m_CodedTypes);
                result = pNode.SetupBC();
            }
            if (result != DDC1553Node.ACE_ERR_SUCCESS)
            {
                // The node never reached StartBC, so it is freed here and not recorded.
                pNode.Free();
                return false;
            }
            // StopBC follows StartBC whatever its result
            result = pNode.StartBC(-1);
            running1553Nodes.Add(pNode);
            return result == DDC1553Node.ACE_ERR_SUCCESS;
        }

        public void StopBuses()
        {
            // Both fields are null until the first start, and a window closed by the user is
            // already disposed.
            foreach (Form pForm in new Form[] { pFormMil1553, pFormArinc429 })
            {
                if (pForm != null && !pForm.IsDisposed)
                {
                    pForm.Close();
                }
            }
            // Each recorded node is stopped before its handle is freed.
            foreach (DDC1553Node pNode in running1553Nodes)
            {
                pNode.StopBC();
                pNode.Free();
            }
            running1553Nodes.Clear();
            if (isArincRunning)
            {
                pArinc429.StopReception();
                pArinc429.FreeCard();
                isArincRunning = false;
            }
            buttonLoad.Enabled = buttonSelfTest.Enabled = true;
            // Start is on again only when a configuration has loaded.
            buttonStart.Enabled = pFrames != null;
            buttonStop.Enabled = false;
        }
    }
}
