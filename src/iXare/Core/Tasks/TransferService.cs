/*
 * Keeps the download tasks, keyed by file hash, and routes DataTransfer messages from the
 * IXareGate either to the matching Task or to the Uploader, which serves pieces to other peers.
 * Tasks are rebuilt from info files in an application-data folder when the service is built, and
 * they are saved again on Dispose. A completed task has its temporary download file moved into the
 * configured share folder. Changes made here are pushed to every registered ITaskObserver together
 * with a fresh copy of the task list.
 */
using System;
using System.Collections.Generic;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.SystemMessages;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.Tools;
using Dalrarel.iXare.Tools;
using System.IO;

namespace Dalrarel.iXare.Core.Tasks
{
    /// <summary>
    /// 服务：管理下载任务
    /// </summary>
    class TransferService : MessageProcessor
    {
        /// <summary>
        /// Set at the end of the constructor, after LoadTasks, so it is still null while saved
        /// tasks are being built.
        /// </summary>
        internal static TransferService TheTransferService { get; private set; }

        Uploader uploader;
        /// <summary>
        /// Keyed by Task.FileHash; every access in this class is made under a lock on this
        /// dictionary.
        /// </summary>
        Dictionary<string, Task> tasks = new Dictionary<string, Task>();
        int recvBufferBytes;
        string taskFileFolder;

        List<ITaskObserver> observers = new List<ITaskObserver>();

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="xg">IXareGate对象，用于发送数据及注册服务</param>
        /// <param name="recvBufferMBytes">数据接收缓冲区大小，单位为MB</param>
        /// <param name="sendBufferMBytes">数据发送缓冲区大小，单位为MB</param>
        internal TransferService(IXareGate xg, int recvBufferMBytes, int sendBufferMBytes)
            : base(xg, Channel.DataTransfer)
        {
            logModule = Module.TransferTasks;

            this.ReceiveBufferMB = recvBufferMBytes;

            // Task info files live here: LoadTasks reads them back and AddNewTask passes the
            // folder to each new Task.
            taskFileFolder = GT.SpecialFolderFile(Environment.SpecialFolder.ApplicationData, "DralarenShare");
            Directory.CreateDirectory(taskFileFolder);
            // The Uploader's constructor reads ShareManager.TheShareManager, so that instance must
            // exist before this service is built.
            uploader = new Uploader(this, sendBufferMBytes);

            LoadTasks();

            TheTransferService = this;
        }


        /// <summary>
        /// 数据接收缓冲区大小，单位为MB。
        /// 数据接收缓冲区用于保存已从网络接收，但尚未写入磁盘文件的数据。
        /// 当数据接收缓冲区已满，新数据将暂时保留在网络缓冲区，但使得与未缓冲的传输任务的通信变慢。
        /// 数据接收缓冲区不限制数据上传量。
        /// </summary>
        internal int ReceiveBufferMB
        {
            get { return this.recvBufferBytes / 1024 / 1024; }
            // The value goes through GT.EnsureRange with bounds 10 and 1024, then MB are turned
            // into bytes; 1024 MB gives 1073741824, which still fits in an int.
            set { this.recvBufferBytes = GT.EnsureRange(value, 10, 1024) * 1024 * 1024; }
        }

        /// <summary>
        /// 改变数据发送和接收缓冲区大小
        /// </summary>
        /// <param name="receiveBufferMB">数据接收缓冲区大小，单位为MB。
        /// 数据接收缓冲区用于保存已从网络接收，但尚未写入磁盘文件的数据。
        /// 当数据接收缓冲区已满，新数据将暂时保留在网络缓冲区，但使得与未缓冲的传输任务的通信变慢。
        /// 数据接收缓冲区不限制数据上传量。
        /// </param>
        /// <param name="sendBufferMB">数据发送缓冲区大小。发送缓冲区用于存放用于上传的数据。</param>
        internal void UpdateBuffer(int receiveBufferMB, int sendBufferMB)
        {
            this.ReceiveBufferMB = receiveBufferMB;
            this.uploader.BufferSize = sendBufferMB;
        }

