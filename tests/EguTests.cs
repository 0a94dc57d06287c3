/*
 * Checks the engineering-unit conversions of MIL-1553 and ARINC 429 parameters in both directions.
 * Values are packed into data words with GetRawValue or PopulateDataBlkUpdateBuffer, the words are
 * fed back as received data, and DoEguConversionForAllParams must recover the same values. The
 * other tests cover default and entered values, their range checks and their return codes.
 */
using System.Collections.Generic;
using System.Linq;
using arinc_1553_CSharpGUI;
using Xunit;

namespace Tests
{
    public class EguTests
    {
        /// <summary>
        /// The position of a value in the list is its raw code, so OFF is 0, ALIGN 1, NAV 2 and
        /// TEST 3, as the packed words below show.
        /// </summary>
        static readonly List<CodedType> codedTypes = new List<CodedType> {
            new CodedType { type = "MODES", values = { "OFF", "ALIGN", "NAV", "TEST" } } };

        /// <summary>
        /// Builds a 1553 parameter named after its data type and coded with MODES; an empty
        /// isReverseBits keeps the normal bit order.
        /// </summary>
        static EguParameter Param1553(string dataType, uint startWord, uint startBit, uint length, double scaleFactor, double offset)
        {
            return new EguParameter { name = dataType, dataType = dataType, codedType = "MODES", isReverseBits = "", startWord = startWord,
                startBit = startBit, length = length, scaleFactor = scaleFactor, offset = offset };
        }

        /// <summary>
        /// Builds the ARINC 429 counterpart; no offset or range is set.
        /// </summary>
        static EguParameterArinc429 Param429(string dataType, uint startBit, uint length, double scaleFactor)
        {
            return new EguParameterArinc429 { name = dataType, dataType = dataType, codedType = "MODES", startBit = startBit, length = length, scaleFactor = scaleFactor };
        }

        /// <summary>
        /// Packs one parameter into a single zeroed word and returns it, so it suits only
        /// parameters of word 0.
        /// </summary>
        static ushort Pack(EguParameter pEguParameter)
        {
            ushort[] word = { 0 };
            pEguParameter.GetRawValue(ref word, codedTypes);
            return word[0];
        }

        [Fact]
        public void PackedValuesOf1553ParametersDecodeBack()
        {
            // The CODED parameter is packed after the UNSIGNED one of the same word
            EguParameter counter = Param1553("UNSIGNED", 0, 4, 12, 1, 0);
            EguParameter mode = Param1553("CODED", 0, 0, 4, 1, 0);
            // -45 at scale 0.5 is raw -90, and -90 as a 16-bit word is 0xFFA6, the value expected
            // for data[1].
            EguParameter heading = Param1553("INTEGER", 1, 0, 16, 0.5, 0);
            EguParameter altitude = Param1553("REALIEEE754", 2, 0, 16, 0.25, 10);
            // With isReverseBits set, the 4-bit field 0001 written for 1 reads back as 1000, which
            // is 8.
            EguParameter reversed = Param1553("UNSIGNED", 3, 0, 4, 1, 0);
            reversed.isReverseBits = "yes";
            Msg1553 pMsg = new Msg1553();
            foreach (EguParameter pEguParameter in new[] { counter, mode, heading, altitude, reversed })
            {
                pMsg.AddNewEguParameter(pEguParameter);
            }
            counter.value.u16Value = 100;
            // Lower-case nav still matches NAV in MODES and is packed as code 2.
            mode.value.strValue = "nav";
            heading.value.s16Value = -45;
            altitude.value.fValue = 1250.5f;
            reversed.value.u16Value = 1;

            // Only the first 32 words of this 64-word buffer are handed back as received data
            // below.
            ushort[] data = new ushort[64];
            pMsg.PopulateDataBlkUpdateBuffer(ref data, codedTypes);
            // 100 shifted to bit 4 is 1600, and mode code 2 in bits 0 to 3 adds 2, giving 1602.
            Assert.Equal((100 << 4) | 2, data[0]);
            Assert.Equal(0xFFA6, data[1]);

            // The field of the reversed parameter reads back in the other bit order
            pMsg.setMsgRuntimeData(new MSGSTRUCT { aDataWrds = data.Take(32).ToArray() });
            pMsg.DoEguConversionForAllParams(codedTypes);
            Assert.Equal(100, counter.value.u16Value);
            Assert.Equal("NAV", mode.value.strValue);
            Assert.Equal(-45, heading.value.s16Value);
            Assert.Equal(1250.5f, altitude.value.fValue);
            Assert.Equal(8, reversed.value.u16Value);
        }

