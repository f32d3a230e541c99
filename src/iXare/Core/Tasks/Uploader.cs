/*
 * Serves pieces of shared files to other peers. Two maps are kept under separate locks: allPieces
 * tells where each piece hash lives on disk and is refilled from ShareManager callbacks, while
 * hotPieces holds pieces in memory, loaded from disk on a snippet request or handed over from a
 * finished download. The memory map is kept under the byte limit set through BufferSize by
 * evicting pieces by idle time, sooner once CanFree has marked them. TransferService calls into it
 * for each upload-related message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.SystemMessages;
using Dalrarel.Tools;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core.Tasks
{
    /// <summary>
    /// 用于管理上传文件块的类
    /// </summary>
    class Uploader : SharePublish.ISharePublishObserver
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="transSvs">TransferService引用</param>
        /// <param name="bufferMB">上传buffer大小，单位为MB</param>
        internal Uploader(TransferService transSvs, int bufferMB)
        {
            this.transferService = transSvs;
            this.BufferSize = bufferMB;
            SharePublish.ShareManager.TheShareManager.AddObserver(this);

            Uploader.TheUploader = this;
        }

        internal static Uploader TheUploader { get; private set; }

        #region SharePublish.ISharePublishObserver 成员

        public void OnShareEntityUpdated(List<SharePublish.ShareEntity> shares)
        {
            lock (this.allPieces)
            {
                foreach (SharePublish.ShareEntity eo in shares)
                {
                    int hashIndex = 0;
                    foreach (string pieceHash in eo.PiecesHash)
                    {
                        // Piece i starts at i × PieceLength, computed as long; the last piece is
                        // cut at the file end, so a 2.5 MB file with 1 MB pieces ends with a 0.5
                        // MB piece at 2 MB.
                        long start = (long)hashIndex * eo.PieceLength;
                        int length = eo.PieceLength;
                        if (start + length > eo.EntityInfo.Length)
                            length = (int)(eo.EntityInfo.Length - start);

                        // A hash known from a temporary download file is repointed to the shared
                        // file; an entry already pointing at a shared file is left alone, so the
                        // first share holding that piece keeps it.
                        if (this.allPieces.ContainsKey(pieceHash))
                        {
                            UploadPieceInfo piece = this.allPieces[pieceHash];
                            if (piece.IsTempFile)
                            {
                                piece.IsTempFile = false;
                                piece.Filename = eo.EntityInfo.FullName;
                                piece.Start = start;
                                piece.Length = length;
                            }
                        }
                        else
                        {
                            this.allPieces.Add(pieceHash,
                                new UploadPieceInfo
                                {
                                    Filename = eo.EntityInfo.FullName,
                                    PieceHash = pieceHash,
                                    Start = start,
                                    Length = length
                                });
                        }

                        hashIndex++;
                    }
                }
            }
        }

        public void OnReceivePublishChanged(List<SharePublish.PublishInformation> pubInfos)
        {
        }
        #endregion

        /// <summary>
        /// Hashes may be separated by commas or semicolons, and empty entries are skipped. One
        /// Ready MPieceStatus is sent for each hash held in memory or on disk, and true is returned
        /// if at least one was sent.
        /// </summary>
        internal bool HasSharePieces(Connection conn, string pieceHashs, int taskID)
        {
            if (string.IsNullOrEmpty(pieceHashs)) return false;

            string[] pieceHashArray = pieceHashs.Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            bool found = false;

            foreach (string pieceHash in pieceHashArray)
            {
                if (FindHotPiece(pieceHash) != null || FindUploadablePieceInfo(pieceHash) != null)
                {
                    MPieceStatus status = new MPieceStatus
                    {
                        PieceHash = pieceHash,
                        Status = PieceStatus.Ready,
                        TaskID = taskID
                    };

                    transferService.SendMessageOut(conn, status);
                    found = true;
                }
            }

            return found;
        }

        private UploadPieceInfo FindUploadablePieceInfo(string pieceHash)
        {
            lock (this.allPieces)
            {
                if (allPieces.ContainsKey(pieceHash))
                    return this.allPieces[pieceHash];
                return null;
            }
        }

        private Piece FindHotPiece(string pieceHash)
        {
            lock (this.hotPieces)
            {
                if (this.hotPieces.ContainsKey(pieceHash))
                    return this.hotPieces[pieceHash];
                return null;
            }
        }

        /// <summary>
        /// A piece already cached is ignored. Cleanup with a 60-second idle limit runs first, and
        /// the piece is cached only if the remaining bytes plus its length stay strictly below the
        /// limit; otherwise it is not kept.
        /// </summary>
        internal void PutReadyPiece(Piece piece)
        {
            if (FindHotPiece(piece.PieceHash) != null)
                return;

            int hotBytes = CleanFreeablePieces(60);
            if (hotBytes + piece.Length < this.bufferSize)
                lock (this.hotPieces)
                    this.hotPieces[piece.PieceHash] = piece;
        }

        /// <summary>
        /// Removes pieces idle more than twice idleSeconds, or idle more than idleSeconds once
        /// marked freeable, and returns the bytes still cached. With idleSeconds 60, a freeable
        /// piece unused for 61 seconds goes, while an unmarked one stays until 121. A full garbage
        /// collection is forced while the lock is held.
        /// </summary>
        int CleanFreeablePieces(int idleSeconds)
        {
            int remainingBytes = 0;

            lock (this.hotPieces)
            {
                List<Piece> freeablePieces = new List<Piece>();

                int tickSecond = GT.TickCountInSecond;
                foreach (Piece piece in this.hotPieces.Values)
                {
                    if ((tickSecond - piece.LastAccessTime > idleSeconds * 2) ||
                        (piece.IsFreeable && tickSecond - piece.LastAccessTime > idleSeconds))
                        freeablePieces.Add(piece);
                    else
                        remainingBytes += piece.Length;
                }

                foreach (Piece piece in freeablePieces)
                    this.hotPieces.Remove(piece.PieceHash);

                GC.Collect();
            }

            return remainingBytes;
        }

        /// <summary>
        /// Memory is checked first. Otherwise, if current usage plus the piece would exceed the
        /// limit, a cleanup with a 30-second idle limit is tried, and the load proceeds only if the
        /// result then stays strictly below the limit. Returns null when the piece is neither
        /// cached nor loadable.
        /// </summary>
        internal MSnippet GetSnippet(MRequestSnippet rsm, int tickSecond)
        {
            // 查找已缓冲的块
            Piece piece = FindHotPiece(rsm.PieceHash);
            if (piece == null)
            {
                // 查找已publish的块
                UploadPieceInfo pi = FindUploadablePieceInfo(rsm.PieceHash);
                if (pi != null)
                {
                    // 加载为piece
                    bool allowToLoad = false;
                    int hotBytes = this.UsedBufferSize;
                    if (hotBytes + pi.Length > this.bufferSize)
                    {
                        hotBytes = this.CleanFreeablePieces(30);
                        allowToLoad = hotBytes + pi.Length < this.bufferSize;
                    }
                    else
                        allowToLoad = true;

                    // 将piece纳入管理后才能避免并发时出现同样的piece同时加载错误
                    if (allowToLoad)
                    {
                        piece = PieceDiskIO.LoadPiece(pi);
                        if(piece != null)
                            lock (this.hotPieces)
                                this.hotPieces[piece.PieceHash] = piece;
                    }

                    IXareLog.Log(Module.TransferTasks, LogType.Hint,
                        string.Format("数据上传缓冲区大小: {0}字节", MathFormat.Format(this.UsedBufferSize)));
                }
            }

            if (piece == null) return null;

            // Refreshing the access time keeps a piece that is still being requested from being
            // evicted by CleanFreeablePieces.
            piece.LastAccessTime = tickSecond;

            // The snippet echoes the request's hash, task and piece IDs, and carries the requested
            // byte range from the piece.
            return new MSnippet
            {
                Start = rsm.Start,
                Data = piece.GetBytes(rsm.Start, rsm.Length),
                PieceHash = rsm.PieceHash,
                TaskID = rsm.TaskID,
                PieceID = rsm.PieceID
            };
        }

        /// <summary>
        /// Only flags the piece; removal waits for the next cleanup.
        /// </summary>
        internal void CanFree(string pieceHash)
        {
            Piece pieceFreeable = FindHotPiece(pieceHash);
            if (pieceFreeable != null)
            {
                pieceFreeable.IsFreeable = true;
            }
        }

        /// <summary>
        /// Recomputed on each read by summing cached piece lengths under the lock.
        /// </summary>
        internal int UsedBufferSize
        {
            get
            {
                int totalBytes = 0;
                lock (this.hotPieces)
                {
                    foreach (Piece piece in this.hotPieces.Values)
                        totalBytes += piece.Length;
                }

                return totalBytes;
            }
        }

        internal int BufferSize
        {
            get { return (int)(this.bufferSize / 1024 / 1024); }
            // Stored in bytes as a long after GT.EnsureRange with bounds 10 and 1024.
            set { this.bufferSize = GT.EnsureRange(value, 10, 1024) * 1024 * 1024; }
        }

        Dictionary<string, UploadPieceInfo> allPieces = new Dictionary<string, UploadPieceInfo>();
        Dictionary<string, Piece> hotPieces = new Dictionary<string, Piece>();
        TransferService transferService;

        long bufferSize = 10 * 1024 * 1024;
    }
}
