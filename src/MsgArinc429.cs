using System;
using System.Collections.Generic;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// One label of the "429-Labels" sheet, with its parameters and the last word received with
    /// its label.
    /// </summary>
    public class MsgArinc429
    {
        public string labelName;
        public byte labelValue;
        public string type;
        public string channel;
        public List<EguParameterArinc429> eguParams = new List<EguParameterArinc429>();

        // The last word received with this label, its time stamp and its receive channel
        public uint runTimeData;
        public ulong timestamp;
        public byte rxChannel;

        public void AddNewEguParameter(EguParameterArinc429 pEguParameter)
        {
            eguParams.Add(pEguParameter);
        }

        public void setMsgRuntimeData(uint data, ulong paraTimestamp, byte channel)
        {
            runTimeData = data;
            timestamp = paraTimestamp;
            rxChannel = channel;
        }

        /// <summary>
        /// The inverse of EguParameterArinc429.GetRawValue on the last word: each parameter's
        /// field becomes raw * scaleFactor + offset in the value field of its data type, and the
        /// parameter becomes valid.
        /// </summary>
        public void DoEguConversionForAllParams(List<CodedType> m_CodedTypes)
        {
            foreach (EguParameterArinc429 pEguParameter in eguParams)
            {
                int length = (int)pEguParameter.length;
                ulong raw = ((ulong)runTimeData >> (int)pEguParameter.startBit) & ((1UL << length) - 1);

                string dataType = pEguParameter.dataType.ToUpper();
                if (dataType == "UNSIGNED")
                {
                    pEguParameter.value.u19Value = (UInt32)Math.Round(raw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "INTEGER")
                {
                    // The field is two's complement of its own length
                    long signedRaw = ((raw >> (length - 1)) & 1) == 1 ? (long)raw - (1L << length) : (long)raw;
                    pEguParameter.value.s19Value = (Int32)Math.Round(signedRaw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "REALIEEE754")
                {
                    pEguParameter.value.fValue = (Single)(raw * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "BCD")
                {
                    // Decimal digits of 4 bits each, the least significant digit in the lowest bits
                    ulong digits = 0;
                    for (int shift = length - ((length - 1) % 4) - 1; shift >= 0; shift -= 4)
                    {
                        digits = digits * 10 + ((raw >> shift) & 0xF);
                    }
                    pEguParameter.value.u19Value = (UInt32)Math.Round(digits * pEguParameter.scaleFactor + pEguParameter.offset);
                }
                else if (dataType == "CODED")
                {
                    pEguParameter.value.strValue = CodedType.GetCodedString(pEguParameter.codedType, raw, m_CodedTypes);
                }
                pEguParameter.isValid = true;
            }
        }
    }
}
