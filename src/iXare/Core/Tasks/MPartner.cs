/*
 * Data-transfer partner message. It copies an MSwap's peer identity, ports and PeersInformation,
 * and adds the FileHash of the file concerned.
 */
using System;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.ActivePeers;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MPartner : MSwap
    {
        public MPartner()
        {
            ID = MessageID.DT_PARTNER;
            Channel = Channel.DataTransfer;
        }

        public MPartner(string fileHash, MSwap msg)
            : this()
        {
            // Sets the same ID and Channel that this() already set; FileHash is assigned only
            // here, since its setter is private.
            ID = MessageID.DT_PARTNER;
            Channel = Channel.DataTransfer;
            FileHash = fileHash;
            PeerID = msg.PeerID;
            PeerName = msg.PeerName;
            CustomName = msg.CustomName;
            UDPPort = msg.UDPPort;
            TCPPort = msg.TCPPort;
            PeersInformation = msg.PeersInformation;
        }

        public string FileHash { get; private set; }
    }
}