        [Fact]
        public void PackedValuesOf429ParametersDecodeBack()
        {
            // 1000 divided by scale 4 gives raw 250, placed at bit 10.
            EguParameterArinc429 counter = Param429("UNSIGNED", 10, 8, 4);
            // -9 in a 6-bit two's complement field is 64 - 9 = 55, which is 0x37, placed at bit
            // 20.
            EguParameterArinc429 heading = Param429("INTEGER", 20, 6, 1);
            // 0.625 divided by 0.125 gives raw 5 in bits 29 to 31.
            EguParameterArinc429 fine = Param429("REALIEEE754", 29, 3, 0.125);
            // TEST is code 3, placed in bits 18 and 19.
            EguParameterArinc429 mode = Param429("CODED", 18, 2, 1);
            // A short field at a low bit, packed last, keeps the high bits of the word
            EguParameterArinc429 sdi = Param429("UNSIGNED", 8, 2, 1);
            MsgArinc429 pMsg = new MsgArinc429();
            foreach (EguParameterArinc429 pEguParameter in new[] { counter, heading, fine, mode, sdi })
            {
                pMsg.AddNewEguParameter(pEguParameter);
            }
            counter.value.u19Value = 1000;
            heading.value.s19Value = -9;
            fine.value.fValue = 0.625f;
            mode.value.strValue = "TEST";
            sdi.value.u19Value = 2;

            // The word starts with 0x84 in its low byte, and packing must keep those bits, as the
            // expected value shows.
            uint[] word = { 0x84 };
            foreach (EguParameterArinc429 pEguParameter in pMsg.eguParams)
            {
                pEguParameter.GetRawValue(word, codedTypes);
            }
            Assert.Equal(0x84u | (2u << 8) | (250u << 10) | (3u << 18) | (0x37u << 20) | (5u << 29), word[0]);

            // Decoding reads only the stored word; the timestamp and the channel are not used by
            // it.
            pMsg.setMsgRuntimeData(word[0], 7, 1);
            pMsg.DoEguConversionForAllParams(codedTypes);
            Assert.Equal(1000u, counter.value.u19Value);
            Assert.Equal(-9, heading.value.s19Value);
            Assert.Equal(0.625f, fine.value.fValue);
            Assert.Equal("TEST", mode.value.strValue);
            Assert.True(mode.isValid);

            // BCD: decimal digits of 4 bits, here a 3-bit most significant digit
            EguParameterArinc429 quantity = Param429("BCD", 10, 15, 1);
            MsgArinc429 pBcdMsg = new MsgArinc429();
            pBcdMsg.AddNewEguParameter(quantity);
            // For 15 bits the digit loop starts at bit 12 and reads 7, 0, 9 and 5, giving 7095;
            // the top digit 7 fits in bits 12 to 14.
            pBcdMsg.setMsgRuntimeData(0x7095u << 10, 7, 1);
            pBcdMsg.DoEguConversionForAllParams(codedTypes);
            Assert.Equal(7095u, quantity.value.u19Value);
        }

        [Fact]
        public void CodedParameterTakesEnteredValuesWhateverTheCaseOfItsType()
        {
            // The data type is spelled Coded, and it must still be handled as CODED.
            EguParameter mode = Param1553("Coded", 0, 0, 4, 1, 0);
            Assert.Equal(0, mode.SetModifiedValue("NAV"));
            Assert.Equal("NAV", mode.modifiedValue.strValue);
            // A coded parameter's tooltip has no scaling line, and its range tip is empty.
            Assert.DoesNotContain("ScalingFactor", mode.GetTooltipText());
            Assert.Equal("", mode.GetRangeTipText());
        }

        [Fact]
        public void IntegerDefaultsAndEnteredValuesAreSentAndChecked()
        {
            EguParameter heading = Param1553("INTEGER", 0, 0, 16, 1, 0);
            heading.rangeLow = "-10";
            heading.rangeHigh = "10";
            string error = "";

            // A blank default is the low range
            Assert.True(heading.SetDefaultValue("", ref error, codedTypes));
            // LoadDefaultData makes the default the value that Pack then writes.
            heading.LoadDefaultData();
            // -10 as a 16-bit word is 0xFFF6.
            Assert.Equal(unchecked((ushort)-10), Pack(heading));

            Assert.True(heading.SetDefaultValue("7", ref error, codedTypes));
            heading.LoadDefaultData();
            Assert.Equal(7, Pack(heading));
            // 11 is above rangeHigh 10, so the default is refused and error gets its text.
            Assert.False(heading.SetDefaultValue("11", ref error, codedTypes));
            Assert.Equal("Default value out of range", error);

            // The return codes are 0 for accepted, -2 for above rangeHigh, -3 for below rangeLow
            // and -1 for text that is not an integer.
            Assert.Equal(0, heading.SetModifiedValue("5"));
            Assert.Equal(-2, heading.SetModifiedValue("11"));
            Assert.Equal(-3, heading.SetModifiedValue("-11"));
            Assert.Equal(-1, heading.SetModifiedValue("5.5"));
            // The refused entries leave modifiedValue at the last accepted value, 5.
            Assert.Equal(5, heading.modifiedValue.s16Value);
        }
    }
}
