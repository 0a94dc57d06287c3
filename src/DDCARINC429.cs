/*
 * Wraps the ARINC 429 card driver in DD42992.dll for a Windows Forms tool: it brings a card up,
 * configures its transmit and receive channels, sends single, repeated or cancelled words, runs a
 * register and RAM self test, and polls received words on a background thread. Construct it with
 * the card number and the built-in-test form, then call InitDDCARINC429 to supply the message
 * list, coded types and configuration, then InitCard before any transmit or reception, and
 * FreeCard to release the card. The reception thread matches each received word to a MsgArinc429
 * by its label and updates that item while holding _arrayLock. Most methods keep the driver's
 * short return code in the shared s16Result field and show a message box when a call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// One instance drives one card, named by s16Card; its channel counts u8NumTx and u8NumRx are
    /// only meaningful after InitCard has run.
    /// </summary>
    public class DDCARINC429
    {
        /// <summary>
        /// Driver return codes: 0 means success, and ThreadRx tells the two negative overflow codes
        /// apart from each other.
        /// </summary>
        public const short ERR_SUCCESS = 0;
        /// <summary>
        /// Values passed as the enable argument to EnableTx, EnableRx, EnableTimeStamp and
        /// EnableFilter; DisableRx also compares GetRxStatus against DD429_ENABLE.
        /// </summary>
        public const short DD429_DISABLE = 0;
        public const short DD429_ENABLE = 1;
        /// <summary>
        /// Mode value given to SetRxChannelMode for every receive channel in EnableRx.
        /// </summary>
        public const short FIFO_MODE = 1;
        public const short ERR_OVERFLOW = -200;
        public const short ERR_RX_HBUF_OVERFLOW = -222;

        /// <summary>
        /// Largest number of words fetched per ReadRxHostBuffer call; sRxHbufMessages is sized to
        /// match, so one call can fill the whole array.
        /// </summary>
        public const ushort MAX_NUM_MESSAGES_TO_READ = 3069;

        /// <summary>
        /// Holds the last driver result of the instance methods and is the value they return on
        /// failure.
        /// </summary>
        short s16Result;
        /// <summary>
        /// Card number from the constructor, passed to every driver call except those in
        /// DoSelfTest, which uses its own parameter.
        /// </summary>
        short s16Card;
        /// <summary>
        /// Field used as the channel loop counter by InitCard, FreeCard and ThreadRx; channels are
        /// numbered from 1 up to the count.
        /// </summary>
        byte u8Chan;

        /// <summary>
        /// Set by InitCard from GetChannelCount; both are zero before InitCard, so FreeCard then
        /// loops over no channels.
        /// </summary>
        public byte u8NumTx;
        public byte u8NumRx;
        /// <summary>
        /// Filled through ref by GetChannelCount in InitCard; bTx, bRx and a429Prog are read from
        /// it.
        /// </summary>
        CHANCOUNT_t sChanCount = new CHANCOUNT_t();

        /// <summary>
        /// Reused by the reception thread for every ReadRxHostBuffer call; after a call only the
        /// first u16NumMsgsRead entries hold new words.
        /// </summary>
        RX_HBUF_MESSAGE[] sRxHbufMessages = new RX_HBUF_MESSAGE[MAX_NUM_MESSAGES_TO_READ];
        /// <summary>
        /// Created and started by StartReception, aborted by StopReception.
        /// </summary>
        public Thread threadRx;

        // Reference to the Form
        ARINC429Form pFormArinc429;

        // References to other forms
        BuiltInTestForm pFormBuiltInTest;

        /// <summary>
        /// Resolution byte passed to ConfigTimeStamp in InitCard.
        /// </summary>
        byte timeTagResolution = 8;

        /// <summary>
        /// The caller's own list object; the reception thread updates its items in place.
        /// </summary>
        private List<MsgArinc429> pArincMsgs;
        private List<CodedType> m_CodedTypes;

        /// <summary>
        /// Chooses low or high speed in EnableTx and EnableRx, and which channels ThreadRx polls.
        /// </summary>
        ArincConfiguration m_arincConfig;

        // function declarations
        [DllImport("DD42992.dll", EntryPoint = "InitCard")]
        static extern short InitCard(short s16Card);

        [DllImport("DD42992.dll", EntryPoint = "GetChannelCount")]
        static extern short GetChannelCount(short s16Card, ref CHANCOUNT_t refChanCount);

        [DllImport("DD42992.dll", EntryPoint = "FreeCard")]
        static extern short FreeCard(short s16Card);

        [DllImport("DD42992.dll", EntryPoint = "EnableTx")]
        static extern short EnableTx(short s16Card, short s16Transmitter, short s16Enable);

        [DllImport("DD42992.dll", EntryPoint = "GetTxStatus")]
        static extern short GetTxStatus(short s16Card, short s16Transmitter);

        [DllImport("DD42992.dll", EntryPoint = "SetTxSpeed")]
        static extern short SetTxSpeed(short s16Card, short s16Transmitter, short s16Speed);

        [DllImport("DD42992.dll", EntryPoint = "LoadTxQueueOne")]
        static extern short LoadTxQueueOne(short s16Card, short s16Transmitter, uint u32Data);

        [DllImport("DD42992.dll", EntryPoint = "InstallFifoRxHostBuffer")]
        static extern short InstallFifoRxHostBuffer(short s16Card, UInt32 u32Reserved);

        [DllImport("DD42992.dll", EntryPoint = "SetRxChannelSpeed")]
        static extern short SetRxChannelSpeed(short s16Card, short s16Receiver, short s16Speed);

        [DllImport("DD42992.dll", EntryPoint = "SetRxChannelParity")]
        static extern short SetRxChannelParity(short s16Card, short s16Receiver, short s16Parity);

        [DllImport("DD42992.dll", EntryPoint = "SetRxChannelMode")]
        static extern short SetRxChannelMode(short s16Card, short s16Receiver, short s16Mode);

        [DllImport("DD42992.dll", EntryPoint = "EnableRxHostBuffer")]
        static extern short EnableRxHostBuffer(short s16Card, short s16Receiver, short u32Reserved);

        [DllImport("DD42992.dll", EntryPoint = "EnableFilter")]
        static extern short EnableFilter(short s16Card, short s16Receiver, short s16Enable);

        [DllImport("DD42992.dll", EntryPoint = "EnableRx")]
        static extern short EnableRx(short s16Card, short s16Receiver, short s16Enable);

        [DllImport("DD42992.dll", EntryPoint = "GetRxStatus")]
        static extern short GetRxStatus(short s16Card, short s16Receiver);

        [DllImport("DD42992.dll", EntryPoint = "DisableRxHostBuffer")]
        static extern short DisableRxHostBuffer(short s16Card, short s16Receiver);

        [DllImport("DD42992.dll", EntryPoint = "ResetRxChannel")]
        static extern short ResetRxChannel(short s16Card, short s16Receiver);

        [DllImport("DD42992.dll", EntryPoint = "UninstallFifoRxHostBuffer")]
        static extern short UninstallFifoRxHostBuffer(short s16Card);

        /// <summary>
        /// The array receives up to u16NumMsgsToRead messages and u16NumMsgsRead reports how many
        /// were written.
        /// </summary>
        [DllImport("DD42992.dll", EntryPoint = "ReadRxHostBuffer")]
        static extern short ReadRxHostBuffer(short s16Card, short s16Receiver, ushort u16NumMsgsToRead, ref ushort u16NumMsgsRead, [Out] RX_HBUF_MESSAGE[] sMessages);

        [DllImport("DD42992.dll", EntryPoint = "ConfigTimeStamp")]
        static extern short ConfigTimeStamp(short s16Card, byte u8Format, byte u8Rollover, byte u8Resolution);

        [DllImport("DD42992.dll", EntryPoint = "ResetTimeStamp")]
        static extern short ResetTimeStamp(short s16Card);

        [DllImport("DD42992.dll", EntryPoint = "EnableTimeStamp")]
        static extern short EnableTimeStamp(short s16Card, short s16Receiver, short s16Enable);

        /// <summary>
        /// Both hardware tests fill a TESTRESULT_429 whose wResult, expected and actual data and
        /// address fields are read by TestRegisters and TestMemory.
        /// </summary>
        [DllImport("DD42992.dll", EntryPoint = "dd429X_TestRegisters")]
        static extern short dd429X_TestRegisters(short s16Card, out TESTRESULT_429 pTest);

        [DllImport("DD42992.dll", EntryPoint = "PrintErrorMsg")]
        static extern void PrintErrorMsg(short s16ErrorNumber);

        [DllImport("DD42992.dll", EntryPoint = "dd429X_TestMemory")]
        static extern short dd429X_TestMemory(short s16Card, out TESTRESULT_429 pTest, uint u32Value);

        [DllImport("DD42992.dll", EntryPoint = "AddRepeated")]
        static extern short AddRepeated(short s16Card, short s16Transmitter, uint u32Data, short s16Frequency, short s16Offset);

        [DllImport("DD42992.dll", EntryPoint = "DelRepeated")]
        static extern short DelRepeated(short s16Card, short s16Transmitter, short s16LabelSdi);

        /// <summary>
        /// Held by the reception thread while it writes an item's runtime data and runs its
        /// conversions; code that reads those items needs the same object to see a consistent
        /// update.
        /// </summary>
        public readonly object _arrayLock = new object();

        /// <summary>
        /// Stores only the card number and the built-in-test form; InitDDCARINC429 must follow
        /// before InitCard, the transmit methods or StartReception, since those read the
        /// configuration and message list it sets.
        /// </summary>
        public DDCARINC429(short devNum , BuiltInTestForm pFormBuiltInTestHdl)
        {
            // global device number
            s16Card = devNum;
            // Set the reference to the Form
            pFormBuiltInTest = pFormBuiltInTestHdl;
        }

        public void InitDDCARINC429(ref List<MsgArinc429> arincMsgs, ARINC429Form pFormArinc429Hdl, List<CodedType> paraCodedTypes, int arincConfig)
        {
            // Keeps a reference to the caller's list, so items added to it later are also matched
            // by ThreadRx.
            pArincMsgs = arincMsgs;
            // Set the reference to the Form
            pFormArinc429 = pFormArinc429Hdl;
            m_CodedTypes = paraCodedTypes;
            // The int is cast without a range check; any value that is not one of the LowSpeed or
            // single-channel cases gives high speed and both channels 1 and 2.
            m_arincConfig = (ArincConfiguration)arincConfig;

        }

        // TEST REGISTERS
        // 
        // Test whether you can write and read back a value to the ACE registers
        private short TestRegisters(short DevNum,out TESTRESULT_429 pTest)
        {
           short retVal = 0;

            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Testing.....");
            // Two kinds of failure: the driver call itself fails, and its error code is returned
            // after PrintErrorMsg, or the test runs and reports a mismatch in wResult.
            retVal = dd429X_TestRegisters(DevNum, out pTest);
            if (retVal != ERR_SUCCESS)
            {
                PrintErrorMsg(retVal);
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "\n");

                return retVal;
            }

            // The test ran; a zero wResult is a pass, otherwise wResult is returned cast to short
            // so the caller sees a non-zero result.
            if (pTest.wResult == ERR_SUCCESS)
            {
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Registers Passed test.\n");
                return retVal;
            }
            else
            {
                // Values are shown as eight hex digits, so 0x1234 appears as 00001234.
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Register Failed test, " + "expected=" + pTest.dwExpData.ToString("X8") + " read=" + pTest.dwActData.ToString("X8") + "\n");
                return (short)pTest.wResult;
            }

        }

        // TEST MEMORY
        // 
        // Test whether you can write and read back a value to the memory
        private short TestMemory(short DevNum, out TESTRESULT_429 pTest, uint dwValue)
        {
            short retVal = 0;

            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Testing.....");
            // Same two failure kinds as TestRegisters, tried once per pattern in dwValue.
            retVal = dd429X_TestMemory(DevNum, out pTest, dwValue);
            if (retVal != ERR_SUCCESS)
            {
                PrintErrorMsg(retVal);
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "\n");
                return retVal;
            }

            if (pTest.wResult == ERR_SUCCESS)
            {
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Ram Passed 0x" + dwValue.ToString("X8") + " test.\n");
                return retVal;
            }
            else
            {
                // The failing address is printed in decimal while the data are in hex.
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Ram Failed 0x" + dwValue.ToString("X8") + " test, " + "data read = 0x" + pTest.dwActData.ToString("X8") + " addr = " + pTest.dwAceAddr.ToString() + "\n");
                return (short)pTest.wResult;
            }
        }

        /// <summary>
        /// Opens the card with its own InitCard call on deviceNumber, runs the register test and
        /// ten RAM patterns, prints a summary through the built-in-test form, and frees the card;
        /// it works without InitCard() or InitDDCARINC429.
        /// </summary>
        public int DoSelfTest(short deviceNumber)
        {

            uint i;
            // Ten patterns, matching the loop bound of 10 below.
            uint[] tstVal ={ 0x12345678U, 0xFFFFFFFFU, 0x11111111U, 0x00000000U, 0x55555555U, 0xAA55AA55U, 0x88888888U, 0x55AA55AAU, 0xAAAAAAAAU, 0xA1ECB01AU };

            TESTRESULT_429 sTestResult = new TESTRESULT_429();

            short retVal;

            short selfTestResult = 0;

            // Calls the driver overload with the parameter, not the s16Card field.
            retVal = InitCard(deviceNumber);
            // initialize ace chip here  
            if (retVal != ERR_SUCCESS)
            {
                MessageBox.Show("InitCard Failed", "ARINC Card SelfTest", MessageBoxButtons.OK, MessageBoxIcon.Error);
                PrintErrorMsg(retVal);
                return -1;
            }

            // Each message goes through Control.Invoke, which runs the delegate on the form's UI
            // thread and waits for it to finish.
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "----------------Self Test, ARINC-429 LDN" + deviceNumber.ToString() + "----------------\n");

            // test registers
            selfTestResult = TestRegisters(deviceNumber, out sTestResult);

            // test different memory values
            for (i = 0; i < 10; i++)
            {
                short memResult = TestMemory(deviceNumber, out sTestResult, tstVal[i]);
                // Keeps the first failure: a register failure wins, otherwise the first non-zero
                // memory result; every pattern is still tested after a failure.
                if (selfTestResult == ERR_SUCCESS)
                    selfTestResult = memResult;
            }


            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate,"\n");
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate,"=================================================================\n");
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, " Tests Complete\n");

            if(selfTestResult != ERR_SUCCESS)
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, " Test(s) FAILED, see above for further details\n");
            else
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, " All tests PASSED.\n");


            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "=================================================================\n");

            FreeCard(deviceNumber);
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "\nDone.\n");

            // Returns 0 whenever InitCard succeeded, even if tests failed; the pass or fail
            // outcome is only reported through the form's messages.
            return 0;
        }

        /// <summary>
        /// Releases the card in order: disable every transmit channel, every receive channel,
        /// uninstall the FIFO host buffer, then free the card; the first failure returns at once
        /// and leaves the later steps undone.
        /// </summary>
        public short FreeCard()
        {
            for (u8Chan = 1; u8Chan <= u8NumTx; u8Chan++)
            {
                s16Result = DisableTx(u8Chan);
                if (s16Result != ERR_SUCCESS)
                {
                    MessageBox.Show("Disable Tx Failed for channel " + u8Chan.ToString(), "Free Card", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return s16Result;
                }
            }

            for (u8Chan = 1; u8Chan <= u8NumRx; u8Chan++)
            {
                s16Result = DisableRx(u8Chan);
                if (s16Result != ERR_SUCCESS)
                {
                    MessageBox.Show("Disable Rx Failed for channel " + u8Chan.ToString(), "Free Card", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return s16Result;
                }
            }


            // Reached only after every channel was disabled without error.
            s16Result = UninstallFifoRxHostBuffer(s16Card);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("UninstallFifoRxHostBuffer Failed");
                return s16Result;
            }

            s16Result = FreeCard(s16Card);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("FreeCard Failed");
                return s16Result;
            }

            return ERR_SUCCESS;
        }

        /// <summary>
        /// Opens the card and configures it in order: open, time stamp format, time stamp reset,
        /// channel counts, FIFO host buffer, then every transmit and receive channel; the first
        /// failure shows a message and returns its code, leaving the earlier steps in effect.
        /// </summary>
        public short InitCard()
        {

            s16Result = InitCard(s16Card);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("InitCard Failed", "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            // 48-bit format and rollover; ThreadRx builds its timestamp from 48 bits to match.
            s16Result = ConfigTimeStamp(s16Card, (byte)TimeStampFormat.TT48, (byte)TimeStampRollover.TTRO_48, timeTagResolution);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("ConfigTimeStamp Failed", "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            s16Result = ResetTimeStamp(s16Card);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("ResetTimeStamp Failed", "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            s16Result = GetChannelCount(s16Card, ref sChanCount);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("GetChannelCount Failed", "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            u8NumTx = sChanCount.bTx;
            u8NumRx = sChanCount.bRx;

            // A message is shown even when the programmable count is then used; if a429Prog is
            // also 0 the count stays 0 and no transmit channel is enabled.
            if (u8NumTx == 0)
            {
                // No fixed tx channels, so check number of programmable channels
                MessageBox.Show("ARINC 429 card has no fixed tx channels!");
                if (sChanCount.a429Prog > 0)
                    u8NumTx = sChanCount.a429Prog;
            }

            // Same fallback for receive channels; with both counts zero no receive channel is
            // enabled or later disabled.
            if (u8NumRx == 0)
            {
                // No fixed rx channels, so check number of programmable channels
                MessageBox.Show("ARINC 429 card has no fixed rx channels!");
                if (sChanCount.a429Prog > 0)
                    u8NumRx = sChanCount.a429Prog;
            }

            // Installed before the receive loop, because EnableRx turns on each channel's host
            // buffer.
            s16Result = InstallFifoRxHostBuffer(s16Card, 0);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("InstallFifoRxHostBuffer Failed", "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            // A failure on one channel stops the loop, leaving lower-numbered channels enabled.
            for (u8Chan = 1; u8Chan <= u8NumTx; u8Chan++)
            {
                s16Result = EnableTx(u8Chan);
                if (s16Result != ERR_SUCCESS)
                {
                    MessageBox.Show("Enable Tx Failed for channel " + u8Chan.ToString(), "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return s16Result;
                }
            }

            for (u8Chan = 1; u8Chan <= u8NumRx; u8Chan++)
            {
                s16Result = EnableRx(u8Chan);
                if (s16Result != ERR_SUCCESS)
                {
                    MessageBox.Show("Enable Rx Failed for channel " + u8Chan.ToString(), "ARINC 429 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return s16Result;
                }
            }

            return ERR_SUCCESS;
        }

        /// <summary>
        /// Enables the transmitter and then sets its speed: low for the three LowSpeed
        /// configurations, high for any other.
        /// </summary>
        public short EnableTx(byte chanNo)
        {
            s16Result = EnableTx(s16Card, chanNo, DD429_ENABLE);
            if (m_arincConfig == ArincConfiguration.LowSpeed_Channel1 ||
                m_arincConfig == ArincConfiguration.LowSpeed_Channel2 ||
                m_arincConfig == ArincConfiguration.LowSpeed_Channel1_2)
            {
                // Results are added, so with ERR_SUCCESS = 0 the total is 0 when both calls
                // succeed; on failure the sum is returned, not the failing call's own code.
                s16Result += SetTxSpeed(s16Card, chanNo, (short)Speed.DD429_LOW_SPEED);
            }
            else
            {
                s16Result += SetTxSpeed(s16Card, chanNo, (short)Speed.DD429_HIGH_SPEED);

            }
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("Enable Tx Failed", "ARINC 429 Tx Channel Enable", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            return ERR_SUCCESS;
        }

        /// <summary>
        /// Only disables the transmitter; its speed setting is left as it was.
        /// </summary>
        public short DisableTx(byte chanNo)
        {
            s16Result = EnableTx(s16Card, chanNo, DD429_DISABLE);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("Disable Tx Failed", "ARINC 429 Tx Channel Disable", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }

            return ERR_SUCCESS;
        }

        /// <summary>
        /// Sets speed, no parity, FIFO mode, host buffer, time stamping and no filter, then enables
        /// the receiver, the same speed rule as EnableTx.
        /// </summary>
        public short EnableRx(byte chanNo)
        {
            if (m_arincConfig == ArincConfiguration.LowSpeed_Channel1 ||
                m_arincConfig == ArincConfiguration.LowSpeed_Channel2 ||
                m_arincConfig == ArincConfiguration.LowSpeed_Channel1_2)
            {
                s16Result = SetRxChannelSpeed(s16Card, chanNo, (short)Speed.DD429_LOW_SPEED);
            }
            else
            {
                s16Result = SetRxChannelSpeed(s16Card, chanNo, (short)Speed.DD429_HIGH_SPEED);
            }
            // Every call runs even after an earlier one failed; their codes are summed and checked
            // once at the end.
            s16Result += SetRxChannelParity(s16Card, chanNo, (short)Parity.DD429_NO_PARITY);
            s16Result += SetRxChannelMode(s16Card, chanNo, FIFO_MODE);
            s16Result += EnableRxHostBuffer(s16Card, chanNo, 0);
            s16Result += EnableTimeStamp(s16Card, chanNo, DD429_ENABLE);
            s16Result += EnableFilter(s16Card, chanNo, DD429_DISABLE);
            s16Result += EnableRx(s16Card, chanNo, DD429_ENABLE);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("Enable Rx Failed", "ARINC 429 Rx Channel Enable", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }
            return ERR_SUCCESS;
        }

        /// <summary>
        /// Acts only when GetRxStatus reports the receiver as enabled; any other status returns
        /// ERR_SUCCESS without touching the channel.
        /// </summary>
        public short DisableRx(byte chanNo)
        {
            s16Result = GetRxStatus(s16Card, chanNo);
            if (s16Result == DD429_ENABLE)
            {
                // The host buffer is disabled before the channel is reset, and the two results are
                // summed as in EnableRx.
                s16Result = DisableRxHostBuffer(s16Card, chanNo);

                s16Result += ResetRxChannel(s16Card, chanNo);
                if (s16Result != ERR_SUCCESS)
                {
                    MessageBox.Show("Disable Rx Failed: " + chanNo.ToString(), "ARINC 429 Rx Channel Disable", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return s16Result;
                }
            }
            return ERR_SUCCESS;
        }

        /// <summary>
        /// Queues one 32-bit word for a single transmission; LoadTxQueueOne is treated as
        /// successful only when it returns 1, so this method returns 1, not ERR_SUCCESS, on
        /// success.
        /// </summary>
        public short TxData(byte chanNo, uint num)
        {
            s16Result = LoadTxQueueOne(s16Card, chanNo, num);
            if (s16Result != 1)
            {
                MessageBox.Show("LoadTxQueueOne Failed", "ARINC 429 Transmit Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }
            return s16Result;
        }

        public short ScheduleTx(byte chanNo, uint num)
        {
            // Adds the word to the repeated transmit list with frequency argument 1000 and offset
            // 0.
            s16Result = AddRepeated(s16Card, chanNo, num, 1000, 0);
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("AddRepeated Failed", "ARINC 429 Schedule Transmit", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }
            return s16Result;

        }

        /// <summary>
        /// Removes a repeated word scheduled by ScheduleTx, identified by the same word.
        /// </summary>
        public short StopTx(byte chanNo, uint num)
        {
            // Only the low 12 bits are passed as the label/SDI argument, e.g. 0x12345678 gives
            // 0x678.
            s16Result = DelRepeated(s16Card, chanNo, (short)(num & 0xFFF));
            if (s16Result != ERR_SUCCESS)
            {
                MessageBox.Show("DelRepeated Failed", "ARINC 429 Stop Transmit", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return s16Result;
            }
            return s16Result;
        }

        /// <summary>
        /// Each call creates and starts a new thread; threadRx then refers to the newest one.
        /// </summary>
        public void StartReception()
        {
            threadRx = new Thread(ThreadRx);
            threadRx.Start();
        }

        /// <summary>
        /// Reverses the order of the eight bits by swapping nibbles, then bit pairs, then single
        /// bits; e.g. 0x01 becomes 0x10, then 0x40, then 0x80.
        /// </summary>
        public static byte ReverseBits(byte b)
        {
            b = (byte)((b >> 4) | (b << 4));
            b = (byte)(((b & 0xCC) >> 2) | ((b & 0x33) << 2));
            b = (byte)(((b & 0xAA) >> 1) | ((b & 0x55) << 1));
            return (b);
        }

        /// <summary>
        /// Polls the selected receive channels without end, and for each received word updates the
        /// first message in pArincMsgs whose labelValue equals the word's bit-reversed low byte.
        /// </summary>
        private void ThreadRx()
        {
            // Its own result, since TxData, ScheduleTx and StopTx use s16Result meanwhile
            short s16Result;
            ulong timestamp;
            byte labelRx;
            byte firstChannel;
            byte lastChannel;

            // Channel1 configurations poll channel 1 only, Channel2 configurations channel 2 only,
            // and any other value both channels.
            if (m_arincConfig == ArincConfiguration.LowSpeed_Channel1 ||
                m_arincConfig == ArincConfiguration.HighSpeed_Channel1)
            {
                firstChannel = lastChannel = 1;

            }
            else if (m_arincConfig == ArincConfiguration.HighSpeed_Channel2 ||
                     m_arincConfig == ArincConfiguration.LowSpeed_Channel2)
            {
                firstChannel = lastChannel = 2;
            }
            else
            {
                firstChannel = 1;
                lastChannel = 2;

            }

            // The loop has no exit condition; the thread ends only through StopReception.
            while (true)
            {
                for (u8Chan = firstChannel; u8Chan <= lastChannel; u8Chan++)
                {
                    ushort u16NumMsgsRead = 0;
                    string message = "";
                    // Reads at most MAX_NUM_MESSAGES_TO_READ words into the shared array, which
                    // only this thread uses.
                    s16Result = ReadRxHostBuffer(s16Card, u8Chan, MAX_NUM_MESSAGES_TO_READ, ref u16NumMsgsRead, sRxHbufMessages);

                    // On the two overflow codes no words are processed for this channel in this
                    // pass; other error codes are passed over as well.
                    if (s16Result == ERR_OVERFLOW)
                    {
                        message = "Channel = " + u8Chan.ToString() + ", Overflow error" + Environment.NewLine;
                    }
                    else if (s16Result == ERR_RX_HBUF_OVERFLOW)
                    {
                        message = "Channel = " + u8Chan.ToString() + ", host buffer overflow error" + Environment.NewLine;
                    }
                    else if (s16Result == ERR_SUCCESS)
                    {
                        if (u16NumMsgsRead > 0)
                        {
                            for (int i = 0; i < u16NumMsgsRead; i++)
                            {
                                message = "Channel = " + u8Chan.ToString() + ", Data = 0x"
                                    + sRxHbufMessages[i].u32Data.ToString("X8") + ", TT High = 0x" + sRxHbufMessages[i].u32StampHigh.ToString("X8") + ", TT Low = 0x"
                                    + sRxHbufMessages[i].u32StampLow.ToString("X8") + Environment.NewLine;

                                bool labelFind = false;
                                // The label is the low byte of the word with its bits reversed
                                // before comparison; e.g. a low byte of 0x80 matches labelValue 1.
                                labelRx = (byte)(sRxHbufMessages[i].u32Data & 0xFF);
                                labelRx = ReverseBits(labelRx);
                                // Words whose label matches no item are dropped; labelFind is
                                // reset for every word.
                                foreach (MsgArinc429 item in pArincMsgs)
                                {
                                    if (item.labelValue == labelRx)
                                        labelFind = true;
                                    if (labelFind)
                                    {
                                        // convert from 32 bit high + 32 bit low to 64 bit unsigned integer
                                        timestamp = (((UInt64)sRxHbufMessages[i].u32StampHigh & 0xFFFF) << 32)
                                            | sRxHbufMessages[i].u32StampLow;

                                        // Holding the lock keeps readers from seeing new raw data
                                        // before DoEguConversionForAllParams has finished.
                                        lock (_arrayLock)
                                        {
                                            item.setMsgRuntimeData(sRxHbufMessages[i].u32Data, timestamp,u8Chan);

                                            item.DoEguConversionForAllParams(m_CodedTypes);
                                        }
                                        // Stops at the first matching item, so a later item with
                                        // the same label is never updated.
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
                // Gives up the rest of the time slice between polling passes; there is no fixed
                // delay, so the loop keeps polling.
                System.Threading.Thread.Sleep(0);
          }
        }

        /// <summary>
        /// Aborts the reception thread and then waits 100 ms; it needs StartReception to have run
        /// first, since threadRx is otherwise null.
        /// </summary>
        public void StopReception()
        {
            threadRx.Abort();
            System.Threading.Thread.Sleep(100);
        }

    }
}
