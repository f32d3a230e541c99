/*
 * Carries one UDP message: a byte payload plus header values such as type, ID, peer ID and the
 * sending and receiving endpoints, all settable after construction.
 */
using System.Net;

namespace Dalrarel.Tools.MagicUDP
{
    class UdpMessage
    {
        byte[] messageLoad;
        /// <summary>
        /// The message-ID constructors default to ID 0 and UserData, while the payload constructors
        /// leave MessageType at its enum default.
        /// </summary>
        internal UdpMessage() : this(0, MessageType.UserData) { }
        internal UdpMessage( int messageID) : this(messageID, MessageType.UserData) { }
        internal UdpMessage(int messageID, MessageType mType )
        {
            this.MessageID = messageID;
            this.MessageType = mType;
        }
        internal UdpMessage(byte[] load) : this(load, null){ }
        internal UdpMessage(byte[] load, IPEndPoint toPoint)
        {
            this.PutLoad(load);
            this.MessageID = 0;
            this.ToPoint = toPoint;
        }

        internal void PutLoad(byte[] load)
        {
            // Stores the caller's array reference, so later changes to that array show through
            // GetLoad.
            this.messageLoad = load;
        }

        internal byte[] GetLoad()
        {
            return messageLoad;
        }

        internal int LoadLength { 
            get
            {
                // A null payload counts as length 0.
                if (messageLoad != null)
                {
                    return messageLoad.Length;
                }
                else
                {
                    return 0;
                }
            }
        }

        #region properties

        internal MessageType MessageType { get; set; }
        internal IPEndPoint FromPoint { get; set; }
        internal IPEndPoint ToPoint { get; set; }
        internal string PeerID { get; set; }
        internal int MessageID { get; set; }
        internal int Master { get; set; }
        internal int Extend { get; set; }
        #endregion properties
    }
}
