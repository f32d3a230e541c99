/*
 * Main window with four tabbed grids and a log box. Engine observer callbacks build fresh row
 * lists on the calling thread, and only the DataSource assignment is posted to the UI thread. The
 * form registers as observer in Load, once its handle exists. A one-second timer refreshes peers
 * through ActivePeerHelper, repaints the task grid and drains queued log entries. Buttons act on
 * the one selected row, turning it back into a publish ID or file hash for the engine singletons.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.Core.Tasks;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.UI
{
    /// <summary>
    /// The main window: my shares, found files, tasks, online peers and the engine log. The
    /// engine's observer calls come on its own threads and are handed to the UI thread.
    /// </summary>
    internal class MainForm : Form, ISharePublishObserver, ITaskObserver
    {
        private System.ComponentModel.IContainer components;

        private TabControl tabMain;
        private TabPage tabMyShares;
        private TabPage tabFound;
        private TabPage tabTasks;
        private TabPage tabPeers;
        private DataGridView dgvMyShares;
        private Button btnAddShare;
        private Label lblKeywords;
        private TextBox txtKeywords;
        private Button btnSearch;
        private DataGridView dgvFound;
        private Button btnDownload;
        private Button btnRemovePublish;
        private DataGridView dgvTasks;
        private Button btnDeleteTask;
        private DataGridView dgvPeers;
        private Button btnPeerProperty;
        private TextBox txtLog;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so TimerTick can touch controls directly.
        /// </summary>
        private Timer timer;

        private ActivePeerHelper activePeerHelper;
        /// <summary>
        /// The helper receives 0 on the first tick, then 1, 2 and so on.
        /// </summary>
        private int timerSeconds;

        #region UI
        internal MainForm(Xare engine)
        {
            InitializeComponent();

            // The port is read only once, here.
            this.Text = string.Format("iXare - 局域网文件共享 (UDP {0})", engine.UDPPort);
            // Alternating bound property name and header text. The same set serves both file
            // grids, since both bind SharedFileRow.
            string[] fileColumns = { "FileName", "文件名", "Extension", "类型", "SizeText", "大小",
                "CreateTime", "创建时间", "LastWriteTime", "修改时间" };
            AddColumns(dgvMyShares, fileColumns);
            AddColumns(dgvFound, fileColumns);
            // Each even entry must match a property of TaskRow for its cells to fill.
            AddColumns(dgvTasks, "Sequence", "序号", "FileName", "文件名", "Status", "状态",
                "Priviledge", "优先级", "Size", "大小", "Finished", "已完成", "Progress", "进度",
                "Speed", "速度", "LeftTime", "剩余时间", "CreateTime", "开始时间");
            AddColumns(dgvPeers, "Sequence", "序号", "PeerName", "节点名称", "CustomName", "自定义名称",
                "IPAddress", "IP地址", "LastActiveTime", "最后活动时间");

            // From here on the helper fills the peer grid.
            activePeerHelper = new ActivePeerHelper(dgvPeers);
        }

        private static void AddColumns(DataGridView grid, params string[] propertyAndHeaders)
        {
            // With this off, only the listed columns appear when DataSource is set.
            grid.AutoGenerateColumns = false;
            // A trailing odd entry is ignored.
            for (int i = 0; i + 1 < propertyAndHeaders.Length; i += 2)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = propertyAndHeaders[i],
                    HeaderText = propertyAndHeaders[i + 1],
                    Name = propertyAndHeaders[i]
                });
            }
        }

        /// <summary>
        /// Hands an engine callback to the UI thread; calls that come before the window has a
        /// handle or after it is gone are dropped.
        /// </summary>
        private void RunOnUI(MethodInvoker action)
        {
            // BeginInvoke throws before a handle exists, so such updates are dropped rather than
            // queued. BeginInvoke also returns without waiting, so the engine thread is not
            // blocked.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        private static T SelectedRow<T>(DataGridView grid) where T : class
        {
            // MultiSelect is off, so at most one row is checked. The method gives null when
            // nothing is selected or the bound item is another type.
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row.DataBoundItem is T)
                {
                    return row.DataBoundItem as T;
                }
            }
            return null;
        }

        #region ISharePublishObserver, ITaskObserver
        public void OnShareEntityUpdated(List<ShareEntity> shares)
        {
            // A new list each call replaces the grid's whole contents rather than editing rows in
            // place.
            List<SharedFileRow> rows = new List<SharedFileRow>();
            foreach (ShareEntity se in shares)
            {
                rows.Add(new SharedFileRow(se));
            }
            RunOnUI(() => dgvMyShares.DataSource = rows);
        }

        public void OnReceivePublishChanged(List<PublishInformation> pubInfos)
        {
            List<SharedFileRow> rows = new List<SharedFileRow>();
            foreach (PublishInformation pi in pubInfos)
            {
                rows.Add(new SharedFileRow(pi.Publish));
            }
            RunOnUI(() => dgvFound.DataSource = rows);
        }

        public void OnTaskStatusChanged(List<Task> allTasks, Task task, TaskEvent taskEvent)
        {
            List<TaskRow> rows = new List<TaskRow>();
            foreach (Task t in allTasks)
            {
                // Numbers rows from 1 in the order of allTasks.
                rows.Add(new TaskRow(rows.Count + 1, t));
            }
            RunOnUI(() => dgvTasks.DataSource = rows);
        }
        #endregion

        #region Events
        void MainFormLoad(object sender, EventArgs e)
        {
            // Hooked once the window has a handle, since both report at once.
            ShareManager.TheShareManager.AddObserver(this);
            TransferService.TheTransferService.HookObserver(this);
            // The tick counter starts advancing only from here.
            timer.Start();
        }

        void TimerTick(object sender, EventArgs e)
        {
            activePeerHelper.ShowActivePeers(timerSeconds++);
            // Redraws cells from the bound rows without rebinding.
            dgvTasks.Refresh();

            LogEntity log;
            // Loops until Fetch gives null, so every queued entry is written on each tick.
            while ((log = IXareLog.Fetch()) != null)
            {
                // Each entry becomes one line: time, module in brackets, then the text.
                txtLog.AppendText(string.Format("{0:HH:mm:ss} [{1}] {2}{3}",
                    log.Time, log.Module, log.Text, Environment.NewLine));
            }
        }

        void BtnAddShareClick(object sender, EventArgs e)
        {
            // Shown modally and disposed once closed.
            using (AddShareForm addShareForm = new AddShareForm())
            {
                addShareForm.ShowDialog(this);
            }
        }

        void BtnSearchClick(object sender, EventArgs e)
        {
            // Earlier search results are cleared first so they do not mix with answers to this
            // query.
            ShareManager.TheShareManager.ClearPublish(PublishType.SearchResult);
            ShareManager.TheShareManager.Search(SearchPoint.Name | SearchPoint.Description | SearchPoint.Comments,
                txtKeywords.Text, string.Empty);
        }

        void BtnDownloadClick(object sender, EventArgs e)
        {
            SharedFileRow row = SelectedRow<SharedFileRow>(dgvFound);
            if (row != null)
            {
                // The publish ID is derived from the row's file hash and piece length, the same
                // way as for removal below.
                ShareManager.TheShareManager.StartDownload(Hash.GetPublishID(row.FileHash, row.PieceLength));
            }
        }

        void BtnRemovePublishClick(object sender, EventArgs e)
        {
            SharedFileRow row = SelectedRow<SharedFileRow>(dgvFound);
            if (row != null)
            {
                ShareManager.TheShareManager.RemovePublish(Hash.GetPublishID(row.FileHash, row.PieceLength));
            }
        }

        void BtnDeleteTaskClick(object sender, EventArgs e)
        {
            TaskRow row = SelectedRow<TaskRow>(dgvTasks);
            if (row != null)
            {
                // The task is found by its file hash.
                TransferService.TheTransferService.DeleteTask(row.GetTask().FileHash, true);
            }
        }

        void BtnPeerPropertyClick(object sender, EventArgs e)
        {
            // Also wired to the peer grid's double-click.
            activePeerHelper.ShowPeerProperty();
        }
        #endregion

        #endregion

        #region 自动生成
        protected override void Dispose(bool disposing)
        {
            // components owns the timer, so disposing the form disposes it too.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static DataGridView CreateGrid(string name)
        {
            // Shared grid setup: read-only, single full-row selection, no user-added or deleted
            // rows, anchored on all sides to grow with the tab.
            return new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Location = new System.Drawing.Point(6, 6),
                MultiSelect = false,
                Name = name,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Size = new System.Drawing.Size(756, 300)
            };
        }

        private static Button CreateButton(string name, string text, int x, EventHandler click)
        {
            // Placed on a fixed row near the bottom and anchored bottom-right, so the button
            // follows resizes.
            Button button = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new System.Drawing.Point(x, 312),
                Name = name,
                Size = new System.Drawing.Size(95, 23),
                Text = text,
                UseVisualStyleBackColor = true
            };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Builds the four tabs, the log box docked at the bottom and the one-second timer, and
        /// hooks Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabMyShares = new System.Windows.Forms.TabPage();
            this.tabFound = new System.Windows.Forms.TabPage();
            this.tabTasks = new System.Windows.Forms.TabPage();
            this.tabPeers = new System.Windows.Forms.TabPage();
            this.dgvMyShares = CreateGrid("dgvMyShares");
            this.btnAddShare = CreateButton("btnAddShare", "添加共享(&A)", 667, this.BtnAddShareClick);
            this.lblKeywords = new System.Windows.Forms.Label();
            this.txtKeywords = new System.Windows.Forms.TextBox();
            this.btnSearch = CreateButton("btnSearch", "搜索(&S)", 467, this.BtnSearchClick);
            this.dgvFound = CreateGrid("dgvFound");
            this.btnDownload = CreateButton("btnDownload", "下载(&D)", 567, this.BtnDownloadClick);
            this.btnRemovePublish = CreateButton("btnRemovePublish", "移除(&R)", 667, this.BtnRemovePublishClick);
            this.dgvTasks = CreateGrid("dgvTasks");
            this.btnDeleteTask = CreateButton("btnDeleteTask", "删除任务(&X)", 667, this.BtnDeleteTaskClick);
            this.dgvPeers = CreateGrid("dgvPeers");
            this.btnPeerProperty = CreateButton("btnPeerProperty", "属性(&P)", 667, this.BtnPeerPropertyClick);
            this.txtLog = new System.Windows.Forms.TextBox();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.tabMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabMyShares);
            this.tabMain.Controls.Add(this.tabFound);
            this.tabMain.Controls.Add(this.tabTasks);
            this.tabMain.Controls.Add(this.tabPeers);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Name = "tabMain";
            this.tabMain.Size = new System.Drawing.Size(784, 370);
            this.tabMain.TabIndex = 0;
            // 
            // tabMyShares
            // 
            this.tabMyShares.Size = new System.Drawing.Size(776, 344);
            this.tabMyShares.Controls.Add(this.dgvMyShares);
            this.tabMyShares.Controls.Add(this.btnAddShare);
            this.tabMyShares.Name = "tabMyShares";
            this.tabMyShares.Text = "我的共享";
            // 
            // tabFound
            // 
            this.tabFound.Size = new System.Drawing.Size(776, 344);
            this.tabFound.Controls.Add(this.dgvFound);
            this.tabFound.Controls.Add(this.lblKeywords);
            this.tabFound.Controls.Add(this.txtKeywords);
            this.tabFound.Controls.Add(this.btnSearch);
            this.tabFound.Controls.Add(this.btnDownload);
            this.tabFound.Controls.Add(this.btnRemovePublish);
            this.tabFound.Name = "tabFound";
            this.tabFound.Text = "发现的文件";
            // 
            // lblKeywords
            // 
            this.lblKeywords.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.lblKeywords.Location = new System.Drawing.Point(6, 317);
            this.lblKeywords.Name = "lblKeywords";
            this.lblKeywords.Size = new System.Drawing.Size(60, 16);
            this.lblKeywords.Text = "关键字:";
            // 
            // txtKeywords
            // 
            this.txtKeywords.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtKeywords.Location = new System.Drawing.Point(68, 313);
            this.txtKeywords.Name = "txtKeywords";
            this.txtKeywords.Size = new System.Drawing.Size(390, 21);
            this.txtKeywords.TabIndex = 1;
            // 
            // tabTasks
            // 
            this.tabTasks.Size = new System.Drawing.Size(776, 344);
            this.tabTasks.Controls.Add(this.dgvTasks);
            this.tabTasks.Controls.Add(this.btnDeleteTask);
            this.tabTasks.Name = "tabTasks";
            this.tabTasks.Text = "传输任务";
            // 
            // tabPeers
            // 
            this.tabPeers.Size = new System.Drawing.Size(776, 344);
            this.tabPeers.Controls.Add(this.dgvPeers);
            this.tabPeers.Controls.Add(this.btnPeerProperty);
            this.tabPeers.Name = "tabPeers";
            this.tabPeers.Text = "在线用户";
            this.dgvPeers.DoubleClick += new System.EventHandler(this.BtnPeerPropertyClick);
            // 
            // txtLog
            // 
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(784, 140);
            this.txtLog.TabIndex = 1;
            // 
            // timer
            // 
            this.timer.Interval = 1000;
            this.timer.Tick += new System.EventHandler(this.TimerTick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 510);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.txtLog);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.MainFormLoad);
            this.tabMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
