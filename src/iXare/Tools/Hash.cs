/*
 * Computes SHA-256 digests for files, pieces and byte ranges, passes them through GT.BytesToHex,
 * and forms publish IDs from a file hash and piece length.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Dalrarel.Tools;
using System.IO;

namespace Dalrarel.iXare.Tools
{
    /// <summary>
    /// 散列计算类
    /// </summary>
    class Hash
    {
        /// <summary>
        /// 计算文件摘要
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="pieceLen"></param>
        /// <param name="pieceHashs"></param>
        /// <returns></returns>
        internal static string CalculateHash(FileStream fs, int pieceLen, List<string> pieceHashs)
        {
            // One pass feeds each chunk both to a per-piece hash and to a running whole-file hash;
            // piece hashes are appended to pieceHashs in order, and the whole-file digest is
            // returned.
            SHA256Managed sha256 = new SHA256Managed();
            SHA256Managed sha256Piece = new SHA256Managed();

            byte[] pieceData = new byte[pieceLen];
            int nRead;

            while (true)
            {
                nRead = fs.Read(pieceData, 0, pieceLen);
                // A zero-byte read ends the loop, so an empty file adds no piece hashes.
                if (nRead == 0) break;

                // sha256Piece is reused; ComputeHash starts fresh on each call.
                pieceHashs.Add(ComputePieceHash(sha256Piece, pieceData, 0, nRead));
                sha256.TransformBlock(pieceData, 0, nRead, null, 0);
            }

            // The empty final block closes the running hash so its Hash property can be read.
            sha256.TransformFinalBlock(pieceData, 0, 0);

            return GT.BytesToHex(sha256.Hash);
        }

        /// <summary>
        /// 计算数据块摘要
        /// </summary>
        /// <param name="piece">数据块</param>
        internal static string ComputePieceHash(byte[] piece)
        {
            return ComputePieceHash(new SHA256Managed(), piece, 0, piece.Length);
        }

        /// <summary>
        /// 计算数据块摘要
        /// </summary>
        /// <param name="piece">数据块</param>
        internal static string ComputePieceHash(byte[] piece, int start, int len)
        {
            return ComputePieceHash(new SHA256Managed(), piece, start, len);
        }

        /// <summary>
        /// 计算数据块摘要
        /// </summary>
        /// <param name="piece">数据块</param>
        private static string ComputePieceHash(SHA256Managed sha256, byte[] piece, int start, int len)
        {
            // Null or zero-length arrays give null; the check is on the whole array, not on len.
            if (piece == null || piece.Length == 0) return null;

            byte[] pieceHash = sha256.ComputeHash(piece, start, len);

            return GT.BytesToHex(pieceHash);
        }

        /// <summary>
        /// 计算散列值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static string CalculateHash(byte[] data)
        {
            return CalculateHash(data, 0, data.Length);
        }

        internal static string CalculateHash(byte[] data, int start, int length)
        {
            return GT.BytesToHex(new SHA256Managed().ComputeHash(data, start, length));
        }

        /// <summary>
        /// 获取发布ID
        /// </summary>
        /// <param name="fileHash"></param>
        /// <param name="pieceLen"></param>
        /// <returns></returns>
        internal static string GetPublishID(string fileHash, int pieceLen)
        {
            // Piece length is given in whole MB by integer division: a 4194304-byte piece yields
            // the file hash followed by .4, and anything under 1 MB yields .0.
            return string.Format("{0}.{1}", fileHash, pieceLen / 1024 / 1024);
        }
    }
}
