/*
 * Moves pieces between disk and memory. LoadPiece reads the range described by an UploadPieceInfo
 * and returns it as a ready Piece only if its hash still matches. SavePiece writes a Piece's bytes
 * at a given file offset.
 */
using System.Text;
using System.IO;
using Dalrarel.iXare.Tools;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.Tasks
{
    class PieceDiskIO
    {
        #region 磁盘读写

        internal PieceDiskIO()
        {

        }

        internal static Piece LoadPiece(FileStream fStream, long start, int length)
        {
            return null;
        }

        internal static Piece LoadPiece(UploadPieceInfo upi)
        {
            try
            {
                // FileShare.ReadWrite lets the read proceed while other handles have the file open
                // for writing.
                using (FileStream fs = new FileStream(upi.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Position = upi.Start;
                    byte[] bytes = new byte[upi.Length];
                    fs.Read(bytes, 0, bytes.Length);
                    string pieceHash = Dalrarel.iXare.Tools.Hash.ComputePieceHash(bytes);
                    // Stale file contents give null, as does any exception, so callers cannot tell
                    // the two apart.
                    if (pieceHash != upi.PieceHash)
                    {
                        // 失效数据
                        return null;
                    }
                    return new Piece(pieceHash, bytes);
                }
            }
            catch
            {
                return null;
            }
        }

        internal static void SavePiece(Piece piece, string filename, long start)
        {
            // OpenOrCreate keeps existing content without truncating; writing beyond the end
            // extends the file. Exceptions are not caught here.
            using (FileStream fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write))
            {
                fs.Position = start;
                byte[] bytes = piece.GetBytes();
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        #endregion
    }
}
