/*
 * Holds one piece of a file in memory, split into 1 KB snippets that track download state. A
 * downloading piece starts empty. GetNextSnippet hands out requests for missing snippets, and
 * PutBytes stores the replies. Once every snippet is in, PutBytes checks the buffer against
 * PieceHash and starts over on a mismatch. A piece built from existing bytes starts fully ready
 * and is served through GetBytes.
 */
using System;
using System.Linq;
using Dalrarel.Tools;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core.Tasks
{
    class Piece
    {
        internal readonly int TaskID;
        internal readonly string PieceHash;
        internal readonly int PieceID;
        internal readonly int DownloadStartTime;

        const int SNIPPET_SIZE = 1024;//1KB
        /// <summary>
        /// Each snippetStatus entry is SNIPPET_STATUS_EMPTY (0), SNIPPET_STATUS_READY (-1), or
        /// otherwise the GT.TickCountInSecond value when it was last requested.
        /// </summary>
        const int SNIPPET_STATUS_EMPTY = 0;
        const int SNIPPET_STATUS_READY = -1;

        byte[] data;
        int[] snippetStatus;

        internal Piece(int taskID, string pieceHash, int pieceID, int length)
        {
            TaskID = taskID;
            PieceHash = pieceHash;
            PieceID = pieceID;
            if (length < 1) throw new ArgumentOutOfRangeException("Length");

            data = new byte[length];
            SetSnippetFlag(false);
            DownloadStartTime = GT.TickCountInSecond;
        }

        /// <summary>
        /// Wraps existing bytes for serving: every snippet is marked ready, PieceID is 0 and TaskID
        /// keeps its default 0.
        /// </summary>
        internal Piece(string pieceHash, byte[] data)
        {
            PieceHash = pieceHash;
            PieceID = 0;
            if (data == null) throw new ArgumentNullException();
            this.data = data;
            SetSnippetFlag(true);
        }

        private void SetSnippetFlag(bool ready)
        {
            // One status entry per SNIPPET_SIZE block; PutBytes and GetNextSnippet index it by
            // offset / SNIPPET_SIZE.
            int size = GT.EnlargeToScaleOf(Length, SNIPPET_SIZE) / SNIPPET_SIZE;
            snippetStatus = new int[size];
            for (int i = 0; i < size; i++)
            {
                snippetStatus[i] = ready ? SNIPPET_STATUS_READY : SNIPPET_STATUS_EMPTY;
            }
        }

        internal MRequestSnippet GetNextSnippet()
        {
            int now = GT.TickCountInSecond;

            int total = snippetStatus.Length;

            lock (snippetStatus)
            {
                for (int i = 0; i < total; i++)
                {
                    int status = snippetStatus[i];
                    // A snippet that is not ready is handed out again once more than 20 ticks have
                    // passed since its stored request time. Empty holds 0, so it qualifies once
                    // now exceeds 20. Null means every snippet is ready or recently requested.
                    if (status != SNIPPET_STATUS_READY && now - status > 20)
                    {
                        snippetStatus[i] = now;
                        return new MRequestSnippet()
                        {
                            PieceHash = PieceHash,
                            Start = i * SNIPPET_SIZE,
                            Length = SNIPPET_SIZE,
                            TaskID = TaskID,
                            PieceID = PieceID
                        };
                    }
                }
            }

            return null;
        }

        internal void Suspend()
        {

        }

        internal bool PutBytes(byte[] bytes, int startPoint)
        {
            if (bytes == null) return false;
            if (startPoint < 0 || startPoint > Length) return false;
            int len = bytes.Length;
            // Bytes past the end are cut off. With Length 2500, 1024 bytes at startPoint 2048
            // become 452, and the loop below marks snippet 2048 / 1024 = 2 ready.
            if (len > Length - startPoint) len = Length - startPoint;

            // Counts every accepted byte, repeats included, capped at Length.
            ReceivedBytes = Math.Min(Length, ReceivedBytes + len);

            Array.Copy(bytes, 0, data, startPoint, len);

            // Marks the snippet under each 1 KB step from startPoint, so aligned writes mark
            // exactly the snippets they fill.
            for (int i = 0; i < len; i += SNIPPET_SIZE) snippetStatus[(startPoint + i) / SNIPPET_SIZE] = SNIPPET_STATUS_READY;

            foreach (int b in snippetStatus)
            {
                if (b != SNIPPET_STATUS_READY) return false;
            }

            string pieceHash = Dalrarel.iXare.Tools.Hash.ComputePieceHash(data);
            // On a mismatch every snippet goes back to empty, so the whole piece is requested
            // again. PutBytes returns true only when all snippets are in and the hash matches.
            if (pieceHash != PieceHash)
            {
                for (int i = 0; i < snippetStatus.Length; i++) snippetStatus[i] = SNIPPET_STATUS_EMPTY;
                ReceivedBytes = 0;
                return false;
            }
            else
            {
                return true;
            }
        }

        internal byte[] GetBytes()
        {
            // Returns the backing array itself, so changes by the caller change the piece.
            return data;
        }

        internal byte[] GetBytes(int start, int len)
        {
            // A start out of range or a negative len yields an empty array; a len running past the
            // end is trimmed.
            if (start < 0 || start > Length || len < 0) return new byte[0];
            if (len > Length - start) len = Length - start;
            byte[] bytes = new byte[len];
            Array.Copy(data, start, bytes, 0, len);
            return bytes;
        }

        internal int LastAccessTime { get; set; }

        internal int Length { get { return data.Length; } }

        internal int ReceivedBytes { get; private set; }

        internal bool IsFreeable { get; set; }
    }
}
