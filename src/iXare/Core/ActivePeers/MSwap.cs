/*
 * A serializable peer-swap message. It carries the sender's ID, names and ports, a hop count and
 * PeersInformation holding encoded peer entries; the constructor fixes the ID and channel.
 */
using System;

namespace Dalrarel.iXare.Core.ActivePeers
{
    /// <summary>
    /// 节点交换消息
    /// </summary>
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MSwap : Messages.Message
    {
        public byte   Hops;
        public string PeerID;
        public string PeerName;
        public string CustomName;
        public int    UDPPort;
        public int    TCPPort;
        public string PeersInformation;

        public MSwap()
        {
            base.ID = MessageID.PI_PEER_SWAP;
            base.Channel = Channel.ActivePeerManager;
        }
    }
}
