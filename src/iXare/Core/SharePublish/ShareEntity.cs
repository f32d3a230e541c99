/*
 * Represents a local file offered for sharing. The piece length is fixed from the file size at
 * construction. FileHash and PiecesHash stay null until hashing finishes: StreamSHA computes them,
 * either directly or on its own thread, and stores them through UpdateSHA(sha, segmentsSHA).
 * Keywords and Comments are free text set by the caller.
 */
using System.IO;
using Dalrarel.Tools;

namespace Dalrarel.iXare.Core.SharePublish
{
    class ShareEntity
    {
        FileInfo fileInfo;

        internal ShareEntity(string filename)
        {
            // Only this overload checks for the file; with the FileInfo overload a missing file
            // makes FileInfo.Length throw instead.
            if (!File.Exists(filename)) throw new FileNotFoundException("File '" + filename + "' not found.");
            fileInfo = new FileInfo(filename);
            PieceLength = GetFilePieceLength(fileInfo.Length);
        }

        internal ShareEntity(FileInfo fileinfo)
        {
            fileInfo = fileinfo;
            PieceLength = GetFilePieceLength(fileInfo.Length);
        }

        internal void UpdateSHA(bool asynchronize)
        {
            // true starts a sequenced background StreamSHA and returns at once, so FileHash is
            // still unset on return; false hashes on the calling thread.
            if (asynchronize) new StreamSHA(this, true);
            else StreamSHA.CalculateHash(this);
        }

        internal void UpdateSHA(string sha, string[] segmentsSHA)
        {
            FileHash = sha;
            PiecesHash = segmentsSHA;
        }
        /// <summary>
        /// 计算单块文件的大小
        /// </summary>
        /// <param name="fileSize"></param>
        /// <returns></returns>
        internal static int GetFilePieceLength(long fileSize)
        {
            // fileSize / 1024 / 1024 / 1000 counts whole units of 1000 MiB, e.g. 5,242,880,000
            // bytes is 5000 MiB and gives 5. That count passes through GT.EnsureRange with bounds
            // 1 and 16, and the result is scaled by 1024*1024 into bytes.
            return (int)(GT.EnsureRange(fileSize / 1024 / 1024 / 1000, 1L, 16L) * 1024 * 1024);
        }

        internal FileInfo EntityInfo { get { return fileInfo; } }

        internal int PieceLength { get; private set; }

        internal string FileHash { get; private set; }

        internal string[] PiecesHash { get; private set; }

        internal string Keywords { get; set; }

        internal string Comments { get; set; }
    }
}