        /// <summary>
        /// 处理有关上传及下载的消息
        /// </summary>
        /// <param name="message"></param>
        protected override void ProcessMessage(Messages.Message message)
        {
            switch (message.ID)
            {
                // A local task that wants this file gets the message; otherwise, when the file is
                // shared here, an MPartner with a swap message is sent back with Hops set to 0.
                case MessageID.DT_PARTNER:
                    MPartner mp = message as MPartner;
                    if (mp == null) break;
                    Task task = FindTask(mp.FileHash);
                    if (task != null)
                        task.ProcessPartnerMessage(mp);
                    else if (ShareManager.TheShareManager.FindShareByHash(mp.FileHash) != null)
                    {// 本端共享有要找的块，告知备用请求方
                        this.SendMessageOut(mp.Connection, new MPartner(mp.FileHash, PeersHelper.CreateSwapMessage()) { Hops = 0 });
                    }
                    break;
                // Every clock message drives CheckTasks; on ticks that are multiples of 300 a full
                // garbage collection is also forced.
                case MessageID.SYS_Clock:
                    int sec = (message as MClock).TickSecond;
                    this.CheckTasks(sec);
                    if (sec % 300 == 0) 
                        System.GC.Collect();
                    break;
                case MessageID.DT_CHECK_PIECE:
                    MCheckPiece mcp = message as MCheckPiece;
                    if (mcp == null) break;
                    // The uploader answers directly with one Ready status per piece hash it holds;
                    // nothing is sent for the others.
                    this.uploader.HasSharePieces(mcp.Connection, mcp.PieceHashs, mcp.TaskID);
                    break;
                case MessageID.DT_PIECE_STATUS:
                    MPieceStatus mps = message as MPieceStatus;
                    if (mps == null) break;
                    task = FindTask(mps.TaskID);
                    if (task != null)
                        task.OnReceivePieceStatus(mps);
                    break;
                case MessageID.DT_REQUEST_SNIPPET:
                    MRequestSnippet mrs = message as MRequestSnippet;
                    if (mrs == null) break;
                    // No reply is sent when the uploader neither holds nor can load the piece.
                    MSnippet ms = this.uploader.GetSnippet(mrs, Now);
                    if (ms != null)
                        this.SendMessageOut(mrs.Connection, ms);
                    break;
                case MessageID.DT_SNIPPET:
                    MSnippet mSnippet = message as MSnippet;
                    if (mSnippet == null) break;
                    task = FindTask(mSnippet.TaskID);
                    if (task == null) break;
                    // A non-null result is a finished piece; caching it in the uploader lets other
                    // peers be served from memory.
                    Piece piece = task.OnReceive(mSnippet, Now);
                    if (piece != null)
                        this.uploader.PutReadyPiece(piece);
                    break;
                case MessageID.DT_UNLOAD_PIECE:
                    MUnloadPiece mup = message as MUnloadPiece;
                    if (mup != null)
                        this.uploader.CanFree(mup.PieceHash);
                    break;
                default: break;
            }
        }

        internal List<Peer> GetConnectedPeers()
        {
            List<Peer> peers = new List<Peer>();
            foreach (Connection conn in iXareGate.GetEstablishedConnections())
                peers.Add(conn.Peer);
            return peers;
        }

        internal List<Connection> GetEstablishedConnections()
        {
            return this.iXareGate.GetEstablishedConnections();
        }

        internal List<PeerInfo> GetMostActivePeers(int activeSeconds)
        {
            return this.iXareGate.GetMostActivePeers(activeSeconds);
        }

        internal Connection ConnectTo(ConnectionType cType, string host, int port)
        {
            return this.iXareGate.ConnectTo(cType, host, port);
        }

        internal void TaskConnectionEstablished(Connection connection)
        {
            // The connection's Tag is cast to string and used as a file hash; a null or empty Tag
            // finds no task.
            Task task = FindTask((string)connection.Tag);
            if (task != null)
                task.OnPartnerConnect(connection);
        }

        /// <summary>
        /// 释放服务前保存任务列表
        /// </summary>
        public override void Dispose()
        {
            SaveTasks();
            base.Dispose();
        }

