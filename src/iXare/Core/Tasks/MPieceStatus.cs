/*
 * Data-transfer message reporting a PieceStatus for the piece named by PieceHash within the task
 * given by TaskID.
 */
using System;
using Dalrarel.iXare.Core.Messages;
using System.Reflection;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class MPieceStatus : Message
    {
        public MPieceStatus()
        {
            ID = MessageID.DT_PIECE_STATUS;
            Channel = Channel.DataTransfer;
        }

        public int TaskID { get; set; }

        public string PieceHash { get; set; }

        public PieceStatus Status { get; set; }
    }
}
