using System;
using System.Collections.Generic;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// One column of the "Coded-Types" sheet: the type name and its value strings. The position of
    /// a string in values is the raw value that goes on the bus.
    /// </summary>
    public class CodedType
    {
        public string type;
        public List<string> values = new List<string>();

        /// <summary>
        /// The value string at position rawValue of the coded type named codedTypeToMatch. A
        /// position that the type does not have is shown as the number itself.
        /// </summary>
        public static string GetCodedString(string codedTypeToMatch, ulong rawValue, List<CodedType> m_CodedTypes)
        {
            foreach (CodedType codedType in m_CodedTypes)
            {
                if (codedType.type == codedTypeToMatch && rawValue < (ulong)codedType.values.Count)
                {
                    return codedType.values[(int)rawValue];
                }
            }
            return rawValue.ToString();
        }
    }
}
