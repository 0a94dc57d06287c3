/*
 * Drives one MIL-STD-1553 card as a bus controller through the native emacepl.dll API, and also
 * runs a card self-test. The constructor stores the device number, the built-in-test form and a
 * semaphore. InitDDC1553Node then supplies the major frame, the main form and the coded types. The
 * calls must come in the order Initialize, SetupBC, StartBC, StopBC, Free: Initialize opens the
 * card in BC mode, SetupBC turns the frame's messages and minor frames into data blocks, message
 * blocks, opcodes and frames, and StartBC runs major frame MJR and starts a polling thread. That
 * thread reads decoded messages from the host buffer and writes each one, under _arrayLock, into
 * its matching Msg1553. Errors appear in message boxes, or for the self-test as text sent to the
 * built-in-test form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace arinc_1553_CSharpGUI
{
    public class DDC1553Node
    {

        // ace board access modes
        public const ushort ACE_ACCESS_CARD = 0;
        /// <summary>
        /// DoSelfTest opens the card in test mode and Initialize opens it in BC mode; both values
        /// go to aceInitialize as wMode.
        /// </summary>
        public const ushort ACE_MODE_TEST = 0;
        public const ushort ACE_MODE_BC = 1;
        /// <summary>
        /// Channel B is zero, so a BC control word selects bus B simply by lacking the 0x80 bit;
        /// ThreadMsgGet relies on this when it masks with ACE_BCCTRL_CHL_A alone.
        /// </summary>
        public const ushort ACE_BCCTRL_CHL_A = 0x80;
        public const ushort ACE_BCCTRL_CHL_B = 0x00;
        /// <summary>
        /// SetupBC ORs this into a message's option flags when that message has retries enabled,
        /// while the retry count and buses are set once for the whole card by aceBCSetMsgRetry.
        /// </summary>
        public const ushort ACE_BCCTRL_RETRY_ENA = 0x100;
        public const ushort ACE_RETRY_ONCE = 1;
        public const ushort ACE_RETRY_TWICE = 2;
        public const ushort ACE_RETRY_SAME = 0;
        public const ushort ACE_RETRY_ALT = 1;
        /// <summary>
        /// SetupBC gives an XEQ opcode a message block ID as its parameter and a CAL opcode a minor
        /// frame ID, and uses the always-true condition for both.
        /// </summary>
        public const ushort ACE_OPCODE_XEQ = 1;
        public const ushort ACE_CNDTST_ALWAYS = 15;

        // for Conditional OpCode
        public const ushort ACE_OPCODE_CAL = 3;
        /// <summary>
        /// In aceBCFrameCreate, each minor frame lists XEQ opcodes and the single major frame lists
        /// CAL opcodes.
        /// </summary>
        public const ushort ACE_FRAME_MINOR = 2;
        public const ushort ACE_FRAME_MAJOR = 0;
        public const ushort ACE_BC_BSW_CHNL = 0x2000;
        // Block status: one of the error bits is set, and GetAceBSWExtErrorStr tells which
        public const ushort ACE_BC_BSW_ERRFLG = 0x1000;
        public const ushort ACE_BCCTRL_RT_TO_RT = 0x0001;
        /// <summary>
        /// Both the polling thread and GetHBufMsgDecoded pass the NEXT variant as the message
        /// location.
        /// </summary>
        public const ushort ACE_BC_MSGLOC_NEXT_PURGE = 0;
        public const ushort ACE_BC_MSGLOC_LATEST_PURGE = 2;

        /// <summary>
        /// Every native call in this class is checked against this value, and any other return is
        /// treated as an error code that GetAceErrorStr can turn into text.
        /// </summary>
        public const short ACE_ERR_SUCCESS = 0;
        public const byte ACE_TEST_PASSED = 0;

        /// <summary>
        /// ID of the one major frame that SetupBC creates and StartBC runs, kept apart from the
        /// minor frame IDs 1, 2, 3, ... and the CAL opcode IDs 1000, 1001, ...
        /// </summary>
        public const short MJR = 2000;

        /// <summary>
        /// StartBC creates a new thread here on each call and StopBC aborts it, so StopBC needs a
        /// prior StartBC, otherwise this field is still null.
        /// </summary>
        public Thread threadMsgGet;
        
        /// <summary>
        /// Used by every native call in the BC methods; DoSelfTest takes its own device number
        /// instead.
        /// </summary>
        private short m_DevNum = -1;
        /// <summary>
        /// A successful Initialize sets this and Free clears it; Initialize refuses to run while it
        /// is true and SetupBC refuses while it is false.
        /// </summary>
        private bool isInitialized = false;
        private bool isBCSetup = false;
        /// <summary>
        /// StartBC sets this from the aceBCStart result and StopBC clears it; Free leaves it
        /// unchanged.
        /// </summary>
        private bool isBCRunning = false;
        /// <summary>
        /// Guards each write of a message's runtime data together with its engineering-unit
        /// conversion in the polling thread; it is public, so code that reads Msg1553 data on
        /// another thread can lock the same object.
        /// </summary>
        public readonly object _arrayLock = new object();
        /// <summary>
        /// Set by InitDDC1553Node. SetupBC and the polling thread both read its msgs and
        /// minorFrames, so InitDDC1553Node must run before either of them.
        /// </summary>
        private MajorFrame pFrame;
        private MIL1553Form pFormMil1553;
        private List<CodedType> m_CodedTypes;
        private BuiltInTestForm pFormBuiltInTest;
        private System.Threading.SemaphoreSlim APILock;

        /// <summary>
        /// Only stores handles and makes no native call, so the card is left untouched until
        /// Initialize or DoSelfTest runs.
        /// </summary>
        public DDC1553Node(short devNum, BuiltInTestForm pFormBuiltInTestHdl, SemaphoreSlim paraAPILock)
        {
            m_DevNum = devNum;
            pFormBuiltInTest = pFormBuiltInTestHdl;
            APILock = paraAPILock;
        }

        /// <summary>
        /// Must run before SetupBC or StartBC, because both read pFrame and m_CodedTypes. The frame
        /// is passed by ref but only the reference is kept, so later changes to that object's lists
        /// are seen here.
        /// </summary>
        public void InitDDC1553Node(ref MajorFrame majFrame, MIL1553Form pFormMil1553Hdl, List<CodedType> paraCodedTypes)
        {
            pFrame = majFrame;
            pFormMil1553 = pFormMil1553Hdl;
            m_CodedTypes = paraCodedTypes;
        }

        // ------------------------- Built-In Test ------------------------- //

        private void PrintOutError(short nResult)
        { 
            // Control.Invoke runs the form's message delegate on its UI thread and waits for it to
            // finish, so each line appears before the next test starts.
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, GetAceErrorStr(nResult));
        }

        /// <summary>
        /// Runs the native register test and reports one of three outcomes to the form: a call
        /// error, a pass, or a failure with the expected and read values in four hex digits, e.g.
        /// "expected=00ff read=00fe".
        /// </summary>
        private  void TestRegisters(short DevNum, out TESTRESULT pTest)
        {
            string test_msg;
            short result = 0;
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Testing.....");

            // A non-success return means the test itself could not run, so that branch never
            // inspects pTest's fields.
            result = aceTestRegisters(DevNum, out pTest);
            if (result != ACE_ERR_SUCCESS)
            {
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Register Test\n");
                PrintOutError(result);
            }
            else
            {
                if (pTest.wResult == ACE_TEST_PASSED)
                {
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Registers Passed test.\n");
                }
                else
                {
                    test_msg = "Register Failed test, expected=" + pTest.wExpData.ToString("x4") + " read=" + pTest.wActData.ToString("x4") + "!!!\n";
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, test_msg);
                }
            }
        }

        /// <summary>
        /// Tests card memory with the single pattern wValue. A failure message gives the pattern
        /// and value read in hex and the address in decimal: e.g. pattern 0xAAAA read as 0xAA2A at
        /// 17 prints "Ram Failed aaaa test, data read = aa2a addr = 17!!!".
        /// </summary>
        private  void TestMemory(short DevNum, out TESTRESULT pTest, ushort wValue)
        {
            string test_msg;
            short result = 0;
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Testing.....");

            result = aceTestMemory(DevNum, out pTest, wValue);
            if (result != ACE_ERR_SUCCESS)
            {
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Memory Test\n");
                PrintOutError(result);
            }
            else
            {
                if (pTest.wResult == ACE_TEST_PASSED)
                {
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Ram Passed " + wValue.ToString("x4") + " test.\n");
                }
                else
                {
                    test_msg = "Ram Failed " + wValue.ToString("x4") + " test, data read = " + pTest.wActData.ToString("x4") + " addr = " + pTest.wAceAddr.ToString() + "!!!\n";
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, test_msg);
                }
            }
        }

        /// <summary>
        /// Runs aceTestIrqs. When the test completes but fails, wCount carries failure bits that
        /// are turned into text.
        /// </summary>
        private  void TestInterrupts(short DevNum, out TESTRESULT pTest)
        {
            string test_msg;
            short result = 0;
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Testing.....");

            result = aceTestIrqs(DevNum, out pTest);
            if (result != ACE_ERR_SUCCESS)
            {
                pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "IRQ Test\n");
                PrintOutError(result);
            }
            else
            {
                if (pTest.wResult == ACE_TEST_PASSED)
                {
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "Interrupt Occurred, Passed test.\n");
                }
                else
                {
                    // Each set bit adds its own text and a clear bit adds nothing. So wCount 0x2
                    // gives "Interrupt Test Failure,  NO IRQ!!!" with two spaces, and 0x3 lists
                    // both failures.
                    test_msg = "Interrupt Test Failure, " +
                               (((pTest.wCount & 0x1) > 0) ? "NO TimeTag Rollover" : "") + " " + // 0x1 is bit 0, same for timetag
                               (((pTest.wCount & 0x2) > 0) ? "NO IRQ" : "") + "!!!\n";
                    pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, test_msg);
                }
            }
        }

        /// <summary>
        /// Opens the given device in test mode, runs the register test, nine memory patterns and
        /// the interrupt test, then frees the device. Returns -1 if opening or freeing fails and 0
        /// otherwise. A failed test is only reported as text and leaves the return value at 0.
        /// Because it calls aceInitialize and aceFree directly, it never changes isInitialized.
        /// </summary>
        public int DoSelfTest(short deviceNumber)
        {
            short result = 0;

            result = aceInitialize(deviceNumber, ACE_ACCESS_CARD, ACE_MODE_TEST, 0, 0, 0);
            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("aceInitialize Failed", "1553 Card SelfTest", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }

            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "----------------Self Test, MIL-1553 LDN" + deviceNumber.ToString() + "----------------\n");
            // One result struct is reused, so each test overwrites the last result and only the
            // text sent to the form records each outcome.
            TESTRESULT test;
            TestRegisters(deviceNumber, out test);
            // Each pattern is a separate write-and-check pass over memory. The list runs from all
            // ones (0xFFFF) to all zeros (0x0000).
            TestMemory(deviceNumber, out test, 0x1234);
            TestMemory(deviceNumber, out test, 0xAAAA);
            TestMemory(deviceNumber, out test, 0xAA55);
            TestMemory(deviceNumber, out test, 0x55AA);
            TestMemory(deviceNumber, out test, 0x5555);
            TestMemory(deviceNumber, out test, 0xFFFF);
            TestMemory(deviceNumber, out test, 0x1111);
            TestMemory(deviceNumber, out test, 0x8888);
            TestMemory(deviceNumber, out test, 0x0000);
            TestInterrupts(deviceNumber, out test);
            pFormBuiltInTest.Invoke(pFormBuiltInTest.mMessageDelegate, "-----------------------------------------\n");
            // aceFree runs even after failed tests, since those are only reported; only aceFree's
            // own error makes the result -1.
            result = aceFree(deviceNumber);

            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("aceFree Failed", "1553 Card SelfTest", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }

            return (0);
        }


        // ------------------------- Initialize ------------------------- //

        // Initialize the 1553 card.
        // Call this once before any other methods,
        // then call Free() to clean up.


        // Performs an initialisation of the 1553 protocol chip on the 1553 card
        // Call this method only after DeviceInd has been initialised and after the card has been reset (include resetting)
        public short Initialize()
        {
            short result = 0;

            // Returns -10000 without touching the card if this node is already initialized, so a
            // second Initialize needs a Free first.
            if (isInitialized == true)
            {
                MessageBox.Show("Attempt to initialise a node that is not free", "1553 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (-10000);
            }
            else
            {
                // Opens the node's device in BC mode, passing zeros for the memory size and
                // addresses.
                result = aceInitialize(m_DevNum, ACE_ACCESS_CARD, ACE_MODE_BC, 0, 0, 0);
            }

            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("aceInitialize Failed", "1553 Card Initialisation", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // Only a successful aceInitialize marks the node initialized; after a failure the
                // node stays free, so Initialize can be retried.
                isInitialized = true;
            }


            return (result);
        }

        // ------------------------- Setup BC ------------------------- //

        public short SetupBC()
        {
            // Builds the whole BC schedule on the card from pFrame in three steps: message blocks
            // first, then minor frames, then the major frame. For 3 messages and 2 minor frames,
            // data blocks, message blocks and XEQ opcodes get IDs 1 to 3, minor frames get IDs 1
            // and 2, CAL opcodes get 1000 and 1001, and major frame 2000 lists 1000 then 1001.
            // Returns -10000 if the node is not initialized, -1001 for an unknown message type, or
            // the first failing native code.
            short result = 0;
            // Reused for every minor frame's XEQ opcode IDs. Only the first opcount entries go to
            // aceBCFrameCreate, so leftovers from an earlier minor frame are never sent. Holds up
            // to 100 entries per minor frame.
            short[] aOpCodeIDs = new short[100];
            for (Int32 i = 0; i < 100; i++)
            {
                aOpCodeIDs[i] = 0;
            }
            // These 32 words are copied into every data block. Later, before it starts reading,
            // the polling thread overwrites the BC-to-RT blocks with each message's default data.
            ushort[] dataBuff = { 0xffff, 0x1234, 0x3333, 0x4444, 0x1111, 0x2222, 0x3333, 0x4444,
                                  0x1111, 0x2222, 0x3333, 0x4444, 0x1111, 0x2222, 0x3333, 0x4444,
                                  0x1111, 0x2222, 0x3333, 0x4444, 0x1111, 0x2222, 0x3333, 0x4444,
                                  0x1111, 0x2222, 0x3333, 0x4444, 0x1111, 0x2222, 0x3456, 0x4567 };


            if (isInitialized == false)
            {
                MessageBox.Show("Attempt to setup BC on an uninitialised node", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (-10000);
            }

            // -----  STEP 1 set number or retries.   ------------- //

            switch (pFrame.retryType)
            {
                // Maps the frame's retry text to a retry count and to the buses for the first and
                // second retry. Any unrecognised text falls back to one retry on the alternate
                // bus, the same as Once_on_Alt_Bus.
                case "Once_on_Same_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_ONCE, ACE_RETRY_SAME, ACE_RETRY_ALT, 0);
                    break;
                case "Once_on_Alt_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_ONCE, ACE_RETRY_ALT, ACE_RETRY_ALT, 0);
                    break;
                case "1st_2nd_on_Same_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_TWICE, ACE_RETRY_SAME, ACE_RETRY_SAME, 0);
                    break;
                case "1st_2nd_on_Alt_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_TWICE, ACE_RETRY_ALT, ACE_RETRY_ALT, 0);
                    break;
                case "1st_on_Same_Bus-2nd_on_Alt_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_TWICE, ACE_RETRY_SAME, ACE_RETRY_ALT, 0);
                    break;
                case "1st_on_Alt_Bus-2nd_on_Same_Bus":
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_TWICE, ACE_RETRY_ALT, ACE_RETRY_SAME, 0);
                    break;
                default:
                    result = aceBCSetMsgRetry(m_DevNum, ACE_RETRY_ONCE, ACE_RETRY_ALT, ACE_RETRY_ALT, 0);
                    break;
            }

            if (result != ACE_ERR_SUCCESS)
            {
                // SetupBC stops at the first failing step and returns that native code; nothing
                // created before the failure is removed here.
                MessageBox.Show("Error! aceBCSetMsgRetry returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (result);
            }

            // -----  STEP 2 create data blocks and messages first.   ------------- //

            // we create data blocks and message decriptors first.
            // the opcodes and minor frames can be put in after
            //  the data blocks and message descriptors
            //  otherwise we would need to modify the minor frames as we create the data blocks and message descriptors

            Int16 nMsgBlk = 1;
            foreach (Msg1553 msg in pFrame.msgs)
            {
                // Bus A is used unless the message names BUS_B. Because CHL_B is zero, this choice
                // only decides whether the 0x80 bit is set.
                uint flags = ACE_BCCTRL_CHL_A;
                if (msg.bus == "BUS_B")
                {
                    flags = ACE_BCCTRL_CHL_B;
                }

                // The data block ID equals the message's 1-based position in pFrame.msgs. Each
                // block holds 32 words.
                result = aceBCDataBlkCreate(m_DevNum, nMsgBlk, 32, dataBuff, 32);
                if (result != ACE_ERR_SUCCESS)
                {
                    MessageBox.Show("Error! aceBCDataBlkCreate returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (result);
                }

                if (msg.retryEnabled)
                {
                    flags |= ACE_BCCTRL_RETRY_ENA;
                }

                if (msg.type == "BC --> RT")
                {
                    // RT address 31 is the 1553 broadcast address, so these messages use the
                    // broadcast variants, which take no RT address.
                    if (msg.rtAddr1 == 31)
                        result = aceBCMsgCreateBcst(m_DevNum, nMsgBlk, nMsgBlk, msg.sa1, msg.wordCount_ModeCode, 0, flags);
                    else
                        result = aceBCMsgCreateBCtoRT(m_DevNum, nMsgBlk, nMsgBlk, msg.rtAddr1, msg.sa1, msg.wordCount_ModeCode, 0, flags);
                }
                else if (msg.type == "RT --> BC")
                {
                    result = aceBCMsgCreateRTtoBC(m_DevNum, nMsgBlk, nMsgBlk, msg.rtAddr1, msg.sa1, msg.wordCount_ModeCode, 0, flags);
                }
                else if (msg.type == "RT --> RT")
                {
                    if (msg.rtAddr1 == 31)
                        result = aceBCMsgCreateBcstRTtoRT(m_DevNum, nMsgBlk, nMsgBlk, msg.sa1, msg.wordCount_ModeCode, msg.rtAddr2, msg.sa2, 0, flags);
                    else
                        result = aceBCMsgCreateRTtoRT(m_DevNum, nMsgBlk, nMsgBlk, msg.rtAddr1, msg.sa1, msg.wordCount_ModeCode, msg.rtAddr2, msg.sa2, 0, flags);
                }
                else if (msg.type == "MODE")
                {
                    // T/R bit for the mode command: every mode code is sent with 1 except 0x11,
                    // which is sent with 0.
                    ushort tr = 1;
                    if (msg.wordCount_ModeCode == 0x11)
                    {
                        tr = 0;
                    }
                    if (msg.rtAddr1 == 31)
                        result = aceBCMsgCreateBcstMode(m_DevNum, nMsgBlk, nMsgBlk, tr, msg.wordCount_ModeCode, 0, flags);
                    else
                        result = aceBCMsgCreateMode(m_DevNum, nMsgBlk, nMsgBlk, msg.rtAddr1, tr, msg.wordCount_ModeCode, 0, flags);
                }
                else
                {
                    MessageBox.Show("Unexpected message type found", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (-1001);
                }
                        
                if (result != ACE_ERR_SUCCESS)
                {
                    MessageBox.Show("Error! aceBCMsgCreate returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (result);
                }

                // Message, data block and XEQ opcode all share this ID. Storing it on the Msg1553
                // lets STEP 3 turn minor frame entries into opcode IDs, and lets WriteMsg2DataBlk
                // find the right data block.
                msg.msgID = nMsgBlk;
                // Each message gets its own XEQ opcode with the same ID, whose parameter is the
                // message block to run.
                result = aceBCOpCodeCreate(m_DevNum, nMsgBlk, ACE_OPCODE_XEQ, ACE_CNDTST_ALWAYS, (uint)nMsgBlk, 0, 0);
                if (result != ACE_ERR_SUCCESS)
                {
                    MessageBox.Show("Error! aceBCOpCodeCreate for XEQ returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (result);
                }

                nMsgBlk++;
            }

            // -----  STEP 3 create minor frame and major frame op codes ------------- //
            short index = 0;
            // CAL opcode IDs for the major frame, in minor frame order, with room for ten minor
            // frames.
            short[] opcode = new short[10];
            short nMajOpIDs = 0;
            foreach (MinorFrame mif in pFrame.minorFrames)
            {

                ushort opcount = 0;
                // Entries are looked up by msgID, so a minor frame entry whose Msg1553 got no ID
                // in STEP 2 is left out.
                foreach (Msg1553 msg in mif.msgs)
                {
                    short opID = msg.msgID;

                    // the opcode must be populated these were initialised to zero
                    //  zero frame ID signifies an empty minor frame
                    if (opID > 0)
                    {
                        aOpCodeIDs[opcount++] = opID;
                    }
                }

                // create conditional opcode for each of the minor frame


                result = aceBCFrameCreate(m_DevNum, (short)(index + 1), ACE_FRAME_MINOR, aOpCodeIDs, opcount, 0, 0);
                if (result != ACE_ERR_SUCCESS)
                {
                    MessageBox.Show("Error! aceBCFrameCreate returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (result);
                }

                // Minor frame index k (counting from 0) becomes frame ID k+1, and CAL opcode
                // 1000+k calls it; e.g. the third minor frame is frame 3, called by opcode 1002.
                result = aceBCOpCodeCreate(m_DevNum, (short)(1000 + index), ACE_OPCODE_CAL, ACE_CNDTST_ALWAYS, (uint)(index + 1), 0, 0);
                if (result != ACE_ERR_SUCCESS)
                {
                    MessageBox.Show("Error! aceBCOpCodeCreate for CAL returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (result);
                }

                opcode[nMajOpIDs] = (short)(index + 1000);
                nMajOpIDs++;
                index++;
            }

            // Major frame MJR lists every CAL opcode in order and takes minorFramePeriod*10 as the
            // minor frame time; e.g. a period of 25 gives 250.
            result = aceBCFrameCreate(m_DevNum, MJR, ACE_FRAME_MAJOR, opcode, (ushort)nMajOpIDs, (ushort)(pFrame.minorFramePeriod * 10), 0);
            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("Error! aceBCFrameCreate for MJR returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return  (result);
            }

            // Installs a host buffer of 1024*1024 = 1048576; the polling thread and
            // GetHBufMsgDecoded both read decoded messages from it.
            result = aceBCInstallHBuf(m_DevNum, 1024 * 1024);
            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("Error! aceBCInstallHBuf returned " + result + "(" + GetAceErrorStr(result) + ")", "SetupBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return  (result);
            }

            // Reached only when every step has succeeded; any early return leaves isBCSetup false.
            isBCSetup = true;

            return (ACE_ERR_SUCCESS);
        }


        // ------------------------- Free (after using the card) ------------------------- //

        public short Free()
        {
            // The flags are cleared whatever aceFree returns, so the node counts as free
            // afterwards and Initialize can be called again.
            short result = aceFree(m_DevNum);

            isInitialized = false;
            isBCSetup = false;

            return (result);
        }


        // ------------------------- Start and Stop BC ------------------------- //

        public short StartBC(short repeatCount)
        {
            short result = 0;

            // Runs major frame MJR, passing repeatCount through as the major frame count.
            result = aceBCStart(m_DevNum, MJR, repeatCount);
            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("Error! aceBCStart returned " + result + "(" + GetAceErrorStr(result) + ")", "StartBC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                isBCRunning = false;
            }
            else
            {
                isBCRunning = true;
            }
            // -----  STEP 6 Call the retreieve messages thread.   ------------- //
            threadMsgGet = new Thread(ThreadMsgGet);
            // Only device number 1 gets a Highest-priority polling thread; other devices keep the
            // default priority.
            if(m_DevNum == 1)
            {
                threadMsgGet.Priority = ThreadPriority.Highest;
            }
            // The polling thread is started only when aceBCStart succeeds; StopBC aborts it either
            // way.
            if (result == ACE_ERR_SUCCESS)
                threadMsgGet.Start();

            return  (result);
        }

        /// <summary>
        /// Writes buffer into the message's data block, using the msgID set by SetupBC as the block
        /// ID. A word count of 0 means 32 words, as it does in a 1553 command word; otherwise the
        /// stored count is used. So buffer must hold at least that many words.
        /// </summary>
        public short WriteMsg2DataBlk(Msg1553 pMsg, ushort[] buffer)
        {
            short result;
            ushort WC;
            if (pMsg.wordCount_ModeCode == 0)
            {
                WC = 32;
            }
            else WC = pMsg.wordCount_ModeCode;

            result = aceBCDataBlkWrite(m_DevNum, pMsg.msgID, buffer, WC, 0);

            return  (result);
        }

        /// <summary>
        /// Body of the polling thread. It first loads default data into every BC-to-RT message's
        /// data block. It then loops forever, taking decoded messages from the host buffer and
        /// copying each one into the first Msg1553 whose command words and bus match. The thread
        /// ends only when StopBC aborts it.
        /// </summary>
        private void ThreadMsgGet()
        {
            short result;
            uint count, lostcount;
            MSGSTRUCT msg = new MSGSTRUCT();

            foreach (Msg1553 pMsg in pFrame.msgs)
            {
                if (pMsg.type == "BC --> RT")
                {
                    // create a data block
                    ushort[] data = new ushort[64];
                    // Fills a 64-word scratch buffer from the message's default values and coded
                    // types; WriteMsg2DataBlk then sends only as many words as the message's word
                    // count.
                    pMsg.LoadDefaultData();
                    pMsg.PopulateDataBlkUpdateBuffer(ref data, m_CodedTypes);
                    // write the date to the datablock
                    WriteMsg2DataBlk(pMsg, data);
                }
            }

            while (true)
            {
                // Get the messages from the host buffer, with no message box on this thread for
                // an error
                result = aceBCGetHBufMsgDecoded(m_DevNum, out msg, out count, out lostcount, ACE_BC_MSGLOC_NEXT_PURGE);
                if (result != ACE_ERR_SUCCESS)
                {
                    // this gets called quite a lot
                }
                else
                {
                    // A count of 0 means no new message was waiting, so nothing is matched.
                    if (count != 0)
                    {
                        // Search MIL1553 from msgID: if searched, update cooresponding response msg, since mil1553 do not contain response msg
                        bool bGetMsg = false;
                        // A decoded message matches a Msg1553 when: command word 1 is flagged
                        // valid and equals cw1; command word 2, if flagged, equals cw2; and bit
                        // 0x80 of the BC control word agrees with the bus, set for BUS_A and clear
                        // for BUS_B. A message whose command word 1 is not flagged matches
                        // nothing.
                        foreach (Msg1553 pMsg in pFrame.msgs)
                        {
                            if (msg.wCmdWrd1Flg == 1)
                            {
                                if (pMsg.cw1 == msg.wCmdWrd1)
                                {
                                    // if wCmdWrd2 and cw2 not exist, just match the bus
                                    if (msg.wCmdWrd2Flg == 1)
                                    {
                                        if (pMsg.cw2 == msg.wCmdWrd2)
                                        {
                                            // check if the bus is match
                                            if (((msg.wBCCtrlWrd & ACE_BCCTRL_CHL_A) == ACE_BCCTRL_CHL_A && pMsg.bus == "BUS_A") ||
                                                ((msg.wBCCtrlWrd & ACE_BCCTRL_CHL_A) == ACE_BCCTRL_CHL_B && pMsg.bus == "BUS_B"))
                                            {
                                                bGetMsg = true;
                                            }
                                            else
                                            {
                                                bGetMsg = false; // get the message from another bus
                                            }
                                        }
                                        else
                                        {
                                            bGetMsg = false;
                                        }
                                    }
                                    else
                                    {
                                        if (((msg.wBCCtrlWrd & ACE_BCCTRL_CHL_A) == ACE_BCCTRL_CHL_A && pMsg.bus == "BUS_A") ||
                                            ((msg.wBCCtrlWrd & ACE_BCCTRL_CHL_A) == ACE_BCCTRL_CHL_B && pMsg.bus == "BUS_B"))
                                        {
                                            bGetMsg = true;
                                        }
                                        else
                                        {
                                            bGetMsg = false; // get the message from another bus
                                        }
                                    }
                                }
                                
                            }
                            // bGetMsg becomes true only at the first match, and the loop breaks
                            // there, so each decoded message updates at most one Msg1553.
                            if (bGetMsg)
                            {
                                MSGSTRUCT msgTemp = pMsg.getMsgRunTimeData();

                                // Extends the time tag with two counters kept in the stored data.
                                // A new tag lower than the previously stored one counts as a
                                // rollover, so wTimeTag2 goes up by one, and when it wraps to zero
                                // wTimeTag3 goes up too. E.g. previous 0xFFF0 and new 0x0010 raise
                                // wTimeTag2 by one.
                                if (msgTemp.wTimeTag > msg.wTimeTag)
                                {
                                    msgTemp.wTimeTag2++;
                                    if (msgTemp.wTimeTag2 == 0) msgTemp.wTimeTag3++;
                                }
                                // The decoded struct takes the extended counters, so the stored
                                // data keeps them for the next comparison.
                                msg.wTimeTag2 = msgTemp.wTimeTag2;
                                msg.wTimeTag3 = msgTemp.wTimeTag3;

                                // The runtime data and its converted values change together under
                                // the lock, so a reader that holds _arrayLock never sees one
                                // without the other.
                                lock (_arrayLock)
                                {
                                    pMsg.setMsgRuntimeData(msg);
                                    pMsg.DoEguConversionForAllParams(m_CodedTypes);
                                }

                                break;
                            }
                        }

                    }// if(count != 0)
                }

                // Sleep(0) gives up the rest of the time slice without pausing, so the loop keeps
                // polling while other ready threads still get to run.
                Thread.Sleep(0);
            }// while(true)
        }

        /// <summary>
        /// Stops the polling thread before the BC itself, and waits 100 ms after Abort so the
        /// thread can end before aceBCStop runs.
        /// </summary>
        public short StopBC()
        {
            threadMsgGet.Abort();

            Thread.Sleep(100);

            short result = aceBCStop(m_DevNum);

            isBCRunning = false;

            return  (result);
        }

        // ------------------------- Get Message ------------------------- //

        public short GetHBufMsgDecoded(out MSGSTRUCT p1553Msg, out uint pdwMsgCount, out uint pdwLostCount)
        {

            // Reads from the same host buffer with the same location flag as the polling thread,
            // but shows a message box on failure. Both paths return the native code.
            short result = aceBCGetHBufMsgDecoded(m_DevNum, out p1553Msg, out pdwMsgCount, out pdwLostCount, ACE_BC_MSGLOC_NEXT_PURGE);

            if (result != ACE_ERR_SUCCESS)
            {
                MessageBox.Show("Error! aceBCGetHBufMsgDecoded returned " + result + "(" + GetAceErrorStr(result) + ")", "GetHBufMsgDecoded", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (result);
            }

            return (result);

        }

        // call this to check whether the BC is still running
        private bool getIsBCRunning()
        {
            return isBCRunning;
        }

        private bool getIsInitialized()
        {
            return isInitialized;
        }

        private bool getIsBCSetup()
        {
            return isBCSetup;
        }

        // -----------------SPECIAL APIs FOR C# GUI----------------//

        private string GetAceErrorStr(Int16 wResult)
        {
            // The native call fills a 250-character buffer with the text for the error code.
            StringBuilder strBuffer = new StringBuilder(250);
            aceErrorStr(wResult, strBuffer, 250);
            return  (strBuffer.ToString());
        }

        public string GetAceBSWExtErrorStr(ushort wBlkSts)
        {
            // Asks the library for the short BC block-status error code and turns it into readable
            // text. Codes are matched exactly, trailing space included. Any other text gives
            // "Unknown error", and RTRTC is returned unchanged.
            IntPtr stringPtr;
            string msgString;
            string ResultString = "Unknown error";
            stringPtr = aceGetBSWErrString(ACE_MODE_BC, wBlkSts);
            // Copies the native string as ANSI from the returned pointer; this method does not
            // free that memory.
            msgString = Marshal.PtrToStringAnsi(stringPtr);

            if (msgString == "INVWD ") ResultString = "Invalid Word";
            else if (msgString == "INSYN ") ResultString = "Invalid Sync in Word";
            else if (msgString == "WDCNT ") ResultString = "Invalid Word Count";
            else if (msgString == "NOGAP ") ResultString = "No Gap in RT Response";
            else if (msgString == "LPTST ") ResultString = "Loop Test Failed";
            else if (msgString == "NORES ") ResultString = "No Response from RT";
            else if (msgString == "FORMT ") ResultString = "Format Error";
            else if (msgString == "ILCMD ") ResultString = "Message Illegalized";
            else if (msgString == "RTRTG ") ResultString = "Format Error in RT-RT Message";
            else if (msgString == "RTRTC ") ResultString = "RTRTC";
            else if (msgString == "CMDER ") ResultString = "Invalid Command";

            return ResultString;
        }

        /// <summary>
        /// Passes the resolution straight to the card and returns the native code without showing a
        /// message box.
        /// </summary>
        public short SetTimeTagRes(UInt16 wTTRes)
        {
            return (aceSetTimeTagRes(this.m_DevNum, wTTRes));
        }

        // ------------------ API declarations ------------------//

        [DllImport("emacepl.dll")]
        static private extern short aceInitialize(short DevNum, UInt16 wAccess, UInt16 wMode, UInt32 dwMemWrdSize, UInt32 dwRegAddr, UInt32 dwMemAddr);
        [DllImport("emacepl.dll")]
        static private extern short aceFree(short DevNum);
        [DllImport("emacepl.dll")]
        static private extern short aceBCDataBlkCreate(short DevNum, short nDataBlkID, ushort wDataBlkType, ushort[] pBuffer, ushort wBufferSize);
        [DllImport("emacepl.dll")]
        static private extern short aceBCSetMsgRetry(short DevNum, ushort wNumOfRetries, ushort wFirstRetryBus, ushort wSecondRetryBus, ushort wReserved);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateBCtoRT(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wRT, ushort wSA, ushort wWC, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateBcst(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wSA, ushort wWC, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateBcstRTtoRT(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wSARx, ushort wWC, ushort wRTTx, ushort wSATx, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateBcstMode(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wTR, ushort wModeCmd, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCOpCodeCreate(short DevNum, short nOpCodeID, ushort wOpCodeType, ushort wCondition, UInt32 dwParameter1, UInt32 dwParameter2, UInt32 dwReserved);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateRTtoBC(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wRT, ushort wSA, ushort wWC, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateRTtoRT(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wRTRx, ushort wSARx, ushort wWC, ushort wRTTx, ushort wSATx, ushort wMsgGapTime, UInt32 dwMsgOptions);
        [DllImport("emacepl.dll")]
        static private extern short aceBCMsgCreateMode(short DevNum, short nMsgBlkID, short nDataBlkID, ushort wRT, ushort wTR, ushort wModeCmd, ushort wMsgGapTime, UInt32 dwMsgOptions);
        /// <summary>
        /// aOpCodeIDs is marshaled as an array of 16-bit IDs, and wOpCodeCount tells the native
        /// side how many of them to use.
        /// </summary>
        [DllImport("emacepl.dll")]
        static private extern short aceBCFrameCreate(short DevNum, short nFrameID, ushort wFrameType, short[] aOpCodeIDs, ushort wOpCodeCount, ushort wMnrFrmTime, UInt16 wFlags);
        [DllImport("emacepl.dll")]
        static private extern short aceBCInstallHBuf(short DevNum, UInt32 dwHBufSize);
        [DllImport("emacepl.dll")]
        static private extern short aceCmdWordParse(ushort wCmdWrd, out ushort pRT, out ushort pTR, out ushort pSA, out ushort pWC);
        [DllImport("emacepl.dll")]
        static private extern short aceBCStart(short DevNum, short nMjrFrmID, int lMjrFrmCount);
        /// <summary>
        /// MSGSTRUCT comes back as an out struct, so its managed layout must match the native
        /// message structure field for field.
        /// </summary>
        [DllImport("emacepl.dll")]
        static private extern short aceBCGetHBufMsgDecoded(short DevNum, out MSGSTRUCT pMsg, out UInt32 pdwMsgCount, out UInt32 pdwMsgLostHBuf, ushort wMsgLoc);
        [DllImport("emacepl.dll")]
        static private extern short aceBCStop(short DevNum);
        [DllImport("emacepl.dll")]
        static private extern short aceBCDataBlkWrite(short DevNum, short nDataBlkID, ushort[] pBuffer, ushort wBufferSize, ushort wOffset);
        [DllImport("emacepl.dll")]
        static private extern IntPtr aceGetMsgTypeString(ushort wMsgType);
        /// <summary>
        /// Returns a pointer to native text, which GetAceBSWExtErrorStr copies with
        /// PtrToStringAnsi.
        /// </summary>
        [DllImport("emacepl.dll")]
        static private extern IntPtr aceGetBSWErrString(ushort wMode, UInt16 wBlkSts);
        /// <summary>
        /// The StringBuilder lets the native side write into the caller's buffer; wBufSize must not
        /// exceed that buffer's capacity.
        /// </summary>
        [DllImport("emacepl.dll")]
        static private extern  short aceErrorStr(Int16 nError, StringBuilder pBuffer, UInt16 wBufSize);
        [DllImport("emacepl.dll")]
        static private extern short aceTestRegisters(short DevNum, out TESTRESULT pTest);
        [DllImport("emacepl.dll")]
        static private extern short aceTestMemory(short DevNum, out TESTRESULT pTest, ushort wValue);
        [DllImport("emacepl.dll")]
        static private extern short aceTestIrqs(short DevNum, out TESTRESULT pTest);
        [DllImport("emacepl.dll")]
        static private extern short aceSetTimeTagRes(short DevNum, UInt16 wTTRes);
    }

}
