using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDataReader;

namespace arinc_1553_CSharpGUI
{
    #region Enum
     /// <summary>
     /// Channel and speed are combined in one value, and the _1_2 members set both channels
     /// together.
     /// </summary>
     public enum ArincConfiguration    
    {
	    LowSpeed_Channel1,
	    HighSpeed_Channel1,
	    LowSpeed_Channel2,
	    HighSpeed_Channel2,
	    LowSpeed_Channel1_2,
	    HighSpeed_Channel1_2,
    };
    public enum Mil1553Configuration
    {
	    Channel1,
	    Channel2,
	    Channel1_2,
    };
    public enum Parity {DD429_NO_PARITY, DD429_ODD_PARITY, DD429_EVEN_PARITY}; ///< Parity setting (No parity, Odd Parity, Even Parity) for ARINC-429
    public enum Speed {DD429_LOW_SPEED, DD429_HIGH_SPEED, DD429_ARINC575}; ///< Speed setting (Low Speed,High Speed) for ARINC-429
    public struct CHANCOUNT_t
    {
        public byte bTx;
        public byte bRx;
        public byte bGroup;
        public byte bDiscrete;
        public byte bAvionic;
        public byte bBoardModel;
        public byte b1553;
        public byte a429Prog;
        public byte bUart;
        public byte RS232;
        public byte RS485;
        public byte CanBus;
        public byte a717Rx;
        public byte a717Tx;
        public byte a717Prog;
        public byte bDioTt;
    }
    public enum TimeStampFormat
    {
	TT48 = 0,		// 48-bit IA format
    IRIG_A,			// Irig-A format (64us resolution)
	IRIG_B,			// Irig-B format (64us resolution)
    IRIG_C,     	// Irig-C format (64us resolution)
    IRIG_D,     	// Irig-D format (64us resolution)
    IRIG_B_ENHANCED,// Irig-B format (Enhanced Resolution 100us)
    /// <summary>
    /// MAX_TTFORMAT is a count and not a format; keep it last so that it stays equal to the number
    /// of formats.
    /// </summary>
    MAX_TTFORMAT
    };
    public enum TimeStampResolution {
       	 /// <summary>
       	 /// The order is not by size: 500 and 100 come after 1 uSec, so compare resolutions by name
       	 /// and not by enum value.
       	 /// </summary>
       	 TTRES_64 = 0,   	// 64 uSec Timetag resolution
 	 TTRES_32,       	// 32 uSec
 	 TTRES_16,       	// 16 uSec
 	 TTRES_8,       	// 8 uSec
 	 TTRES_4,       	// 4 uSec
 	 TTRES_2,       	// 2 uSec
 	 TTRES_1,       	// 1 uSec
 	 TTRES_500,     	// 500 uSec
 	 TTRES_100,     	// 100 uSec
 	 MAX_TTRES
    };
     public enum TimeStampRollover 
     { 
	    TTRO_16 = 0,	// 16 bits
        TTRO_17,     	// 17 bits
        TTRO_18,     	// 18 bits
        TTRO_19,     	// 19 bits
        TTRO_20,     	// 20 bits
        TTRO_21,     	// 21 bits
        TTRO_22,    	// 22 bits
        TTRO_48,   	// 48 bits
        MAX_TTRO
     };
     #endregion
     #region Structure
     public struct CountValue
     {
         public UInt16 countValueU16Bit;
         public UInt32 countValueU32Bit;
     }

     public struct EguParameterValue
     {
          public Int16 s16Value;			// Signed from 0x8001 to 0x7FFF
        public UInt16 u16Value;			// Unsigned from 0x0000 to 0xFFFF
        public Single fValue;
        public string strValue;
     }

     public struct EguParameterValueArinc429
     {
        /// <summary>
        /// This holds a 19-bit field, which fits in 32 bits with room to spare.
        /// </summary>
        public Int32 s19Value;
        public UInt32 u19Value;
        public Single fValue;
        public string strValue;
     }

