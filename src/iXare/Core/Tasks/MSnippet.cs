/*
 * Data-transfer reply carrying Data for a piece from offset Start, with the same tags as
 * MRequestSnippet; Start and Data fit Piece.PutBytes(bytes, startPoint).
 */
using System;
using Dalrarel.iXare.Core.Messages;
using System.Reflection;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class MSnippet : Message
    {
        public MSnippet()
        {
            ID = MessageID.DT_SNIPPET;
            Channel = Channel.DataTransfer;
        }

        public int Start { get; set; }

        public byte[] Data { get; set; }

        public string PieceHash { get; set; }

        public int TaskID { get; set; }

        public int PieceID { get; set; }
    }
}
