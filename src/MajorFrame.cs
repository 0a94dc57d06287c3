using System;
using System.Collections.Generic;

namespace arinc_1553_CSharpGUI
{
    /// <summary>
    /// A minor frame of a "Frames" sheet: the messages it sends, in order.
    /// </summary>
    public class MinorFrame
    {
        public string name;
        public List<Msg1553> msgs = new List<Msg1553>();
    }

    /// <summary>
    /// Everything one 1553 channel sends: its messages, its minor frames in order, the retry type
    /// and the minor frame period in ms from the "General" sheet.
    /// </summary>
    public class MajorFrame
    {
        public string retryType;
        public ushort minorFramePeriod;
        public List<Msg1553> msgs = new List<Msg1553>();
        public List<MinorFrame> minorFrames = new List<MinorFrame>();

        /// <summary>
        /// Finds a message of this channel by its exact name. On a miss, msg is set to null.
        /// </summary>
        public bool FindMessageInList(string name, ref Msg1553 msg)
        {
            foreach (Msg1553 pMsg in msgs)
            {
                if (pMsg.name == name)
                {
                    msg = pMsg;
                    return true;
                }
            }
            msg = null;
            return false;
        }
    }
}