     /// <summary> Typedef Struct for format for MIL-STD-1553 messages. </summary>
		[Serializable]
		[StructLayout (LayoutKind.Sequential, Pack = 1)]
		public struct MSGSTRUCT
		{
			/// <summary>
			/// The fields in order, packed, make up the native message image byte for byte: twelve
			/// 16-bit words before the data block, then six after it, 100 bytes in all. The layout is
			/// sequential, since Mono copies an explicit layout's array field as raw bytes.
			/// </summary>
			public UInt16 wType;
			public UInt16 wBlkSts;
			public UInt16 wTimeTag;
			public UInt16 wCmdWrd1;
			public UInt16 wCmdWrd2;
			public UInt16 wCmdWrd1Flg;
			public UInt16 wCmdWrd2Flg;
			public UInt16 wStsWrd1;
			public UInt16 wStsWrd2;
			public UInt16 wStsWrd1Flg;
			public UInt16 wStsWrd2Flg;
			public UInt16 wWordCount;
			/// <summary>
			/// The card writes exactly 32 data words inline here, so SizeConst must stay 32 and the
			/// next field must start at 24 + 32 * 2 = 88; wWordCount tells how many of them hold
			/// data.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]	public UInt16[] aDataWrds;
			/// <summary>
			/// The fields must stay in this order, each 2 bytes wide, since moving one shifts every
			/// later field against the card's layout.
			/// </summary>
			public UInt16 wBCCtrlWrd;
			public UInt16 wBCGapTime;
			public UInt16 wBCLoopBack1;
			public UInt16 wTimeTag2;
			public UInt16 wBCLoopBack1Flg;
			public UInt16 wTimeTag3;
		}
		
        
		/// <summary> Typedef Struct for TSWORD from DDC 1553 Card. </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct TESTRESULT
		{
			public UInt16 wResult;
			public UInt16 wExpData;
			public UInt16 wActData;
			public UInt16 wAceAddr;
			public UInt16 wCount;
		}
		
		/// <summary> Typedef Struct for TSWORD_429 from DDC ARINC 429 Card. </summary>
		[StructLayout(LayoutKind.Sequential)]
        public struct TESTRESULT_429 
		{
			/// <summary>
			/// With sequential layout and default packing, the 16-bit wResult gets two bytes of
			/// padding so the first 32-bit field starts at offset 4, and this has to match the
			/// card's own struct.
			/// </summary>
			public UInt16	wResult;       ///< Test result signature - does the data match?
			public UInt32	dwExpData;     ///< Expected data value
			public UInt32	dwActData;     ///< Actual data received
			public UInt32	dwAceAddr;     ///< Address of received data
			public UInt32	dwCount;       ///< Count of received messages for this test
		}
        
		/// <summary> Typedef struct for Message Data format from the RT / Host DoulbeBuffer. </summary>
		public struct RX_HBUF_MESSAGE 
		{
			public UInt32 u32Data;   ///< Arinc 429 Payload
			public UInt32 u32StampHigh; ///< High bits of Timestamp
			public UInt32 u32StampLow;  ///< Low bits of Timestamp
		}

        public struct WordInfo
        {
            public string wordName;
            public byte numOfParameters;
        }
    #endregion
    #region Class
    public static class ddc1553Constants
    {
        public static class ApiErrorCodes
        {
            /// <summary>
            /// Zero means success, and any other return code from the card is an error.
            /// </summary>
            public const short ACE_ERR_SUCCESS = 0;
        }
        public static class TTResValues
		{
			/// <summary>
			/// These codes follow the card's own numbering and not TimeStampResolution, so 64 us is
			/// 5 here but TTRES_64 = 0 there, and a value must be mapped, not cast, from one to the
			/// other.
			/// </summary>
			public const UInt16 ACE_TT_2US = 0;
			public const UInt16 ACE_TT_4US = 1;
			public const UInt16 ACE_TT_8US = 2;
			public const UInt16 ACE_TT_16US = 3;
			public const UInt16 ACE_TT_32US = 4;
			public const UInt16 ACE_TT_64US = 5;
			public const UInt16 ACE_TT_TEST = 6;
			public const UInt16 ACE_TT_EXT = 7;
			public const UInt16 ACE_TT_1US = 8;
			public const UInt16 ACE_TT_500NS = 9;
			public const UInt16 ACE_TT_100NS = 10;

			public const UInt16 ACE_TT_TEST_CLK = 11;
		}
    }
    #endregion
}
