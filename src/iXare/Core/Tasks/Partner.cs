/*
 * Tracks one remote Peer and the piece IDs added as ready for it, so a download can choose a piece
 * this partner has that is still empty locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrarel.iXare.Core.Tasks
{
    class Partner
    {
        Peer peer;
        List<int> readyPieces = new List<int>();

        internal Partner(Peer peer)
        {
            this.peer = peer;
        }

        internal void AddReadyPiece(int pieceID)
        {
            lock (readyPieces)
            {
                // Newest IDs go to the front and duplicates are ignored, so lookups favour the
                // latest additions.
                if (!readyPieces.Contains(pieceID)) readyPieces.Insert(0, pieceID);
            }
        }

        internal int GetNextDownloadPiece(List<int> emptyPieces)
        {
            lock (readyPieces)
            {
                // Returns the newest ready ID also in emptyPieces, or -1 if none; emptyPieces is
                // read without a lock.
                foreach (var pieceID in readyPieces)
                    if (emptyPieces.Contains(pieceID)) return pieceID;
            }
            return -1;
        }

        internal Peer Peer { get { return peer; } }
    }
}
