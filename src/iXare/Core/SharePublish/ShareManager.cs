/*
 * Keeps the files this instance shares and the publishes received from peers, and tells observers
 * when either list changes. Files are taken from, or copied into, one share folder and hashed by
 * StreamSHA, which reports back through HashCompleted; only then does a file join the shared list.
 * Peer requests in ProcessGet and ProcessSearch are answered with MPublish messages sent through
 * the SharePublisher. OnReceivePublish merges incoming adverts by publish ID. Each list has its
 * own lock, and observers get copies taken before notification.
 */
namespace Dalrarel.iXare.Core.SharePublish
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Dalrarel.iXare.Core.ActivePeers;
    using Dalrarel.iXare.Core.Tasks;
    using Dalrarel.iXare.Tools;
    using Dalrarel.Tools;

    class ShareManager : IHashCompleteNotify
    {
        #region variables
        private SharePublisher sharePublisher;
        private string         shareFolder;
        /// <summary>
        /// Holds only files whose hashing finished, at most one per FileHash.
        /// </summary>
        private List<ShareEntity> myShared = new List<ShareEntity>();
        private List<ISharePublishObserver> observers = new List<ISharePublishObserver>();
        /// <summary>
        /// Received publishes keyed by publish ID; each value collects all the peers offering that
        /// file.
        /// </summary>
        private Dictionary<string, PublishInformation> incommingShared = new Dictionary<string, PublishInformation>();
        #endregion

        #region ctor
        internal ShareManager(SharePublisher sp, string shareFolder)
        {
            this.sharePublisher = sp;

            // A null or empty folder throws. Whitespace and trailing slashes are trimmed, e.g.
            // "C:\Share\ " becomes "C:\Share", so the prefix test in InShareFolder compares like
            // with like.
            if (string.IsNullOrEmpty(shareFolder))
                throw new ArgumentException("Invalid share folder");

            shareFolder = shareFolder.Trim().TrimEnd("\\/".ToCharArray());
            if (!Directory.Exists(shareFolder))
                Directory.CreateDirectory(shareFolder);
            this.shareFolder = shareFolder;

            // Existing files are queued for hashing here, before TheShareManager is set, and their
            // completion calls come back to this instance.
            AddShareFolder(shareFolder);

            TheShareManager = this;
        }
        #endregion

        #region worker
        internal void AddObserver(ISharePublishObserver observer)
        {
            // Notifies every observer, not only the new one, so the new observer gets the current
            // shared list at once; the nested lock is reentrant for the same thread.
            lock (observers)
            {
                observers.Add(observer);
                ReportSharedChanged();
            }
        }

        private void ReportSharedChanged()
        {
            // The copy is taken before observers are locked, so observers never receive myShared
            // itself.
            List<ShareEntity> shared = this.CloneShareEntities();
            lock (observers)
            {
                foreach (ISharePublishObserver observer in observers)
                    observer.OnShareEntityUpdated(shared);
            }
        }

        internal int Search(SearchPoint point, string keywords, string fileTypes)
        {
            return this.sharePublisher.Search(new MSearch()
            {
                Point = point,
                KeyWords = keywords,
                FileType = fileTypes
            });
        }

        private bool InShareFolder(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            // Case-insensitive prefix test against the trimmed share folder path.
            return filename.ToUpper().StartsWith(this.shareFolder.ToUpper());
        }

        internal bool AddShareFile(string sourceShareFile)
        {
            bool existed;
            return this.AddShareFile(sourceShareFile, out existed);
        }

        /// <summary>
        /// Returns false for empty names, the temp extension, missing files and files over
        /// MAX_SHARE_FILE_SIZE. A true result only means hashing has started: the file enters
        /// myShared later through HashCompleted, and not at all if an entry with the same hash is
        /// already there.
        /// </summary>
        internal bool AddShareFile(string sourceShareFile, out bool fileExisted)
        {
            fileExisted = false;
            if (string.IsNullOrEmpty(sourceShareFile))
                return false;

            string ext = Path.GetExtension(sourceShareFile);
            if (ext !=null && ext.ToUpper() == Constants.TEMP_FILE_EXTENSION)
                return false;

            FileInfo fi = new FileInfo(sourceShareFile);

            if (!fi.Exists || fi.Length > Constants.MAX_SHARE_FILE_SIZE)
                return false;

            //如果不在共享目录下，先复制到共享目录
            string shareFile = sourceShareFile;
            // fileExisted tells the caller that a name clash in the share folder, not a bad file,
            // caused the false result.
            if (!InShareFolder(sourceShareFile))
            {
                //拷贝到共享文件夹下,如果仅仅是文件名相中的不拷贝（因为名字重名时内容可能不一样）
                shareFile = Path.Combine(this.shareFolder, fi.Name);
                if (File.Exists(shareFile))
                {
                    fileExisted = true;
                    return false;
                }
                fi.CopyTo(shareFile, false);
            }

            ShareEntity shareEntity = new ShareEntity(shareFile);
            // This instance is passed as the notify target, so the hashing ends in HashCompleted.
            new StreamSHA(shareEntity, true, this);
            return true;
        }

        internal int AddShareFolder(string folder)
        {
            int added = 0;

            if (Directory.Exists(folder))
            {
                // Directory.GetFiles returns only the top level, so subfolders are not shared; the
                // count is the number of files whose hashing started.
                string[] files = Directory.GetFiles(folder);
                foreach (string f in files)
                {
                    added += this.AddShareFile(f) ? 1 : 0;
                }
            }

            return added;
        }


        public void HashCompleted(ShareEntity shareEntity)
        {
            lock (myShared)
            {
                // Duplicate hashes are dropped without notification, so observers hear only about
                // real additions.
                foreach (ShareEntity s in myShared)
                    if (shareEntity.FileHash == s.FileHash)
                        return;

                myShared.Add(shareEntity);
            }

            ReportSharedChanged();
        }

        internal List<ShareEntity> CloneShareEntities()
        {
            List<ShareEntity> copy = new List<ShareEntity>();
            lock (myShared)
            {
                copy.AddRange(myShared);
            }

            return copy;
        }

        internal void ProcessGet(MGetPublish gpm)
        {
            if (gpm == null)
                return;

            List<MPublish> publishs = new List<MPublish>();

            // A year after 1999 marks the date as set, and a default DateTime (year 1) skips this
            // part; otherwise every entity written later than PublishTime is offered.
            DateTime time = gpm.PublishTime;
            if (time.Year > 1999)
            {
                lock (myShared)
                {
                    foreach (ShareEntity s in myShared)
                    {
                        {
                            if (s.EntityInfo.LastWriteTimeUtc > gpm.PublishTime)
                                publishs.Add(CreatePublishMessage(PublishType.LatestPublished, s));
                        }
                    }
                }
            }

            {
                time = gpm.TransferStartTime;
                if (time.Year > 1999)
                {
                    // Here the date only turns the part on: every task from the transfer service
                    // is offered as HotShared, whatever its start time.
                    List<Task> tasks = TransferService.TheTransferService.CopyTasks();
                    foreach (Task task in tasks)
                    {
                        publishs.Add(CreatePublishMessage(PublishType.HotShared, task));
                    }
                }


                // Messages without piece hashes are not sent, including the null that
                // CreatePublishMessage returns for an unhashed entity.
                foreach (MPublish msg in publishs)
                {
                    if (msg != null && msg.PiecesHash != null && msg.PiecesHash.Length > 0)
                       this.sharePublisher.SendMessageOut(gpm.Connection, msg);
                }
            }
        }

        internal void ProcessSearch(MSearch sMsg)
        {
            List<ShareEntity> founds = new List<ShareEntity>();
            KeywordsScanner searchFor = new KeywordsScanner(sMsg.KeyWords);
            lock (myShared)
            {
                foreach (ShareEntity f in myShared)
                {
                    // The else-if chain adds each entity once even when several points match. The
                    // Description point is matched against Keywords, and the Comments point
                    // against Comments. Example: Point = Name|Comments finds a file whose name or
                    // comments match.
                    if ((sMsg.Point & SearchPoint.Name) == SearchPoint.Name && searchFor.IsMatch(f.EntityInfo.Name))
                        founds.Add(f);
                    else if ((sMsg.Point & SearchPoint.Description) == SearchPoint.Description && searchFor.IsMatch(f.Keywords))
                        founds.Add(f);
                    else if ((sMsg.Point & SearchPoint.Comments) == SearchPoint.Comments && searchFor.IsMatch(f.Comments))
                        founds.Add(f);
                }
            }

            // Replies go back on the connection the search arrived on.
            foreach (ShareEntity se in founds)
            {
                if (se.PiecesHash != null && se.PiecesHash.Length > 0)
                    this.sharePublisher.SendMessageOut(sMsg.Connection, CreatePublishMessage(PublishType.SearchResult, se));
            }
        }

        private MPublish CreatePublishMessage(PublishType pType, ShareEntity shareEntity)
        {
            // Returns null for an entity without piece hashes, and callers filter those out; file
            // times are sent in UTC.
            if (shareEntity.PiecesHash == null || shareEntity.PiecesHash.Length == 0)
                return null;

            Dalrarel.Tools.MPeer me = ActivePeerService.TheActivePeerService.MyPeerInfo;
            return new MPublish()
            {
                Type = pType,

                Name = shareEntity.EntityInfo.Name,
                FileHash = shareEntity.FileHash,
                PiecesHash = shareEntity.PiecesHash,
                Size = shareEntity.EntityInfo.Length,
                PieceLength = shareEntity.PieceLength,
                CreationTime = shareEntity.EntityInfo.CreationTimeUtc,
                LastAccessTime = shareEntity.EntityInfo.LastAccessTimeUtc,
                WriteTime = shareEntity.EntityInfo.LastWriteTimeUtc,
                Keywords = shareEntity.Keywords,
                Description = shareEntity.Comments,

                PeerID = me.InstanceID,
                PeerUDP = me.ServicePort,
                PeerTCP = me.ExtServicePort
            };
        }

        /// <summary>
        /// Built from transfer task data, with empty keywords and description, and never null.
        /// </summary>
        private MPublish CreatePublishMessage(PublishType pType, Task task)
        {
            Dalrarel.Tools.MPeer me = ActivePeerService.TheActivePeerService.MyPeerInfo;
            return new MPublish()
            {
                Type = pType,

                Name = task.FileName,
                FileHash = task.FileHash,
                PiecesHash = task.GetPiecesHash(),
                Size = task.FileSize,
                PieceLength = task.PieceSize,
                CreationTime = task.CreateTime,
                LastAccessTime = task.AccessTime,
                WriteTime = task.WriteTime,
                Keywords = string.Empty,
                Description = string.Empty,
                PeerID = me.InstanceID,
                PeerUDP = me.ServicePort,
                PeerTCP = me.ExtServicePort
            };
        }

        /// <summary>
        /// Returns the first entity with an equal FileHash, or null.
        /// </summary>
        internal ShareEntity FindShareByHash(string fileHash)
        {
            lock (myShared)
            {
                foreach (ShareEntity se in myShared)
                    if (se.FileHash == fileHash)
                        return se;
            }

            return null;
        }

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        internal static ShareManager TheShareManager{ get; private set;}

        #endregion

        #region incomming tasks
        /// <summary>
        /// 处理接收到的PUBLISH消息
        /// </summary>
        internal void OnReceivePublish(MPublish pmsg)
        {
            // The publish ID combines FileHash and PieceLength, so the same file split into
            // different piece lengths is kept as separate entries.
            string publishID = Dalrarel.iXare.Tools.Hash.GetPublishID(pmsg.FileHash, pmsg.PieceLength);
            PeerInfo pinfo = new PeerInfo(pmsg.PeerID) 
            {   
                PeerName = string.Empty, 
                CustomName = string.Empty, 
                IP = pmsg.PeerIP, 
                UDPPort = pmsg.PeerUDP, 
                TCPPort = pmsg.PeerTCP 
            };

            // For a known ID, only the type flags and the peer list change; apart from Type, the
            // stored MPublish stays the first one received.
            PublishInformation pi = this.FindPublishInformation(publishID);
            if (pi != null)
            {
                pi.AddType(pmsg.Type);
                pi.AddPeerInfo(pinfo);
            }
            else
            {
                lock (incommingShared)
                {
                    incommingShared.Add(publishID, new PublishInformation(pinfo, pmsg));
                }
            }

            NotifyReceivedSharedChanged();
        }

        private void NotifyReceivedSharedChanged()
        {
            List<PublishInformation> publishs = CopyIncomming();
            lock (observers)
            {
                foreach (ISharePublishObserver observer in observers)
                    observer.OnReceivePublishChanged(publishs);
            }
        }

        internal void RemovePublish(string publishID)
        {
            // Observers are notified only when an entry was actually removed.
            PublishInformation pi = this.FindPublishInformation(publishID);
            if (pi != null)
            {
                lock (incommingShared)
                {
                    incommingShared.Remove(publishID);
                }

                this.NotifyReceivedSharedChanged();
            }
        }

        internal void ClearPublish(PublishType type)
        {
            // Type must equal the given value exactly, so an entry whose flags were merged, e.g.
            // SearchResult with HotShared, survives ClearPublish(SearchResult). Observers are
            // notified even when nothing is removed.
            List<PublishInformation> copy = CopyIncomming();
            lock (incommingShared)
            {
                foreach (PublishInformation pi in copy)
                    if (pi.Type == type)
                        incommingShared.Remove(pi.PublishID);
            }
            this.NotifyReceivedSharedChanged();
        }

        private List<PublishInformation> CopyIncomming()
        {
            List<PublishInformation> copy = new List<PublishInformation>();
            lock (incommingShared)
            {
                copy.AddRange(this.incommingShared.Values);
            }
            return copy;
        }

        internal PublishInformation FindPublishInformation(string publishID)
        {
            lock (incommingShared)
            {
                if (incommingShared.ContainsKey(publishID))
                    return incommingShared[publishID];
                else
                    return null;
            }
        }

        /// <summary>
        /// True only if the publish is known and TransferService.AddNewTask returns a positive
        /// value.
        /// </summary>
        internal bool StartDownload(string publishID)
        {
            //根据publishid找到对应的PublishInfomation的消息
            PublishInformation pi = this.FindPublishInformation(publishID);

            //使用消息构造一个Task,启动传输吧
            return pi != null && TransferService.TheTransferService.AddNewTask(pi) > 0;
        }
        #endregion incomming tasks

        #region save and load
        private void LoadIncomming()
        {

        }

        internal void SaveIncomming()
        {

        }
        #endregion
    }
}