        #region task
        /// <summary>
        /// 当任务完成时
        /// </summary>
        /// <param name="task"></param>
        internal void TaskCompleted(Task task)
        {
            // The task stays in the dictionary because DeleteTask is called with removeFromList
            // false; only its info file is deleted, and SaveTasks skips it because of this status.
            task.Status = TaskStatus.Completed;
            this.DeleteTask(task.FileHash, false);

            using (iXareConfig config = new iXareConfig())
            {
                // Null means the file name is empty or would land outside the share folder; then
                // the move is skipped and the temporary file stays where it is.
                string targetPath = GetShareTargetPath(config.ShareFolder, task.FileName);
                if (targetPath != null)
                {
                    try
                    {
                        // An existing file of the same name in the share folder is replaced.
                        if (File.Exists(targetPath))
                            File.Delete(targetPath);
                        File.Move(task.TempDownloadFile, targetPath);
                    }
                    catch (Exception e)
                    {
                        // 文件未能移入共享目录，任务不算完成
                        task.Status = TaskStatus.Stoped;
                        IXareLog.Log(Module.TransferTasks, LogType.Error, e);
                    }
                }
                else
                {
                    IXareLog.Log(Module.TransferTasks, LogType.Error,
                        new ArgumentException("Invalid file name: " + task.FileName));
                }
            }

            TaskChangedNotify(task, TaskEvent.TaskCompleted);
        }

        /// <summary>
        /// Both paths are normalized with Path.GetFullPath, and the result must start with the
        /// folder plus a trailing separator, compared without case. Example: folder C:\Share and
        /// name ..\x.txt give C:\x.txt, which does not start with C:\Share\, so null is returned; a
        /// name resolving to the folder itself fails the length check.
        /// </summary>
        private static string GetShareTargetPath(string shareFolder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(shareFolder) ? "." : shareFolder);
            string target = Path.GetFullPath(Path.Combine(baseFolder, fileName));
            // Appending a separator keeps a sibling such as C:\ShareX from matching the folder
            // C:\Share.
            string prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                            baseFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? baseFolder
                : baseFolder + Path.DirectorySeparatorChar;

            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || target.Length <= prefix.Length)
                return null;

