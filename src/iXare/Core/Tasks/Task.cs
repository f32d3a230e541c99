/*
 * Tracks one file download as a set of fixed-size pieces, each with a hash and an Empty, Receiving
 * or Ready status. It also keeps a list of partner peers and the pieces currently being received.
 * A task is either built from publish information, which creates one Empty tag per piece hash and
 * opens connections to listed peers, or restored from the XML task file that Save writes and Load
 * reads. Piece status queries go to partners, and a Ready status arriving in OnReceivePieceStatus
 * starts DownloadPiece; each snippet handled by OnReceive asks for the next until the piece is
 * complete, written to the temp file and marked Ready. CheckDownload, driven by a seconds tick,
 * cancels stalled pieces, re-requests idle ones and spreads partner lists, while most accesses to
 * pieceTags, partners and downPieces lock the collection itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.Tools;
using Dalrarel.Tools;

namespace Dalrarel.iXare.Core.Tasks
{
    /// <summary>
    /// 表示上传或下载一个文件的一个任务
    /// </summary>
    internal class Task
    {
        /// <summary>
        /// One tag per piece, keyed by piece index starting at 0. It holds the hash and the
        /// Empty/Receiving/Ready status that decide what is queried, requested and saved.
        /// </summary>
        private Dictionary<int, PieceTag> pieceTags = new Dictionary<int, PieceTag>();

        /// <summary>
        /// 这是传输的另一方，可以认为有两个方向，上载或下载
        /// 传输的对象将会是从Partner的ActivePeers获得的，因为ActiePeer只要求为可连接(UdpConnection)即可
        /// 完成传输后为完全(MagicUdpConnection)类型
        /// </summary>
        private List<Partner> partners = new List<Partner>();

        /// <summary>
        /// 记录任务正在下载的信息
        /// 每个块一个Piece对象
        /// </summary>
        private Dictionary<int, Piece> downPieces = new Dictionary<int, Piece>();

        /// <summary>
        /// Fed with the byte count of every received snippet in OnReceive. It is the source of
        /// InstantSpeed, Speed and LeftTime.
        /// </summary>
        private FlowMeter speedMeter = new FlowMeter(20, true);
        /// <summary>
        /// A random offset in 0..19, seeded from a new Guid's hash, so that tasks spread their
        /// periodic work over different ticks. CheckDownload only acts when tickSecond % 20 equals
        /// it; for example, with checkPoint 7 it runs at ticks 7, 27, 47 and so on.
        /// </summary>
        private int checkPoint = new Random(Guid.NewGuid().GetHashCode()).Next(CHECK_DOWNLOAD_INTERVAL);

        /// <summary>
        /// Restores a task from its XML file. Load returns -1 for a missing file, -2 for a read or
        /// parse failure, or the stored TaskID, and any value of 0 or below aborts construction.
        /// GenerateTempFile runs only after Load, because it needs the loaded FileName.
        /// </summary>
        internal Task(TransferService tService, string taskFilename)
        {
            this.transferService = tService;
            this.TaskFilename = taskFilename;
            this.TaskID = Load(taskFilename);
            if (this.TaskID <= 0)
            {
                throw new ApplicationException(string.Format("读取任务文件{0}失败", taskFilename));
            }
            
            GenerateTempFile();
        }

        /// <summary>
        /// Creates a new task from publish information. The task file name comes from the file
        /// hash, the TaskID is freshly issued, and the status starts as Transfering.
        /// </summary>
        internal Task(TransferService tService, PublishInformation publishInfo, string taskFolder)
        {
            this.transferService = tService;
            this.TaskFilename = CreateTaskFileName(taskFolder, publishInfo.Publish.FileHash);
            this.TaskID = GetNewTaskID();
            this.FileName = publishInfo.Publish.Name;
            this.FileHash = publishInfo.Publish.FileHash;
            this.FileSize = publishInfo.Publish.Size;
            this.PieceSize = publishInfo.Publish.PieceLength;
            this.CreateTime = publishInfo.Publish.CreationTime;
            this.WriteTime = publishInfo.Publish.WriteTime;
            this.AccessTime = publishInfo.Publish.LastAccessTime;
            this.StartTime = DateTime.UtcNow;
            this.Priviledge = TaskPriviledge.Normal;
            this.Status = TaskStatus.Transfering;
            this.Description = publishInfo.Publish.Description;

            // Must follow the FileName assignment, since the temp path is built from it; it throws
            // if that name would place the file outside the download folder.
            GenerateTempFile();
            
            //初始化Pieces
            int i = 0;
            // Piece IDs are the positions in PiecesHash. Equal hashes still get separate tags,
            // which OnReceive later fills from a single download.
            foreach (string ph in publishInfo.Publish.PiecesHash)
            {
                pieceTags.Add(i, new PieceTag { PieceID = i, PieceHash = ph, Status = PieceStatus.Empty });
                i++;
            }

            //初始化伙伴
            /* 假设publishInfo.peers是最新的，否则连接可能超时
             * 这里取最小的是为了避免连接列表过长时耗时过长
             */
            int tryConnectsCount = 0;
            foreach (PeerInfo p in publishInfo.Peers)
            {
                // The test runs before the increment, so up to 21 peers are tried (counts 0
                // through 20).
                if (tryConnectsCount > 20)
                    break;

                // Only opens a connection tagged with this FileHash. A peer joins the partners
                // list later, through AddPartner, for example when OnPartnerConnect runs.
                ConnectForTransfer(p.PeerID, p.LocalIP, p.IP, p.UDPPort);
                tryConnectsCount++;
            }
        }

        internal string FileName { get; set; }
        internal string TempDownloadFile { get; private set; }
        internal string FileHash { get; private set; }
        internal long FileSize { get; set; }
        internal int PieceSize { get; set; }
        internal DateTime CreateTime { get; private set; }
        internal DateTime WriteTime { get; private set; }
        internal DateTime AccessTime { get; private set; }
        internal DateTime StartTime { get; private set; }
        internal TaskPriviledge Priviledge { get; set; }
        internal TaskStatus Status { get; set; }
        internal string Description { get; set; }

        
        #region 统计信息
        /// <summary>
        /// Bytes of pieces already saved (realFinished) plus bytes received so far in pieces still
        /// downloading (tempFinished).
        /// </summary>
        internal long Finished
        {
            get
            {
                return realFinished + tempFinished;
            }
        }
        /// <summary>
        /// 瞬时传速
        /// </summary>
        internal double InstantSpeed
        {
            get
            {
                return speedMeter.Flow;
            }
        }

        /// <summary>
        /// 平均速度
        /// </summary>
        internal double Speed
        {
            get
            {
                return speedMeter.GetAverageFlow();
            }
        }

        internal TimeSpan LeftTime
        {
            get
            {
                // Passes the remaining byte count, FileSize minus Finished, to the meter to get
                // the time estimate.
                return speedMeter.GetAverageFlowAndLeftTime(this.FileSize - this.Finished).LeftTime;
            }
        }
        #endregion


        #region Save & Load
        /// <summary>
        /// Creates an element with no namespace and returns it so callers can add attributes. A
        /// null content leaves the element empty, which is how a null Description is written.
        /// </summary>
        private XmlNode AppendNode(XmlDocument doc, XmlNode parent, string name, object content)
        {
            XmlNode n = doc.CreateNode(XmlNodeType.Element, name, string.Empty);
            if (content != null)
            {
                n.InnerText = content.ToString();
            }
            parent.AppendChild(n);

            return n;
        }

        /// <summary>
        /// Writes the task to TaskFilename as an iXareTask root with version 1.0, one element per
        /// scalar field, and a Pieces list. DateTime values use ToString() here and DateTime.Parse
        /// in Load, both under the current culture. TaskStatus and Priviledge are not written. Any
        /// exception is logged and turned into a false return.
        /// </summary>
        internal bool Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode xmlRoot, xmlPieces;
            XmlAttribute xmlAttr;

            try
            {
                //create xml root
                xmlRoot = doc.CreateNode(XmlNodeType.Element, "iXareTask", string.Empty);
                doc.AppendChild(xmlRoot);

                //create xml root attribution
                xmlAttr = doc.CreateAttribute("Version");
                xmlAttr.Value = "1.0";
                xmlRoot.Attributes.Append(xmlAttr);

                //append TaskID
                AppendNode(doc, xmlRoot, "TaskID", TaskID.ToString());
                //append FileName
                AppendNode(doc, xmlRoot, "FileName", this.FileName);
                //append FileHash
                AppendNode(doc, xmlRoot, "FileHash", this.FileHash);
                //append FileSize
                AppendNode(doc, xmlRoot, "FileSize", this.FileSize);
                //append FilePieceSize
                AppendNode(doc, xmlRoot, "PieceSize", this.PieceSize);
                //append CreateTime
                AppendNode(doc, xmlRoot, "FileCreateTime", this.CreateTime);
                //append LastChange
                AppendNode(doc, xmlRoot, "FileWriteTime", this.WriteTime);
                //append LastAccess
                AppendNode(doc, xmlRoot, "FileAccessTime", this.AccessTime);
                //append StartTime
                AppendNode(doc, xmlRoot, "StartTime", this.StartTime);
                //append Description
                AppendNode(doc, xmlRoot, "Description", this.Description);

                //append Pieces
                xmlPieces = AppendNode(doc, xmlRoot, "Pieces", null);
                // The Count attribute is written for the file's readers; Load rebuilds the tags
                // from the Piece elements and does not read it.
                xmlAttr = doc.CreateAttribute("Count");
                xmlAttr.Value = this.pieceTags.Count.ToString();
                xmlPieces.Attributes.Append(xmlAttr);
                lock (pieceTags)
                {
                    foreach (PieceTag pt in this.pieceTags.Values)
                    {
                        XmlNode xmlPiece = AppendNode(doc, xmlPieces, "Piece", pt.PieceHash);
                        xmlAttr = doc.CreateAttribute("ID");
                        xmlAttr.Value = pt.PieceID.ToString();
                        xmlPiece.Attributes.Append(xmlAttr);

                        xmlAttr = doc.CreateAttribute("Status");
                        // Only Ready is kept as "1". Receiving and Empty both become "0", so
                        // pieces that were in flight restart from Empty after a reload.
                        xmlAttr.Value = pt.Status == PieceStatus.Ready ? "1" : "0";
                        xmlPiece.Attributes.Append(xmlAttr);

                        xmlPiece.InnerText = pt.PieceHash;
                        xmlPieces.AppendChild(xmlPiece);
                    }
                }

                // Replaces any existing file at TaskFilename.
                doc.Save(this.TaskFilename);

                return true;
            }
            catch (Exception e)
            {
                IXareLog.Log(e);
                return false;
            }
        }

        /// <summary>
        /// A missing node throws ApplicationException, which Load's catch turns into the -2 result.
        /// </summary>
        private XmlNode ReadNode(XmlNode parent, string nodeName)
        {
            XmlNode node = parent.SelectSingleNode(nodeName);
            if (node == null)
            {
                throw new ApplicationException(string.Format
                    ("Invalie iXare task XML file: node {0} not found.", nodeName));
            }

            return node;
        }

        private string ReadText(XmlNode parent, string nodeName)
        {
            return ReadNode(parent, nodeName).InnerText;
        }

        /// <summary>
        /// Uses long.Parse, so malformed text throws and also ends Load with -2.
        /// </summary>
        private long ReadInt(XmlNode parent, string nodeName)
        {
            return long.Parse(ReadText(parent, nodeName));
        }

        private DateTime ReadDateTime(XmlNode parent, string nodeName)
        {
            return DateTime.Parse(ReadText(parent, nodeName));
        }

        /// <summary>
        /// 从指定文件中读取任务
        /// </summary>
        /// <param name="xmlFile">读取的文件名</param>
        /// <returns>若失败，返回-1或-2，若成功，返回任务ID</returns>
        internal int Load(string xmlFile)
        {
            // A missing file returns -1 without logging. Every other failure goes through the
            // catch and returns -2.
            if (!File.Exists(xmlFile))
                return -1;

            XmlDocument doc;
            XmlNode xmlRoot;
            XmlNodeList xmlPieces;
            PieceTag ptag;

            try
            {
                doc = new XmlDocument();
                doc.Load(xmlFile);
                // If the root is missing, xmlRoot is null, the first ReadText throws, and the
                // result is -2. Fields read before a failure stay overwritten.
                xmlRoot = doc.SelectSingleNode("/iXareTask");

                //FileName
                this.FileName = ReadText(xmlRoot, "FileName");
                //FileHash
                this.FileHash = ReadText(xmlRoot, "FileHash");
                //FileSize
                this.FileSize = ReadInt(xmlRoot, "FileSize");
                //PieceSize
                this.PieceSize = (int)ReadInt(xmlRoot, "PieceSize");
                //CreateTime
                this.CreateTime = ReadDateTime(xmlRoot, "FileCreateTime");
                //WriteTime
                this.WriteTime = ReadDateTime(xmlRoot, "FileWriteTime");
                //AccessTime
                this.AccessTime = ReadDateTime(xmlRoot, "FileAccessTime");
                //StartTime
                this.StartTime = ReadDateTime(xmlRoot, "StartTime");
                //Description
                this.Description = ReadText(xmlRoot, "Description");

                //Pieces
                xmlPieces = xmlRoot.SelectNodes("/iXareTask/Pieces/Piece");
                // The tags are rebuilt from scratch; a repeated ID makes Dictionary.Add throw,
                // giving -2. realFinished is summed only after all tags exist, because
                // GetPieceLength uses pieceTags.Count to find the last piece. For example, with
                // FileSize 10,000, PieceSize 4,096, three pieces and pieces 0 and 2 Ready, the sum
                // is 4,096 + 1,808 = 5,904.
                lock(pieceTags)
                {
                    pieceTags.Clear();
                    foreach (XmlNode n in xmlPieces)
                    {
                        ptag = new PieceTag();
                        ptag.PieceID = int.Parse(n.Attributes["ID"].Value);
                        ptag.Status = (n.Attributes["Status"].Value == "1")
                                    ? PieceStatus.Ready : PieceStatus.Empty;
                        ptag.PieceHash = n.InnerText;
                        pieceTags.Add(ptag.PieceID, ptag);
                    }
                    realFinished = 0;
                    foreach (PieceTag p in pieceTags.Values)
                    {
                        if (p.Status == PieceStatus.Ready)
                            realFinished += GetPieceLength(p.PieceID);
                    }
                }

                // Status is not stored in the file, so every loaded task starts as Transfering.
                Status = TaskStatus.Transfering;

                // TaskID is read last, so the returned ID only comes back when every other field
                // was read.
                return (int)ReadInt(xmlRoot, "TaskID");
            }
            catch (Exception e)
            {
                IXareLog.Log(Module.TransferTasks, LogType.Error, e);
                return -2;
            }
        }

        /// <summary>
        /// Path.GetFileName drops any directory part of the hash. Only its last segment is joined
        /// to taskFileFolder before TASK_INFO_FILE_EXT is appended; for example, "ab/cd" becomes
        /// taskFileFolder\cd plus the extension.
        /// </summary>
        internal static string CreateTaskFileName(string taskFileFolder, string fileHash)
        {
            //只取文件名部分，任务文件总是保存在任务目录中
            string fn = Path.GetFileName(fileHash);
            fn = Path.Combine(taskFileFolder, fn) + Constants.TASK_INFO_FILE_EXT;
            return fn;
        }
        #endregion

        #region 伙伴机
        /// <summary>
        /// Matching is done by PeerID alone. A peer that is already a partner is left as it is and
        /// false is returned.
        /// </summary>
        private bool AddPartner(Peer peer)
        {
            lock (partners)
            {
                foreach (Partner p in partners)
                {
                    if (p.Peer.PeerID == peer.PeerID)
                        return false;
                }

                partners.Add(new Partner(peer));
                return true;
            }
        }

        /// <summary>
        /// Removes the first partner with the same PeerID and stops at once, because the list has
        /// just changed under the foreach. The lock is re-entrant, so CheckDownload can call this
        /// while it already holds the partners lock.
        /// </summary>
        private void RemovePartner(Peer p)
        {
            lock (partners)
            {
                foreach (Partner exist in partners)
                {
                    if (exist.Peer.PeerID == p.PeerID)
                    {
                        partners.Remove(exist);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 连接到其它机器进行下载 ,成功后加入到待传输列表，但仍不是伙伴
        /// </summary>
        /// <param name="peerid"></param>
        /// <param name="localIP"></param>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns>是否成功</returns>
        private bool ConnectForTransfer(string peerid, string localIP, string ip, int port)
        {
            // An existing partner counts as success without a new connection. The bool only
            // reports whether ConnectTo returned a connection, and the callers shown ignore it.
            if(FindPartner(peerid) != null)
            {
                return true;
            }

            // A non-empty localIP replaces ip, and the same port is kept.
            if (!string.IsNullOrEmpty(localIP))
            {
                ip = localIP;
            }

            Connection conn = transferService.ConnectTo(ConnectionType.MagicUdpConnection, ip, port);
            if (conn == null)
                return false;

            // The connection is marked with the Task purpose and carries this task's FileHash as
            // its Tag.
            conn.Purpose = ConnectPurpose.Task;
            conn.Tag = this.FileHash;

            return true;
        }

        /// <summary>
        /// 处理来自伙伴的通知信息
        /// </summary>
        /// <param name="pm"></param>
        internal void ProcessPartnerMessage(MPartner pm)
        {
            // An empty PeerID means this is the first partner message on the connection. The ID is
            // taken from the message and the peer is registered, which also sends a piece status
            // query.
            if (string.IsNullOrEmpty(pm.Connection.Peer.PeerID))
            {
                pm.Connection.Peer.PeerID = pm.PeerID;
                OnPartnerConnect(pm.Connection);
            }

            // Queries the sender again for up to 7 Empty pieces, even when OnPartnerConnect just
            // did so.
            CheckPieceStatus(pm.Connection);

            // Every listed peer that is not yet a partner gets a connection attempt, which widens
            // the partner set.
            List<PeerInfo> pinfos = PeersHelper.DecodePeerInfo(pm.PeersInformation);
            foreach (PeerInfo pi in pinfos)
            {
                if (FindPartner(pi.PeerID) == null)
                {
                    ConnectForTransfer(pi.PeerID, pi.LocalIP, pi.IP, pi.UDPPort);
                }
            }
            // Only a message with hops left is answered. The reply goes back on the same
            // connection with 0 hops, so the other side, running this same check, will not answer
            // it in turn.
            if (pm.Hops > 0)//扩散此消息
            {
                MPartner respond = CreatePartnerMessage(0);
                transferService.SendMessageOut(pm.Connection, respond);
            }
            
        }

        #endregion //伙伴机

        /// <summary>
        /// Builds DownloadFolder\FileName plus TEMP_FILE_EXTENSION and rejects names such as "..\x"
        /// whose full path falls outside the download folder (or the current directory when the
        /// folder is empty).
        /// </summary>
        private void GenerateTempFile()
        {
            string tempFile = Path.Combine(DownloadFolder, this.FileName + Constants.TEMP_FILE_EXTENSION);
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(DownloadFolder) ? "." : DownloadFolder);
            // The trailing separator keeps a prefix match like "C:\dl" from also accepting
            // "C:\dlx\file".
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            if (!Path.GetFullPath(tempFile).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException(string.Format("文件名{0}不在下载目录中", this.FileName));
            }
            TempDownloadFile = tempFile;
        }
        
        /// <summary>
        /// Shared by all tasks in the process and holds the last ID handed out by GetNewTaskID.
        /// </summary>
        private static int previousTaskID;
        private static int GetNewTaskID()
        {
            // If HTime.DDTime(true) is not above the last ID, the last ID plus one is used
            // instead. IDs issued here therefore strictly increase: two tasks created within the
            // same value N get N and N+1.
            int now = HTime.DDTime(true);
            if (now <= Task.previousTaskID)
                now = Task.previousTaskID + 1;

            Task.previousTaskID = now;
            return now;
        }

        /// <summary>
        /// Does its work only once every 20 ticks, at this task's checkPoint, and only while the
        /// status is Transfering. It first looks for partners, then cancels or re-requests
        /// downloading pieces, and finally queries partners when few pieces are in flight.
        /// </summary>
        internal void CheckDownload(int tickSecond)
        {
            #region 检查下载中的各块
            if(tickSecond % CHECK_DOWNLOAD_INTERVAL == checkPoint && this.Status == TaskStatus.Transfering)
            {
                FindMorePartners(tickSecond);

                int lostTime;
                lock (downPieces)
                {
                    foreach (Piece p in downPieces.Values)
                    {
                        // CANCEL_PIECE_TIME is 20 × 60 = 1,200 ticks after the piece's download
                        // started.
                        lostTime = tickSecond - p.DownloadStartTime;
                        if (lostTime > CANCEL_PIECE_TIME)
                        {
                            #region 下载此块超时，可能是伙伴机发了不属于我的Data，也可能是一直等下载，干脆取消了
                            // The cancelled piece goes back to Empty so a later Ready status can
                            // restart it. It is suspended and dropped from downPieces.
                            PieceTag ptag = FindPieceTag(p.PieceID);
                            ptag.Status = PieceStatus.Empty;
                            p.Suspend();
                            downPieces.Remove(p.PieceID);
                            GC.Collect();

                            IXareLog.Log(Module.TransferTasks, LogType.Hint,
                                    string.Format("无法下载文件{0}的数据块{1}，暂取消", this.FileName, p.PieceID));
                            // Removing from downPieces invalidates the foreach, so at most one
                            // piece is cancelled per check. The remaining pieces wait for the next
                            // check.
                            break;
                            #endregion
                        }

                        // When a piece has received nothing for more than 20 ticks, up to 50
                        // snippet requests are issued again. Each request goes to every partner,
                        // not only to the one the piece started with.
                        if (tickSecond - p.LastAccessTime > CHECK_DOWNLOAD_INTERVAL)
                        {
                            for (int i = 0; i < MAX_MSGS_PER_INTERVAL; i++)
                            {
                                MRequestSnippet rsnippet = p.GetNextSnippet();

                                if (rsnippet == null)//此处几乎不可能为null
                                    break;
                                lock (partners)
                                {
                                    foreach (Partner partner in partners)
                                    {
                                        try
                                        {
                                            this.transferService.SendMessageOut(partner.Peer.Connection, rsnippet);
                                        }
                                        catch (Exception e)
                                        {
                                            // A partner whose send throws is removed, and the
                                            // break leaves the changed list. The next snippet
                                            // starts a fresh enumeration.
                                            RemovePartner(partner.Peer);
                                            IXareLog.Log(Module.TransferTasks, LogType.Error,
                                                    string.Format("向连接{0}发送数据异常:{1}", 
                                                                partner.Peer.PeerID, e.Message));
                                            break;
                                        }
                                    }//foreach (Partner partner in partners)
                                }
                            }//for (int i = 0; i < MAX_MSGS_PER_INTERVAL; i++)
                        }
                    }
				}
                
                #region 伙伴机不足的情况下
                // Runs only when the file has more than 2 pieces and fewer than 2 are downloading.
                if (pieceTags.Count > 2 && downPieces.Values.Count < 2)
                {
                    lock (partners)
                    {
                        int i = 0;
                        foreach (Partner partner in partners)
                        {
                            CheckPieceStatus(partner.Peer.Connection);

                            // The check comes after the call and i++ tests the old value, so up to
                            // 7 partners are queried (old values 0 through 6).
                            if (i++ > 5)
                                break;
                        }
                    }
                }
                #endregion

            }
            #endregion
        }

        /// <summary>
        /// 扩散伙伴列表并从最活跃PEER获取新伙伴
        /// 这个方法必须确保是快速完成的
        /// </summary>
        /// <param name="timeInSecond"></param>
        private void FindMorePartners(int timeInSecond)
        {
            // The partner count is taken once under the lock and drives both search intervals.
            int count = 0;
            lock (partners)
            {
                count = partners.Count;
            }

            MPartner pmsg = null;

            #region 从在线伙伴处获取新的伙伴
            // Both next-times start at 0, so the first check with a positive tick runs both
            // searches. Each then sets its own next time from the current tick plus a delay that
            // GT.StepCase returns for the partner count.
            if (nextOnlineFindPartnersTime < timeInSecond)
            {
                #region 当伙伴数量较少时每10分钟找一次，当伙伴数量越多时，查找间隔提高
                nextOnlineFindPartnersTime = timeInSecond +
                        GT.StepCase<int>(count, 600, new int[] { 2, 30, 5, 60, 10, 180, 20, 300 });
                #endregion

                // The partner list goes out with 5 hops to every connected peer.
                pmsg = CreatePartnerMessage(5);//把自己知道的伙伴发出去

                List<Peer> connectedPeer = transferService.GetConnectedPeers();
                foreach (Peer p in connectedPeer)
                {
                    transferService.SendMessageOut(p.Connection, pmsg);
                }
            }
            #endregion

            #region 从活跃离线List<Peer中>获取伙伴
            if (nextOfflineFindPartnerTime < timeInSecond)
            {
                #region 当伙伴数量较少时每15分钟找一次，当伙伴数量越多时，查找间隔提高
                nextOfflineFindPartnerTime = timeInSecond +
                        GT.StepCase<int>(count, 900, new int[] { 2, 30, 5, 90, 10, 300, 20, 600 });
                #endregion

                // Builds the message here only when the online search did not already build it in
                // this call.
                if (pmsg == null)
                    pmsg = CreatePartnerMessage(5);//把自己知道的伙伴发出去

                // Uses DirectSend to addresses, rather than existing connections, for the peers
                // GetMostActivePeers(300) returns.
                List<PeerInfo> peers = transferService.GetMostActivePeers(300);
                foreach (PeerInfo pi in peers)
                {
                    transferService.DirectSend(pi.IP, pi.UDPPort, pmsg);
                }
            }
            #endregion
        }

        /// <summary>
        /// 创建一个向自己伙伴发送的"通知"消息
        /// </summary>
        /// <param name="hops">经过几个机器后生存期为0</param>
        /// <returns></returns>
        private MPartner CreatePartnerMessage(byte hops)
        {
            // Partner peers are copied under the lock, so encoding the swap message happens
            // without holding it.
            List<Peer> peers = new List<Peer>();

            lock (partners)
            {
                foreach (Partner partner in partners)
                {
                    peers.Add(partner.Peer);
                }
            }

            return 
                new MPartner(this.FileHash, PeersHelper.CreateSwapMessage(peers))
                    { Hops = hops };
        }

        /// <summary>
        /// 取得块的长度
        /// 由于最后一块可以不是连续的，因此可能小于PieceSize
        /// </summary>
        /// <param name="pieceID"></param>
        /// <returns></returns>
        private int GetPieceLength(int pieceID)
        {
            // Every ID below the last index returns PieceSize; the last piece, or any higher ID,
            // gets the remainder. For example, FileSize 10,000, PieceSize 4,096 and 3 tags give
            // piece 2 a length of 10,000 - 2 × 4,096 = 1,808. The long cast keeps (Count-1) ×
            // PieceSize from overflowing int on large files.
            if (pieceID < pieceTags.Count - 1)
                return this.PieceSize;

            return (int)(this.FileSize - ((long)(pieceTags.Count - 1) * this.PieceSize));
        }

        /// <summary>
        /// 检查伙伴机上的piece的状态，若为Empty就要请求下载
        /// </summary>
        /// <param name="conn"></param>
        private void CheckPieceStatus(Connection conn)
        {
            //随机向对方询问还没收到的块的状态
            //这样能保证至少有多个批的块同时在下载
            int queryCount = 0;
            // Starts at a random index and walks the tags once in a circle, collecting Empty (not
            // Receiving) hashes as ";h1;h2…". It stops after 7 hashes or once it has as many as
            // there are pieces; for example, 3 Empty pieces stop at 3. Nothing is sent when no
            // piece is Empty.
            int fromPointer = Dalrarel.Tools.RandomHelper.Next(this.pieceTags.Count);//随机指针
            
            string pieceHashs = string.Empty;
            for (int i = 0; i < pieceTags.Count; i++)
            {
                PieceTag pTag = FindPieceTag(fromPointer);
                if (pTag != null && pTag.Status == PieceStatus.Empty)
                {
                    pieceHashs += ";" + pTag.PieceHash;
                    queryCount++;
                    if (queryCount > 6 || queryCount >= pieceTags.Count)
                        break;
                }
                fromPointer = (fromPointer+1)%pieceTags.Count;
            }

            if (pieceHashs.Length > 0)
            {
                this.transferService.SendMessageOut(conn, new MCheckPiece
                                                                    { 
                                                                        PieceHashs = pieceHashs, 
                                                                        TaskID = this.TaskID
                                                                    });
            }
        }

        /// <summary>
        /// 当有新的伙伴连接上时添加入伙伴列表，并查询新伙伴拥有此文件的
        /// </summary>
        /// <param name="conn"></param>
        internal void OnPartnerConnect(Connection conn)
        {
            // Registers the peer (a duplicate is ignored) and immediately asks it about Empty
            // pieces.
            AddPartner(conn.Peer);
            CheckPieceStatus(conn);
        }

        /// <summary>
        /// Only a Ready report for a piece that is not Ready here leads anywhere. The piece is
        /// recorded on the partner, for its later choice of the next piece, and requested from the
        /// reporting connection.
        /// </summary>
        internal void OnReceivePieceStatus(MPieceStatus psm)
        {
            if (psm.Status != PieceStatus.Ready)
                return;

            // Lookup by hash returns the first matching tag, and duplicates are completed together
            // in OnReceive.
            PieceTag targetPieceTag = FindPieceTag(psm.PieceHash);
            if (targetPieceTag == null || targetPieceTag.Status == PieceStatus.Ready)
                return;

            Partner p = FindPartner(psm.Connection.Peer);
            if (p != null)
            {
                p.AddReadyPiece(targetPieceTag.PieceID);
            }

            DownloadPiece(targetPieceTag.PieceID, psm.Connection);
        }

        private void DownloadPiece(int targetPieceID, Connection conn)
        {
            // Only Empty pieces start, so a piece already Receiving is not requested twice from
            // different reports.
            PieceTag targetPieceTag = FindPieceTag(targetPieceID);
            if (targetPieceTag == null || targetPieceTag.Status != PieceStatus.Empty)
                return;

            //判断是否为第一次请求
            Piece targetPiece = FindPieceByID(targetPieceID);
            // A piece is created only if it is not already in downPieces and RequireMoreBuffer
            // allows its length. When refused, the tag stays Empty and a later status report can
            // retry it.
            if (targetPiece == null)
            {
                int pieceLength = GetPieceLength(targetPieceTag.PieceID);
                
                if (transferService.RequireMoreBuffer(
                                            this, pieceLength))//判断是否有必要缓存(缓存不够时返此值为false)
                {
                    targetPiece = new Piece(this.TaskID, targetPieceTag.PieceHash,
                                            targetPieceTag.PieceID, pieceLength);
                    lock (downPieces)
                    {
                        this.downPieces.Add(targetPieceTag.PieceID, targetPiece);
                    }
                }
                else
                {
                    IXareLog.Log(Module.TransferTasks, LogType.Hint,
                                    "因缓冲区不足，延后下载新的待下载块");
                    return;
                }
            }

            // Marking Receiving here keeps CheckPieceStatus from asking about this piece again.
            targetPieceTag.Status = PieceStatus.Receiving;//标准为正在下载

            IXareLog.Log(Module.TransferTasks, LogType.Hint,
                        string.Format("开始下载文件{0}的数据块{1}", this.FileName, targetPieceID));

            // Sends the first 50 snippet requests to this connection. Fewer go out if the piece
            // runs out, since RequestNextSnippet returns on null.
            for (int i = 0; i < MAX_MSGS_PER_INTERVAL; i++)
            {
                RequestNextSnippet(conn, targetPiece);
            }
        }

        private void RequestNextSnippet(Connection conn, Piece piece)
        {
            if (conn == null || piece == null)
                return;

            // A null result means all snippets of the piece have been requested.
            MRequestSnippet rsnippet = piece.GetNextSnippet();
            if (rsnippet == null)//请求已结束
                return;

            transferService.SendMessageOut(conn, rsnippet);
        }

        internal Piece OnReceive(MSnippet message, int tickSecond)
        {
            // Snippets for a piece not in downPieces, for example one cancelled by CheckDownload,
            // are dropped and null is returned.
            Piece targetPiece = FindPieceByID(message.PieceID);
            if (targetPiece == null)
            {
                return null;
            }
            speedMeter.AddFlow(message.Data.Length);
            // CheckDownload compares this against the tick to decide when to re-request the piece.
            targetPiece.LastAccessTime = tickSecond;
            // PutBytes returns true once the piece is complete. Only then is the piece saved,
            // counted and returned.
            if (targetPiece.PutBytes(message.Data, message.Start))//已完成
            {
                IXareLog.Log(Module.TransferTasks, LogType.Hint,
                            string.Format("已成功下载了文件{0}的数据块{1}", this.FileName, targetPiece.PieceID));
                
                // The write offset is PieceID × PieceSize, computed as long so offsets past 2 GB
                // do not overflow.
                PieceDiskIO.SavePiece(targetPiece, this.TempDownloadFile, (long)targetPiece.PieceID * this.PieceSize);

                lock (downPieces)
                {
                    this.downPieces.Remove(targetPiece.PieceID);
                }
                // Recomputed after the removal so that tempFinished no longer includes the
                // finished piece, which is added to realFinished next.
                UpdateTempFinished();

                Interlocked.Add(ref this.realFinished, targetPiece.Length);

                //查找任务中还未传输的block信息
                List<int> validPieces = new List<int>();
                int notdownloadedPieceCount;
                // Marks this piece Ready and writes the same bytes into every other Empty tag with
                // an equal hash. It also collects the IDs still Empty and counts the pieces not
                // Ready. For example, with tags 1 and 3 sharing a hash, finishing piece 1 also
                // writes at 3 × PieceSize and marks 3 Ready. Receiving pieces are counted as not
                // done but are not offered as next choices.
                lock (pieceTags)
                {
                    notdownloadedPieceCount = pieceTags.Count;
                    foreach (PieceTag pt in pieceTags.Values)
                    {
                        if (pt.PieceID == targetPiece.PieceID)
                        {
                            pt.Status = PieceStatus.Ready;
                        }
                        else if (pt.PieceHash == targetPiece.PieceHash && pt.Status == PieceStatus.Empty)
                        {
                            //内容相同的块，同样写入它自己的位置
                            PieceDiskIO.SavePiece(targetPiece, this.TempDownloadFile, (long)pt.PieceID * this.PieceSize);
                            Interlocked.Add(ref this.realFinished, targetPiece.Length);
                            pt.Status = PieceStatus.Ready;
                        }
                        if (pt.Status == PieceStatus.Empty)
                        {
                            validPieces.Add(pt.PieceID);
                        }

                        if (pt.Status == PieceStatus.Ready)
                            notdownloadedPieceCount--;
                    }
                }
                //从伙伴机器中查询是否有可用的数据块进行传输
                if (notdownloadedPieceCount != 0)//还有块没下载完
                {
                    // The next piece is chosen by the sending partner from the still-Empty IDs. A
                    // sender that is not in the list is added and queried instead.
                    Partner p = FindPartner(message.Connection.Peer);
                    if (p != null)
                    {
                        int nextpiece = p.GetNextDownloadPiece(validPieces);
                        if (nextpiece > -1)
                        {
                            DownloadPiece(nextpiece, message.Connection);
                        }
                    }
                    else//不可能到了下载阶段连伙伴机信息都没有了吧
                    {
                        AddPartner(message.Connection.Peer);
                        CheckPieceStatus(message.Connection);
                    }
                }
                else
                {
                    // All pieces are Ready. The counters are then set so that Finished equals
                    // FileSize exactly.
                    transferService.TaskCompleted(this);
                    tempFinished = 0;
                    realFinished = this.FileSize;//有些情况下对方并非完全有数据
                }
                return targetPiece;//既然此块已下载完，则返回此块
            }

            // For an incomplete piece, the running in-progress total grows by this snippet until
            // UpdateTempFinished recomputes it.
            tempFinished += message.Data.Length;

            //继续下载
            RequestNextSnippet(message.Connection, targetPiece);

            // Each received snippet is replaced by one new request on the same connection, and
            // null tells the caller the piece is not finished.
            return null;
        }

        private void UpdateTempFinished()
        {
            lock (downPieces)
            {
                // Rebuilt from scratch as the sum of ReceivedBytes over the pieces still
                // downloading.
                tempFinished = 0;
                foreach (Piece p in downPieces.Values)
                {
                    tempFinished += p.ReceivedBytes;
                }
            }
        }

        /// <summary>
        /// 根据块ID查找正在下载的数据块
        /// </summary>
        /// <param name="pieceID"></param>
        /// <returns>null when piece not found</returns>
        private Piece FindPieceByID(int pieceID)
        {
            lock (downPieces)
            {
                return downPieces.ContainsKey(pieceID) ? downPieces[pieceID] : null;
            }
        }

        /// <summary>
        /// 根据块ID查询块
        /// </summary>
        /// <param name="pieceid"></param>
        /// <returns></returns>
        private PieceTag FindPieceTag(int pieceid)
        {
            lock (pieceTags)
            {
                return pieceTags.ContainsKey(pieceid) ? pieceTags[pieceid] : null;
            }
        }

        /// <summary>
        /// 根据块 Hash查询块
        /// </summary>
        /// <param name="pieceHash"></param>
        /// <returns></returns>
        private PieceTag FindPieceTag(string pieceHash)
        {
            // Linear search that returns the first tag with the hash in dictionary enumeration
            // order.
            lock (pieceTags)
            {
                foreach (PieceTag p in pieceTags.Values)
                {
                    if (p.PieceHash == pieceHash)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        private Partner FindPartner(Peer peer)
        {
            return FindPartner(peer.PeerID);
        }

        private Partner FindPartner(string peerid)
        {
            lock (partners)
            {
                foreach (Partner p in partners)
                {
                    if (p.Peer.PeerID == peerid)
                        return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Sums the full Length of each in-progress piece, not the bytes received so far.
        /// </summary>
        internal int GetActiveBufferSize()
        {
            int size = 0;
            lock (downPieces)
            {
                foreach (Piece p in downPieces.Values)
                {
                    size += p.Length;
                }
            }

            return size;
        }

        /// <summary>
        /// 取得所有块的Hash
        /// </summary>
        internal string[] GetPiecesHash()
        {
            // Returned in the order the dictionary enumerates the tags.
            List<string> pieceHashs = new List<string>();
            lock (pieceTags)
            {
                foreach (PieceTag pt in pieceTags.Values)
                {
                    pieceHashs.Add(pt.PieceHash);
                }
            }
            return pieceHashs.ToArray();
        }

        /// <summary>
        /// Shared by all tasks. It must be set before any task is constructed, since
        /// GenerateTempFile combines it with FileName. The setter creates the folder if it does not
        /// exist.
        /// </summary>
        internal static string DownloadFolder
        {
            get
            {
                return downloadFolder;
            }

            set
            {
                downloadFolder = value;
                if (!Directory.Exists(downloadFolder))
                {
                    Directory.CreateDirectory(downloadFolder);
                }
            }
        }
        private static string downloadFolder;
        /// <summary>
        /// In ticks. It sets the check period in CheckDownload, the range of checkPoint and the
        /// idle time before re-requesting.
        /// </summary>
        private const int CHECK_DOWNLOAD_INTERVAL = 20;
        private const int CANCEL_PIECE_TIME = CHECK_DOWNLOAD_INTERVAL * 60;
        private TransferService transferService;
        /// <summary>
        /// The number of snippet requests sent when a piece starts, and per idle piece in each
        /// check.
        /// </summary>
        private const int MAX_MSGS_PER_INTERVAL = 50;
        
        /// <summary>
        /// Tick values before which the next online and offline partner searches are skipped.
        /// </summary>
        private int nextOnlineFindPartnersTime = 0;
        private int nextOfflineFindPartnerTime = 0;
        internal readonly string TaskFilename;
        internal readonly int TaskID;

        /// <summary>
        /// Added to with Interlocked in OnReceive. Together with tempFinished it forms Finished.
        /// </summary>
        private long realFinished = 0;
        private long tempFinished = 0;
    }
}
