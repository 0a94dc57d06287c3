/*
 * Defines two parallel descriptions of an engineering-unit parameter: one packs its field into a
 * 16-bit data word, the other into a 32-bit word. Text from the user is parsed into a typed value
 * slot (float, unsigned, signed or coded string) and checked against optional text bounds. The
 * typed value is then scaled, shifted and masked into its bit field of buffer[0]. A default is set
 * from text by SetDefaultValue. LoadDefaultData then copies it into value, and a later GetRawValue
 * call encodes it. Coded parameters resolve their text through a caller-supplied list of CodedType
 * entries, matched by type name.
 */
using System;
using System.Collections.Generic;


namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// Holds one parameter's bit layout, scaling, optional range bounds and three value slots.
    /// value is what GetRawValue encodes. modifiedValue is filled by SetModifiedValue after
    /// validation. The private default is what LoadDefaultData puts into value.
    /// </summary>
    public class EguParameter
    {
        public EguParameter()
        {
        }

        public string name;
        /// <summary>
        /// Compared case-insensitively against REALIEEE754, UNSIGNED, INTEGER and CODED. It must be
        /// set before any conversion or tooltip method runs, because each of them calls ToUpper on
        /// it.
        /// </summary>
        public string dataType;
        /// <summary>
        /// For CODED parameters this name is looked up in the CodedType list with an exact,
        /// case-sensitive comparison.
        /// </summary>
        public string codedType;
        /// <summary>
        /// An empty string means no bound. Every range check tests Length &gt; 0 before parsing the
        /// bound with the same numeric type as the value. A bound that does not parse as that type
        /// therefore ends up as a conversion failure.
        /// </summary>
        public string rangeLow = "";
        public string rangeHigh = "";
        public string isReverseBits;

        public uint length;        //in bits
        public uint startWord;     //in case of BCD could be multiple words
        public uint startBit;      //bit number within start word
        /// <summary>
        /// Encoding computes raw = (engineering - offset) / scaleFactor. With offset 10 and
        /// scaleFactor 0.5, an engineering value 20 gives raw 20.
        /// </summary>
        public double scaleFactor;
        public double offset;
        public string units;

        public Msg1553 pMsg = new Msg1553();
        public EguParameterValue value = new EguParameterValue();
        public EguParameterValue modifiedValue = new EguParameterValue();

        public bool bEditInProgress = false;

        /// <summary>
        /// Holds the text last accepted by SetDefaultValue, which getStrDefaultValue returns.
        /// </summary>
        private string strDefaultValue;
        private EguParameterValue m_defaultValue = new EguParameterValue();

        public ushort displayRowNo;

        /// <summary>
        /// Parses into a fresh value object and replaces modifiedValue only when the result is 0. A
        /// rejected string leaves the previous modified value in place. The caller gets the same
        /// result code as from GetEguParameterValueFromStr.
        /// </summary>
        public int SetModifiedValue(string strNewValue)
        {
            int retVal = -1;
            EguParameterValue convertedValue = new EguParameterValue();
            retVal = this.GetEguParameterValueFromStr(strNewValue, ref convertedValue);
            if (retVal == 0)
            {
                //conversion successful
                modifiedValue = convertedValue;
            }

            return retVal;

        }

        /// <summary>
        /// Returns 0 on success and -1 when the text or a bound fails to parse, or when dataType is
        /// none of the four handled names. It returns -2 when the value is above rangeHigh and -3
        /// when it is below rangeLow. Only the slot for the parameter's type is written into
        /// eguParaValue.
        /// </summary>
        public int GetEguParameterValueFromStr(string strValue, ref EguParameterValue eguParaValue)
        {
            int retVal = -1;
            if (this.dataType.ToUpper() == "REALIEEE754")
            {
                try
                {
                    // float.Parse uses the current culture, so the decimal separator in the text
                    // must match it. The bounds are parsed the same way.
                    float fValue = float.Parse(strValue);
                    if ((this.rangeHigh.Length > 0) && (fValue > float.Parse(this.rangeHigh)))
                    {
                        retVal = -2;
                    }
                    else if ((this.rangeLow.Length > 0) && (fValue < float.Parse(this.rangeLow)))
                    {
                        retVal = -3;
                    }
                    else
                    {
                        eguParaValue.fValue = fValue;
                        retVal = 0;
                    }

                }
                catch (Exception)
                {
                    retVal = -1;
                }
            }
            else if (this.dataType.ToUpper() == "UNSIGNED")
            {
                try
                {
                    // UInt16.Parse throws for negative text or anything above 65535, and that
                    // exception becomes -1, not a range code. For example, "70000" gives -1 even
                    // when rangeHigh is set.
                    UInt16 u16Value = UInt16.Parse(strValue);
                    if ((this.rangeHigh.Length > 0) && (u16Value > UInt16.Parse(this.rangeHigh)))
                    {
                        retVal = -2;
                    }
                    else if ((this.rangeLow.Length > 0) && (u16Value < UInt16.Parse(this.rangeLow)))
                    {
                        retVal = -3;
                    }
                    else
                    {
                        eguParaValue.u16Value = u16Value;
                        retVal = 0;
                    }

                }
                catch (Exception)
                {
                    retVal = -1;
                }
            }
            else if (this.dataType.ToUpper() == "INTEGER")
            {
                try
                {
                    // Int16.Parse accepts only -32768 to 32767. Text outside that span is reported
                    // as -1, not as a range code.
                    Int16 s16Value = Int16.Parse(strValue);
                    if ((this.rangeHigh.Length > 0) && (s16Value > Int16.Parse(this.rangeHigh)))
                    {
                        retVal = -2;
                    }
                    else if ((this.rangeLow.Length > 0) && (s16Value < Int16.Parse(this.rangeLow)))
                    {
                        retVal = -3;
                    }
                    else
                    {
                        eguParaValue.s16Value = s16Value;
                        retVal = 0;
                    }

                }
                catch (Exception)
                {
                    retVal = -1;
                }
            }
            else if (this.dataType.ToUpper() == "CODED")
            {
                // Coded text is stored as given, without checking it against the coded type's
                // values. The lookup happens only when encoding or setting a default.
                eguParaValue.strValue = strValue;
                retVal = 0;
            }

            return retVal;
        }

        /// <summary>
        /// Encodes value into its bit field of buffer[0] and keeps the other bits of that word
        /// unchanged. Only the first element is modified. m_CodedTypes is consulted only for CODED
        /// parameters.
        /// </summary>
        public void GetRawValue(ref UInt16 [] buffer,List<CodedType> m_CodedTypes)
        {
            //construct a mask from length, number of 1s in case of no offset
            //which is also the width of the EGU parameter
            uint mask = 0x0000;
            // With length 4, the low 16 bits of the mask are 0x000F, and shifting by startBit 3
            // makes them 0x0078, covering bits 3 to 6. Only the low 16 bits matter, because every
            // result is cast to UInt16 before it is stored.
            mask = (uint)~(0xFFFF << (int)length);
            mask = mask << (int)startBit;
            if (this.dataType.ToUpper() == "UNSIGNED")
            {
                // The cast truncates the scaled quotient. With offset 0 and scaleFactor 0.1, an
                // engineering value 12.34 yields 123 before shifting.
                UInt32 temp = (UInt32)((this.value.u16Value - offset) / scaleFactor);
                temp = temp << (int)startBit;
                // Masking temp stops a too-large raw value from spilling into neighbouring fields.
                // The inverted mask then clears the old field before the OR writes the new one.
                // For example, with mask 0x0078, buffer 0xFFFF and raw 2: temp is 0x0010, the
                // cleared word is 0xFF87 and the result is 0xFF97.
                temp &= mask;
                mask = ~mask;
                buffer[0] = (UInt16)(buffer[0] & mask);
                buffer[0] = (UInt16)(buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "INTEGER")
            {
                // Uses the same scaling and merging as UNSIGNED, applied to the signed slot. Only
                // the low length bits of the number land in the field.
                UInt32 temp = (UInt32)((this.value.s16Value - offset) / scaleFactor);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (UInt16)(buffer[0] & mask);
                buffer[0] = (UInt16)(buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "REALIEEE754")
            {
                // The float is scaled to an integer count like the other types. Its IEEE 754 bit
                // pattern is not stored.
                UInt32 temp = (UInt32)((this.value.fValue - offset) / scaleFactor);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (UInt16)(buffer[0] & mask);
                buffer[0] = (UInt16)(buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "CODED")
            {
                // The raw value is the position of the string in the coded type's value list, merged
                // into its field like the other types.
                UInt32 temp = GetCodedStringRawValue(this.codedType, this.value.strValue, m_CodedTypes);
                // With length 3, an unmatched string therefore writes 0b111 into the field.
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (UInt16)(buffer[0] & mask);
                buffer[0] = (UInt16)(buffer[0] | temp);
            }
            else if (this.dataType == "BCD")
            {
            }

        }

        //CNTR STAT ECHO...HDW STAT OPR CMD ON \t255 \t 0.0 \t 0.0 \t N/A \t N/A
        //Case insensitive match of the string
        //Returns 0xFFFF on failure matching the string
        private UInt16 GetCodedStringRawValue(string codedTypeToMatch, string codedString,List<CodedType> m_CodedTypes)
        {
            // Counts positions from zero through the values of a coded type whose name equals
            // codedTypeToMatch exactly. For values OFF, STANDBY, ON and input "on", the result is
            // 2.
            UInt16 retValue = 0;
            //go thru the list to find the type matching
            foreach (CodedType codedType in m_CodedTypes)
            {
                if (codedType.type == codedTypeToMatch)
                {
                    //go thru the values of this coded type to find the matching string
                    foreach (string aStrValue in codedType.values)
                    {
                        if (aStrValue.ToUpper() == codedString.ToUpper())
                        {
                            return retValue;
                        }
                        retValue++;
                    }
                }
            }
            // 0xFFFF also serves as the no-match sign that SetDefaultValue tests for.
            return 0xFFFF;
        }

        /// <summary>
        /// Builds multi-line text from the type and bit layout. CODED parameters get only those
        /// lines. Other types add the scale factor and bounds, and an empty bound prints as n/a.
        /// </summary>
        public string GetTooltipText()
        {
            string strTooltip = "Type " + this.dataType + "\nStartBit = " +
                                    this.startBit.ToString() + " NoofBits = " + this.length.ToString();
            if(this.dataType.ToUpper() != "CODED")
            {
                strTooltip += "\nScalingFactor " + this.scaleFactor.ToString() + " \nLow Range " + ((this.rangeLow != "") ? this.rangeLow : "n/a") + " High Range " + ((this.rangeHigh != "") ? this.rangeHigh : "n/a");
            }
            return strTooltip;
        }

        /// <summary>
        /// Returns only the bounds text, or an empty string for CODED parameters.
        /// </summary>
        public string GetRangeTipText()
        {
            string strTooltip = "";
            if (this.dataType.ToUpper() != "CODED")
            {
                strTooltip += "Low Range = " + ((this.rangeLow != "") ? this.rangeLow : "n/a") + "\nHigh Range = " + ((this.rangeHigh != "") ? this.rangeHigh : "n/a");
            }
            return strTooltip;
        }





        //Set the default value in the structure from a string
        //If length of passed string is zero, then use the rangelow to set defaultvalue if not empty, else use zero
        //If length of passed string is non zero then parse it as range low to high for type unsigned, signed, bcd, 
        //if float then parse as single precision, if it gives a range error then return error
        public bool SetDefaultValue(string newStrDefValue, ref string errorString, List<CodedType> m_CodedTypes)
        {
            // Returns true, and records the text in strDefaultValue, only on success. On failure,
            // errorString gives the cause, and the numeric defaults keep their old contents.
            bool retval = false;
            
            if (this.dataType.ToUpper() == "REALIEEE754")
            {
                // With empty text, the lower bound or zero becomes the default. This path is
                // outside the try block, so a rangeLow that does not parse throws to the caller
                // instead of returning false.
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.fValue = float.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.fValue = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        float fNewDefValue =  float.Parse(newStrDefValue);
                        // Uses the same bound checks as GetEguParameterValueFromStr but reports
                        // them through errorString.
                        if ((this.rangeHigh.Length > 0) && (fNewDefValue > float.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (fNewDefValue < float.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.fValue = fNewDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to float";
                    }
                }
            }
            else if (this.dataType.ToUpper() == "UNSIGNED")
            {
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.u16Value = UInt16.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.u16Value = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        // The same UInt16 limits apply, so text above 65535 gives the conversion
                        // message, not the range message.
                        UInt16 newDefValue = UInt16.Parse(newStrDefValue);
                        if ((this.rangeHigh.Length > 0) && (newDefValue > UInt16.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (newDefValue < UInt16.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.u16Value = newDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to unsigned short";
                    }
                }

            }
            else if (this.dataType.ToUpper() == "INTEGER")
            {
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.s16Value = Int16.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.s16Value = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        // Int16 limits apply here. Text outside -32768 to 32767 gives the
                        // conversion message.
                        Int16 newDefValue = Int16.Parse(newStrDefValue);
                        if ((this.rangeHigh.Length > 0) && (newDefValue > Int16.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (newDefValue < Int16.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.s16Value = newDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to short";
                    }
                }

            }
            else if (this.dataType.ToUpper() == "CODED")
            {
                // The first listed value becomes the default. When the coded type is absent or has
                // no values, the method returns false and leaves errorString unchanged.
                if (newStrDefValue.Length == 0)
                {
                    //get the first value of the coded type list of this EGU Parameter
                    List < string > values =  GetCodedValues(this.codedType, m_CodedTypes);
                    if(values.Count > 0)
                    {
                        this.m_defaultValue.strValue = values[0];
                        retval = true;
                    }
                    else
                    {
                        
                    }


                }
                else
                {
                    // Keeps the matched position in u16Value and the text in strValue. When
                    // nothing matches, u16Value is left holding 0xFFFF.
                    m_defaultValue.u16Value = GetCodedStringRawValue(this.codedType, newStrDefValue, m_CodedTypes);
                    if (m_defaultValue.u16Value != 0xFFFF)
                    {
                        m_defaultValue.strValue = newStrDefValue;
                        retval = true;
                    }
                    else
                    {
                        retval = false;
                        errorString = "Default value passed does not match any values of this coded type";
                    }
                }
            }

            if (retval)
            {
                // Stores the text as passed, so an empty request records an empty string even
                // though a concrete default was derived.
                this.strDefaultValue = newStrDefValue;
            }
            return retval;
        }
        /// <summary>
        /// Returns the value list of the first coded type whose name matches exactly. When none
        /// matches, it returns a new empty list, so callers can test Count without a null check.
        /// </summary>
        private List<string> GetCodedValues(string codedType, List<CodedType> listCodedTypes)
        {
            List<string> retValues = new List<string>();

            foreach(CodedType ct in listCodedTypes)
            {
                if(ct.type == codedType)
                {
                    retValues = ct.values;
                    break;
                }
            }
            return retValues;
        }

        /// <summary>
        /// Returns the text last accepted by SetDefaultValue. This is empty when the default was
        /// derived from the bounds or the value list.
        /// </summary>
        private string getStrDefaultValue()
        {
            return this.strDefaultValue;
        }

        /// <summary>
        /// Makes value hold the default, so a following GetRawValue encodes it. SetDefaultValue
        /// must succeed first; otherwise value receives the default object as it was constructed.
        /// </summary>
        public void LoadDefaultData()
        {
            value = m_defaultValue;
        }
    }

    /// <summary>
    /// Plays the same role as EguParameter for a 32-bit word. Its value slots are u19Value and
    /// s19Value, parsed as UInt32 and Int32, and BCD shares the unsigned default path. It keeps two
    /// display row numbers and an isValid flag.
    /// </summary>
    public class EguParameterArinc429
    {
        public string name;
        public string dataType;
        public string codedType;
        public string rangeLow = "";
        public string rangeHigh = "";

        public uint length;        //in bits
        public uint startBit;      //bit number within start word
        public double scaleFactor;
        public double offset;
        public string units;

        public MsgArinc429 pMsg = new MsgArinc429();
        public EguParameterValueArinc429 value = new EguParameterValueArinc429();
        public EguParameterValueArinc429 modifiedValue = new EguParameterValueArinc429();


        private string strDefaultValue;
        private EguParameterValueArinc429 m_defaultValue = new EguParameterValueArinc429();


        public ushort displayRowNoChan1;
        public ushort displayRowNoChan2;

        public bool isValid = false;


        /// <summary>
        /// buffer is an array, so writes to buffer[0] reach the caller without ref. The steps match
        /// the 16-bit version, but the mask starts from a 32-bit all-ones value, so nothing is
        /// truncated on store.
        /// </summary>
        public void GetRawValue(uint[] buffer,List < CodedType > m_CodedTypes)
        {
            //construct a mask from length, number of 1s in case of no offset
            //which is also the width of the EGU parameter
            uint mask = 0x0000;
            // For length 8 and startBit 10 the mask is 0x0003FC00, bits 10 to 17. Starting from
            // all ones leaves exactly length ones, so no bit above the field is set.
            mask = ~(0xFFFFFFFF << (int)length);
            mask = mask << (int)startBit;
            if (this.dataType.ToUpper() == "UNSIGNED")
            {
                // u19Value 300 with offset 0 and scaleFactor 2 gives raw 150 before shifting.
                UInt32 temp = (UInt32)((this.value.u19Value - offset) / scaleFactor);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (buffer[0] & mask);
                buffer[0] = (buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "INTEGER")
            {
                UInt32 temp = (UInt32)((this.value.s19Value - offset) / scaleFactor);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (buffer[0] & mask);
                buffer[0] = (buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "REALIEEE754")
            {
                // fValue 5.5 with offset 1.5 and scaleFactor 0.25 gives raw 16, a scaled count,
                // not float bits.
                UInt32 temp = (UInt32)((this.value.fValue - offset) / scaleFactor);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (buffer[0] & mask);
                buffer[0] = (buffer[0] | temp);
            }
            else if (this.dataType.ToUpper() == "CODED")
            {
                // The coded position is merged into its field. A failed match yields 0xFFFF,
                // masked to the field.
                UInt32 temp = GetCodedStringRawValue(this.codedType, this.value.strValue, m_CodedTypes);
                temp = temp << (int)startBit;
                temp &= mask;
                mask = ~mask;
                buffer[0] = (buffer[0] & mask);
                buffer[0] = (buffer[0] | temp);
            }

        }

        //CNTR STAT ECHO...HDW STAT OPR CMD ON \t255 \t 0.0 \t 0.0 \t N/A \t N/A
        //Case insensitive match of the string
        //Returns 0xFFFF on failure matching the string
        private UInt16 GetCodedStringRawValue(string codedTypeToMatch, string codedString, List<CodedType> m_CodedTypes)
        {
            // Works like the 16-bit lookup: exact type name, case-insensitive value text and
            // zero-based position, with 0xFFFF when nothing matches.
            UInt16 retValue = 0;
            //go thru the list to find the type matching
            foreach (CodedType codedType in m_CodedTypes)
            {
                if (codedType.type == codedTypeToMatch)
                {
                    //go thru the values of this coded type to find the matching string
                    foreach (string aStrValue in codedType.values)
                    {
                        if (aStrValue.ToUpper() == codedString.ToUpper())
                        {
                            return retValue;
                        }
                        retValue++;
                    }
                }
            }
            return 0xFFFF;
        }





        //Set the default value in the structure from a string
        //If length of passed string is zero, then use the rangelow to set defaultvalue if not empty, else use zero
        //If length of passed string is non zero then parse it as range low to high for type unsigned, signed, bcd, 
        //if float then parse as single precision, if it gives a range error then return error
        public bool SetDefaultValue(string newStrDefValue, ref string errorString, List<CodedType> m_CodedTypes)
        {
            // Follows EguParameter.SetDefaultValue but parses into 32-bit slots. UNSIGNED and BCD
            // use UInt32 and u19Value, and INTEGER uses Int32 and s19Value. So "70000" is accepted
            // here, where the 16-bit version rejects it.
            bool retval = false;

            if (this.dataType.ToUpper() == "REALIEEE754")
            {
                // As in the 16-bit version, the empty-text path parses rangeLow outside the try
                // block, so a bad bound throws to the caller.
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.fValue = float.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.fValue = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        float fNewDefValue = float.Parse(newStrDefValue);
                        if ((this.rangeHigh.Length > 0) && (fNewDefValue > float.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (fNewDefValue < float.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.fValue = fNewDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to float";
                    }
                }
            }
            else if (this.dataType.ToUpper() == "UNSIGNED" || this.dataType.ToUpper() == "BCD")
            {
                // BCD text is parsed as a plain decimal number into u19Value. No digit-by-digit
                // conversion happens here.
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.u19Value = UInt32.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.u19Value = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        // UInt32.Parse rejects negative text, so "-1" gives the conversion
                        // message.
                        UInt32 newDefValue = UInt32.Parse(newStrDefValue);
                        if ((this.rangeHigh.Length > 0) && (newDefValue > UInt32.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (newDefValue < UInt32.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.u19Value = newDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to unsigned";
                    }
                }

            }
            else if (this.dataType.ToUpper() == "INTEGER")
            {
                if (newStrDefValue.Length == 0)
                {
                    if (this.rangeLow.Length > 0)
                    {
                        this.m_defaultValue.s19Value = Int32.Parse(this.rangeLow);
                    }
                    else
                    {
                        this.m_defaultValue.s19Value = 0;
                    }
                    retval = true;
                }
                else
                {
                    try
                    {
                        // Bounds are parsed as Int32 too, so a bound with a fraction such as "1.5"
                        // ends in the conversion message.
                        Int32 newDefValue = Int32.Parse(newStrDefValue);
                        if ((this.rangeHigh.Length > 0) && (newDefValue > Int32.Parse(this.rangeHigh)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else if ((this.rangeLow.Length > 0) && (newDefValue < Int32.Parse(this.rangeLow)))
                        {
                            retval = false;
                            errorString = "Default value out of range";
                        }
                        else
                        {
                            m_defaultValue.s19Value = newDefValue;
                            retval = true;
                        }

                    }
                    catch (Exception)
                    {
                        retval = false;
                        errorString = "Could not convert default value to int";
                    }
                }

            }
            else if (this.dataType.ToUpper() == "CODED")
            {
                // The first listed value becomes the default. When the coded type is absent or has
                // no values, the method returns false with errorString unchanged.
                if (newStrDefValue.Length == 0)
                {
                    //get the first value of the coded type list of this EGU Parameter
                    List < string > values =  GetCodedValues(this.codedType, m_CodedTypes);
                    if(values.Count > 0)
                    {
                        this.m_defaultValue.strValue = values[0];
                        retval = true;
                    }
                    else
                    {
                        
                    }


                }
                else
                {
                    // The UInt16 sentinel 0xFFFF keeps its value when widened to u19Value, so the
                    // comparison still detects no match. On failure, u19Value is left holding
                    // 0xFFFF.
                    m_defaultValue.u19Value = GetCodedStringRawValue(this.codedType, newStrDefValue, m_CodedTypes);
                    if (m_defaultValue.u19Value != 0xFFFF)
                    {
                        m_defaultValue.strValue = newStrDefValue;
                        retval = true;
                    }
                    else
                    {
                        retval = false;
                        errorString = "Default value passed does not match any values of this coded type";
                    }
                }
            }

            if (retval)
            {
                // Records the text as passed, so an empty request is stored as an empty string.
                this.strDefaultValue = newStrDefValue;
            }
            return retval;
        }
        /// <summary>
        /// Returns the values of the first exactly matching coded type, or a new empty list when no
        /// type matches.
        /// </summary>
        private List<string> GetCodedValues(string codedType, List<CodedType> listCodedTypes)
        {
            List<string> retValues = new List<string>();

            foreach(CodedType ct in listCodedTypes)
            {
                if(ct.type == codedType)
                {
                    retValues = ct.values;
                    break;
                }
            }
            return retValues;
        }

        private string getStrDefaultValue()
        {
            return this.strDefaultValue;
        }

        /// <summary>
        /// Puts the default into value for a following GetRawValue. It relies on a prior successful
        /// SetDefaultValue.
        /// </summary>
        public void LoadDefaultData()
        {
            value = m_defaultValue;
        }



    }

}