            return target;
        }

        /// <summary>
        /// Sums the active buffer usage of all tasks while holding the task lock.
        /// </summary>
        int GetActiveBufferBytes()
        {
            int bufBytes = 0;
            lock (this.tasks)
            {
                foreach(Task task in tasks.Values)
                    bufBytes += task.GetActiveBufferSize();
            }
            return bufBytes;
        }

        /// <summary>
        /// 询问是否可以为一个任务传输任务提供足够的buffer
        /// </summary>
        /// <returns>如果buffer足够，返回true；否则，返回false</returns>
        internal bool RequireMoreBuffer(Task task, int requiredBytes)
        {
            int usedBytes = GetActiveBufferBytes();

            int offset = 0;
            // The priority shifts the limit by whole MB: with a 100 MB buffer, a High task passes
            // while used plus required bytes stay below 105 MB, and a VeryLow task below 90 MB;
            // any other value keeps offset 0.
            switch (task.Priviledge)
            {
                case TaskPriviledge.VeryHigh: offset = 10; break;
                case TaskPriviledge.High: offset = 5; break;
                case TaskPriviledge.Normal: offset = 0; break;
                case TaskPriviledge.Low: offset = -5; break;
                case TaskPriviledge.VeryLow: offset = -10; break;
            }

            // The comparison is strict, so reaching the limit exactly is refused.
            return usedBytes + requiredBytes < this.recvBufferBytes + offset * 1024 * 1024;
        }

        #region 任务持久化相关
        /// <summary>
        /// 加载任务列表
        /// </summary>
        internal void LoadTasks()
        {
            // 加载任务列表
            FileInfo[] fileInfos = new DirectoryInfo(taskFileFolder).GetFiles("*" + Constants.TASK_INFO_FILE_EXT);
            lock (this.tasks)
            {
                this.tasks.Clear();

                foreach (FileInfo file in fileInfos)
                {
                    try
                    {
                        // A file whose Task cannot be built is logged and skipped, and the rest
                        // still load.
                        Task task = new Task(this, file.FullName);
                        // When two files give the same hash, the one enumerated first is kept.
                        if (this.tasks.ContainsKey(task.FileHash))
                        {
                            continue;
                        }

                        this.tasks.Add(task.FileHash, task);
                        // Notifying inside the lock works because CopyTasks takes the same lock
                        // again on this thread, and Monitor locks are re-entrant.
                        TaskChangedNotify(task, TaskEvent.TaskAdded);
                    }
                    catch (Exception e)
                    {
                        IXareLog.Log(Module.TransferTasks, LogType.Error, e);
                    }
                }
            }
        }

        /// <summary>
        /// 保存任务列表
        /// </summary>
        internal void SaveTasks()
        {
            lock (this.tasks)
            {
                foreach (Task task in this.tasks.Values)
                {
                    // 如果任务未完成，则保存
                    try
                    {
                        if (task.Status != TaskStatus.Completed)
                            task.Save();
                    }
                    catch (Exception e)
                    {
                        IXareLog.Log(Module.TransferTasks, LogType.Error, e);
                    }
                }
            }
        }

        /// <summary>
        /// The input is upper-cased, so this only matches tasks whose FileHash key is stored in
        /// upper case; null or empty input returns null.
        /// </summary>
        internal Task FindTask(string fileHash)
        {
            if (string.IsNullOrEmpty(fileHash))
                return null;

            fileHash = fileHash.ToUpper();
            lock (this.tasks)
            {
                if (this.tasks.ContainsKey(fileHash))
                    return this.tasks[fileHash];
                else
                    return null;
            }
        }

        internal Task FindTask(int taskID)
        {
            lock (this.tasks)
            {
                foreach (Task t in this.tasks.Values)
                {
                    if (t.TaskID == taskID) return t;
                }
            }
            return null;
        }

        internal int AddNewTask(PublishInformation publishInfo)
        {
            // An existing task for the same hash is reused, and no TaskAdded notice is sent.
            Task task = FindTask(publishInfo.Publish.FileHash);
            if (task != null)
                return task.TaskID;

            lock (this.tasks)
            {
                task = new Task(this, publishInfo, taskFileFolder);
                this.tasks.Add(task.FileHash, task);
            }

            TaskChangedNotify(task, TaskEvent.TaskAdded);

            return task.TaskID;
        }

        internal List<Task> CopyTasks()
        {
            lock (this.tasks)
            {
                return new List<Task>(this.tasks.Values);
            }
        }

        /// <summary>
        /// With removeFromList false the task stays in memory and only its info file goes. Returns
        /// true only when File.Delete did not throw; its errors are swallowed.
        /// </summary>
        internal bool DeleteTask(string fileHash, bool removeFromList)
        {
            bool deleted = false;
            Task task = FindTask(fileHash);
            if (task != null)
            {
                if (removeFromList)
                {
                    lock (this.tasks)
                    {
                        tasks.Remove(task.FileHash);
                    }
                }

                try
                {
                    File.Delete(task.TaskFilename);
                    deleted = true;
                }
                catch { }
            }
            // TaskRemoved is sent even when no task matched; in that case observers receive a null
            // task.
            TaskChangedNotify(task, TaskEvent.TaskRemoved);

            return deleted;
        }

        /// <summary>
        /// The task lock is held while each task's CheckDownload runs, so lookups and list changes
        /// from other threads wait until the loop ends.
        /// </summary>
        internal void CheckTasks(int tickSecond)
        {
            lock (this.tasks)
            {
                foreach (Task task in this.tasks.Values)
                {
                    task.CheckDownload(tickSecond);
                }
            }
        }

        /// <summary>
        /// Sending TasksLoaded with a null task hands the new observer the current list at once;
        /// every other registered observer gets the same notice.
        /// </summary>
        internal void HookObserver(ITaskObserver observer)
        {
            lock (this.observers)
            {
                this.observers.Add(observer);
            }
            TaskChangedNotify(null, TaskEvent.TasksLoaded);
        }

        /// <summary>
        /// The task list is copied before the observer lock is taken, and all observers share that
        /// one copy; callbacks run while the observer lock is held.
        /// </summary>
        internal void TaskChangedNotify(Task task, TaskEvent tEvent)
        {
            List<Task> taskCopy = CopyTasks();
            lock (this.observers)
            {
                foreach (ITaskObserver observer in this.observers)
                    observer.OnTaskStatusChanged(taskCopy, task, tEvent);
            }
        }
        #endregion
        #endregion
    }
}
