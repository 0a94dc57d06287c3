using System;
using System.Collections.Generic;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// One MIL-STD-1553 message of a channel as the "Messages" sheet gives it, with its parameters
    /// and the record of its last transfer.
    /// </summary>
    public class Msg1553
    {
        public string name;
        public string type;
        public ushort rtAddr1;
        public ushort sa1;
        public ushort wordCount_ModeCode;
        public ushort rtAddr2;
        public ushort sa2;
        public string bus;
        public bool retryEnabled;
        public string channel;
        public ushort cw1;
        public ushort cw2;
        public WordInfo[] wordInfo = new WordInfo[32];
        public List<EguParameter> eguParams = new List<EguParameter>();

        // Data block, message and XEQ opcode ID that SetupBC gives the message
        public short msgID;

        // Microseconds per count of the time tag
        public uint timeTagResolution;

        private MSGSTRUCT m_RunTimeData = new MSGSTRUCT();

        public void AddNewEguParameter(EguParameter pEguParameter)
        {
            eguParams.Add(pEguParameter);
        }

        public void setTimeTagResolution(uint resolution)
        {
            timeTagResolution = resolution;
        }

        public void LoadDefaultData()
        {
            foreach (EguParameter pEguParameter in eguParams)
            {
                pEguParameter.LoadDefaultData();
            }
        }

        /// <summary>
        /// Packs every parameter's value into its data word; the other bits of that word are kept.
        /// </summary>
        public void PopulateDataBlkUpdateBuffer(ref ushort[] data, List<CodedType> m_CodedTypes)
        {
            foreach (EguParameter pEguParameter in eguParams)
            {
                ushort[] word = { data[pEguParameter.startWord] };
                pEguParameter.GetRawValue(ref word, m_CodedTypes);
                data[pEguParameter.startWord] = word[0];
            }
        }

        public MSGSTRUCT getMsgRunTimeData()
        {
            return m_RunTimeData;
        }

        public void setMsgRuntimeData(MSGSTRUCT msg)
        {
            m_RunTimeData = msg;
        }

        /// <summary>
        /// The inverse of EguParameter.GetRawValue on the data words of the last transfer: each
        /// parameter's field, bit order reversed when isReverseBits is YES, becomes
        /// raw * scaleFactor + offset in the value field of its data type.
        /// </summary>
        public void DoEguConversionForAllParams(List<CodedType> m_CodedTypes)
        {
            foreach (EguParameter pEguParameter in eguParams)
            {
                int length = (int)pEguParameter.length;
                ulong raw = ((ulong)m_RunTimeData.aDataWrds[pEguParameter.startWord] >> (int)pEguParameter.startBit) & ((1UL << length) - 1);
                if (pEguParameter.isReverseBits.ToUpper() == "YES")
                {
                    ulong reversed = 0;
                    for (int bit = 0; bit < length; bit++)
                    {
                        reversed |= ((raw >> bit) & 1) << (length - 1 - bit);
                    }
                    raw = reversed;
                }

                string dataType = pEguParameter.dataType.ToUpper();
                if (dataType == "UNSIGNED")
                {
                    pEguParameter.value.u16Value = (UInt16)Math.Round(raw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "INTEGER")
                {
                    // The field is two's complement of its own length
                    long signedRaw = ((raw >> (length - 1)) & 1) == 1 ? (long)raw - (1L << length) : (long)raw;
                    pEguParameter.value.s16Value = (Int16)Math.Round(signedRaw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "REALIEEE754")
                {
                    pEguParameter.value.fValue = (Single)(raw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "CODED")
                {
                    pEguParameter.value.strValue = CodedType.GetCodedString(pEguParameter.codedType, raw, m_CodedTypes);
                }
            }
        }
    }
}
