/*
 * Data-transfer message naming a task by TaskID and carrying piece hash text in the single string
 * PieceHashs.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MCheckPiece : Message
    {
        public MCheckPiece()
        {
            ID = MessageID.DT_CHECK_PIECE;
            Channel = Channel.DataTransfer;
        }

        public string PieceHashs { get; set; }

        public int TaskID { get; set; }
    }
}
