/*
 * Lets the user collect files and folders to share, then hands them to the share manager. Picks
 * accumulate in two lists, and duplicates are dropped by a case-insensitive path comparison. Every
 * change rebuilds the list box and re-evaluates the OK button. Pressing OK registers each file and
 * then each folder with ShareManager and closes the dialog with an OK result. The lists stay
 * readable afterwards through two properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.SharePublish;

namespace Dalrarel.iXare.UI
{
    internal class AddShareForm:Form
    {
        private System.ComponentModel.IContainer components;
        
        private OpenFileDialog ofdFile;
        private FolderBrowserDialog fbdFolder;
        private Button btnClear;
        private Button btnCancel;
        private Button btnOk;
        private ListBox lsbShared;
        private Button btnAddFile;
        private Button btnAddFolder;
        private GroupBox groupBox1;
        private List<string> sharedFiles = new List<string>();
        private List<string> sharedFolders = new List<string>();

        #region UI
        internal AddShareForm()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Shows folders first, wrapped in brackets, then files. OK stays enabled only while at
        /// least one entry is listed, so an empty selection can never be confirmed.
        /// </summary>
        private void RefreshShared()
        {
            lsbShared.Items.Clear();
            foreach (string folder in sharedFolders)
            {
                lsbShared.Items.Add(string.Format("[{0}]",folder));
            }
            foreach (string item in sharedFiles)
            {
                lsbShared.Items.Add(item);
            }

            btnOk.Enabled = lsbShared.Items.Count > 0;
        }

        #region Events
        /// <summary>
        /// Emptying both lists and refreshing also disables OK again.
        /// </summary>
        void BtnClearClick(object sender, EventArgs e)
        {
            sharedFiles.Clear();
            sharedFolders.Clear();
            RefreshShared();
        }
        void BtnAddFileClick(object sender, EventArgs e)
        {
            // A file of exactly the largest share size is accepted.
            if (ofdFile.ShowDialog() == DialogResult.OK)
            {
                FileInfo fileInfo;
                bool add;
                foreach (string file in ofdFile.FileNames)
                {
                    fileInfo = new FileInfo(file);
                    // Paths that no longer exist are skipped without a message.
                    if (fileInfo.Exists)
                    {
                        if (fileInfo.Length > Constants.MAX_SHARE_FILE_SIZE)
                        {
                            // The limit is shown in MB. The oversized file is skipped, and the
                            // rest of the selection is still processed.
                            MessageBox.Show(string.Format("对不起，目前暂不支持发布大小超过{0}M的共享文件:{1}", Constants.MAX_SHARE_FILE_SIZE / 1024 / 1024, fileInfo.Name));
                            continue;
                        }

                        add = true;
                        // Compares upper-cased full paths, so C:\A.txt and c:\a.TXT count as one
                        // file.
                        foreach (string sharedFile in sharedFiles)
                        {
                            if (sharedFile.ToUpper() == file.ToUpper())
                            {
                                add = false;
                                break;
                            }
                        }
                        if (add)
                        {
                            sharedFiles.Add(file);
                        }
                    }
                }
                // Runs once after the whole selection, even if every file was rejected.
                RefreshShared();
            }
        }
        void BtnAddFolderClick(object sender, EventArgs e)
        {
            if (fbdFolder.ShowDialog() == DialogResult.OK)
            {
                bool add = true;
                foreach (string folder in sharedFolders)
                {
                    if (folder.ToUpper() == fbdFolder.SelectedPath.ToUpper())
                    {
                        add = false;
                        break;
                    }
                }
                if (add)
                {
                    sharedFolders.Add(fbdFolder.SelectedPath);
                }
                RefreshShared();
            }
        }
        /// <summary>
        /// Files are registered before folders. Setting DialogResult closes the modal form and
        /// reports OK to the caller.
        /// </summary>
        void BtnOkClick(object sender, EventArgs e)
        {
            foreach (string file in sharedFiles)
            {
                ShareManager.TheShareManager.AddShareFile(file);
            }
            foreach (string folder in sharedFolders)
            {
                ShareManager.TheShareManager.AddShareFolder(folder);
            }
            DialogResult = DialogResult.OK;
        }

        #endregion

        #endregion

        /// <summary>
        /// Returns the form's own list, not a copy, so changes a caller makes also show up in the
        /// form.
        /// </summary>
        internal List<string> SharedFolders
        {
            get { return sharedFolders; }
        }
        internal List<string> SharedFiles
        {
            get { return sharedFiles; }
        }

        #region 自动生成
        /// <summary>
        /// Disposes the designer component container only when disposing and when it is not null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK starts disabled to match the empty list, and the folder button starts disabled. Enter
        /// and Escape map to OK and Cancel, and the file dialog allows several files at once.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.btnAddFolder = new System.Windows.Forms.Button();
            this.btnAddFile = new System.Windows.Forms.Button();
            this.lsbShared = new System.Windows.Forms.ListBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.fbdFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.ofdFile = new System.Windows.Forms.OpenFileDialog();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnClear);
            this.groupBox1.Controls.Add(this.btnAddFolder);
            this.groupBox1.Controls.Add(this.btnAddFile);
            this.groupBox1.Controls.Add(this.lsbShared);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(587, 294);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "添加的共享文件和文件夹";
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(22, 260);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(75, 23);
            this.btnClear.TabIndex = 1;
            this.btnClear.Text = "清除(&L)";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.BtnClearClick);
            // 
            // btnAddFolder
            // 
            this.btnAddFolder.Enabled = false;
            this.btnAddFolder.Location = new System.Drawing.Point(466, 260);
            this.btnAddFolder.Name = "btnAddFolder";
            this.btnAddFolder.Size = new System.Drawing.Size(95, 23);
            this.btnAddFolder.TabIndex = 3;
            this.btnAddFolder.Text = "添加文件夹(&D)";
            this.btnAddFolder.UseVisualStyleBackColor = true;
            this.btnAddFolder.Click += new System.EventHandler(this.BtnAddFolderClick);
            // 
            // btnAddFile
            // 
            this.btnAddFile.Location = new System.Drawing.Point(365, 260);
            this.btnAddFile.Name = "btnAddFile";
            this.btnAddFile.Size = new System.Drawing.Size(95, 23);
            this.btnAddFile.TabIndex = 2;
            this.btnAddFile.Text = "添加文件(&F)";
            this.btnAddFile.UseVisualStyleBackColor = true;
            this.btnAddFile.Click += new System.EventHandler(this.BtnAddFileClick);
            // 
            // lsbShared
            // 
            this.lsbShared.FormattingEnabled = true;
            this.lsbShared.ItemHeight = 12;
            this.lsbShared.Location = new System.Drawing.Point(6, 20);
            this.lsbShared.Name = "lsbShared";
            this.lsbShared.Size = new System.Drawing.Size(575, 232);
            this.lsbShared.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(411, 326);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "确定(&O)";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.BtnOkClick);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(492, 326);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "取消(&C)";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ofdFile
            // 
            this.ofdFile.FileName = "openFileDialog1";
            this.ofdFile.Multiselect = true;
            // 
            // AddShareForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(611, 357);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddShareForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "添加共享文件和文件夹";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
