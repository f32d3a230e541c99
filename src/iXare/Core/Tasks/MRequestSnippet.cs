/*
 * Data-transfer request for Length bytes from offset Start within a piece. Piece.GetNextSnippet
 * builds these with Start a multiple of 1024 and Length 1024, tagged with TaskID, PieceHash and
 * PieceID.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.Tasks
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MRequestSnippet : Message
    {
        public MRequestSnippet()
        {
            ID = MessageID.DT_REQUEST_SNIPPET;
            Channel = Channel.DataTransfer;
        }

        public string PieceHash { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }

        public int TaskID { get; set; }

        public int PieceID { get; set; }
    }
}
