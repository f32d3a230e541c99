/*
 * Serializable message with ID SYS_Initizlize. It carries a peer ID, UDP and TCP port numbers, an
 * application version string, and ProtocolVersion and CompatiblePV numbers. It also has three
 * general Tag fields of string, int and long type.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.SystemMessages
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MInitialize : Message
    {
        public MInitialize()
        {
            ID = MessageID.SYS_Initizlize;
        }

        public string PeerID { get; set; }

        public int UDPPort { get; set; }

        public int TCPPort { get; set; }

        public string ApplicationVersion { get; set; }

        public int ProtocolVersion { get; set; }

        public int CompatiblePV { get; set; }

        public string Tag { get; set; }

        public int Tag1 { get; set; }

        public long Tag2 { get; set; }
    }
}
