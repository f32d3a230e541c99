/*
 * Data-transfer message with ID DT_UNLOAD_PIECE naming one piece by its PieceHash.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MUnloadPiece : Message
    {
        public MUnloadPiece()
        {
            ID = MessageID.DT_UNLOAD_PIECE;
            Channel = Channel.DataTransfer;
        }

        public string PieceHash { get; set; }
    }
}
