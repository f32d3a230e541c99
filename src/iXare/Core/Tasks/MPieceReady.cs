/*
 * Data-transfer message with ID DT_PIECE_READY and no fields of its own beyond the Message base.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MPieceReady : Message
    {
        public MPieceReady()
        {
            ID = MessageID.DT_PIECE_READY;
            Channel = Channel.DataTransfer;
        }
    }
}
