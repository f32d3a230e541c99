/*
 * Dialog that loads current settings into its fields, lets the user browse for folders, and on OK
 * validates, creates both folders and assigns the values back to iXareConfig. Loading and writing
 * each use their own config instance in a using block. Cancel closes through its DialogResult
 * without writing. DialogResult.OK is set only after every value has been assigned.
 */
using System;
using System.Windows.Forms;

using Dalrarel.iXare.Core;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.UI
{
    /// <summary>
    /// First-start settings: peer name, folders, ports and UPnP. Nothing is written to the config
    /// until OK is clicked with a peer name and both folders given.
    /// </summary>
    internal class StartupConfigForm : Form
    {
        private System.ComponentModel.IContainer components;

        private GroupBox groupBox1;
        private Label lblPeerName;
        private TextBox txtPeerName;
        private Label lblCustomName;
        private TextBox txtCustomName;
        private Label lblShareFolder;
        private TextBox txtShareFolder;
        private Button btnShareFolder;
        private Label lblDownloadFolder;
        private TextBox txtDownloadFolder;
        private Button btnDownloadFolder;
        private Label lblUDPPort;
        private NumericUpDown nudUDPPort;
        private Label lblTCPPort;
        private NumericUpDown nudTCPPort;
        private CheckBox chkUPNP;
        private Button btnOk;
        private Button btnCancel;

        #region UI
        internal StartupConfigForm()
        {
            InitializeComponent();

            // Disposed as soon as the fields are filled.
            using (iXareConfig config = new iXareConfig())
            {
                txtPeerName.Text = config.PeerName;
                txtCustomName.Text = config.CustomName;
                txtShareFolder.Text = config.ShareFolder;
                txtDownloadFolder.Text = config.DownloadFolder;
                // NumericUpDown.Value throws ArgumentOutOfRangeException if the stored port lies
                // outside the 1000 to 9999 range set in InitializeComponent.
                nudUDPPort.Value = config.UDPPort;
                nudTCPPort.Value = config.TCPPort;
                chkUPNP.Checked = config.EnableUPNP;
            }
        }

        #region Events
        void BtnShareFolderClick(object sender, EventArgs e)
        {
            // The chosen folder is placed in the text box.
            FolderAssistor.Select(txtShareFolder);
        }

        void BtnDownloadFolderClick(object sender, EventArgs e)
        {
            FolderAssistor.Select(txtDownloadFolder);
        }

        void BtnOkClick(object sender, EventArgs e)
        {
            // The dialog stays open on a refusal, so the user can correct the field.
            if (txtPeerName.Text.Trim().Length == 0)
            {
                MessageBox.Show("请输入节点名称", Text);
                return;
            }
            if (txtShareFolder.Text.Trim().Length == 0 || txtDownloadFolder.Text.Trim().Length == 0)
            {
                MessageBox.Show("请选择共享文件夹和下载文件夹", Text);
                return;
            }

            // Both folders are created before any value is written to the config.
            FolderAssistor.CreateFolder(txtShareFolder.Text.Trim());
            FolderAssistor.CreateFolder(txtDownloadFolder.Text.Trim());

            using (iXareConfig config = new iXareConfig())
            {
                // Names are stored untrimmed, unlike the folders. A blank-only name was refused
                // above, but surrounding spaces are kept.
                config.PeerName = txtPeerName.Text;
                config.CustomName = txtCustomName.Text;
                config.ShareFolder = txtShareFolder.Text.Trim();
                config.DownloadFolder = txtDownloadFolder.Text.Trim();
                // The controls' range already limits the decimal, so the cast to int cannot
                // overflow.
                config.UDPPort = (int)nudUDPPort.Value;
                config.TCPPort = (int)nudTCPPort.Value;
                config.EnableUPNP = chkUPNP.Checked;
            }
            // Setting DialogResult closes the modal dialog and gives OK to ShowDialog.
            DialogResult = DialogResult.OK;
        }
        #endregion

        #endregion

        #region 自动生成
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// btnOk has no DialogResult of its own, so it closes the dialog only through BtnOkClick.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblPeerName = new System.Windows.Forms.Label();
            this.txtPeerName = new System.Windows.Forms.TextBox();
            this.lblCustomName = new System.Windows.Forms.Label();
            this.txtCustomName = new System.Windows.Forms.TextBox();
            this.lblShareFolder = new System.Windows.Forms.Label();
            this.txtShareFolder = new System.Windows.Forms.TextBox();
            this.btnShareFolder = new System.Windows.Forms.Button();
            this.lblDownloadFolder = new System.Windows.Forms.Label();
            this.txtDownloadFolder = new System.Windows.Forms.TextBox();
            this.btnDownloadFolder = new System.Windows.Forms.Button();
            this.lblUDPPort = new System.Windows.Forms.Label();
            this.nudUDPPort = new System.Windows.Forms.NumericUpDown();
            this.lblTCPPort = new System.Windows.Forms.Label();
            this.nudTCPPort = new System.Windows.Forms.NumericUpDown();
            this.chkUPNP = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudUDPPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudTCPPort)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblPeerName);
            this.groupBox1.Controls.Add(this.txtPeerName);
            this.groupBox1.Controls.Add(this.lblCustomName);
            this.groupBox1.Controls.Add(this.txtCustomName);
            this.groupBox1.Controls.Add(this.lblShareFolder);
            this.groupBox1.Controls.Add(this.txtShareFolder);
            this.groupBox1.Controls.Add(this.btnShareFolder);
            this.groupBox1.Controls.Add(this.lblDownloadFolder);
            this.groupBox1.Controls.Add(this.txtDownloadFolder);
            this.groupBox1.Controls.Add(this.btnDownloadFolder);
            this.groupBox1.Controls.Add(this.lblUDPPort);
            this.groupBox1.Controls.Add(this.nudUDPPort);
            this.groupBox1.Controls.Add(this.lblTCPPort);
            this.groupBox1.Controls.Add(this.nudTCPPort);
            this.groupBox1.Controls.Add(this.chkUPNP);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(480, 226);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "节点设置";
            // 
            // lblPeerName
            // 
            this.lblPeerName.Location = new System.Drawing.Point(16, 27);
            this.lblPeerName.Name = "lblPeerName";
            this.lblPeerName.Size = new System.Drawing.Size(90, 16);
            this.lblPeerName.Text = "节点名称:";
            // 
            // txtPeerName
            // 
            this.txtPeerName.Location = new System.Drawing.Point(112, 24);
            this.txtPeerName.MaxLength = 20;
            this.txtPeerName.Name = "txtPeerName";
            this.txtPeerName.Size = new System.Drawing.Size(250, 21);
            this.txtPeerName.TabIndex = 0;
            // 
            // lblCustomName
            // 
            this.lblCustomName.Location = new System.Drawing.Point(16, 57);
            this.lblCustomName.Name = "lblCustomName";
            this.lblCustomName.Size = new System.Drawing.Size(90, 16);
            this.lblCustomName.Text = "自定义名称:";
            // 
            // txtCustomName
            // 
            this.txtCustomName.Location = new System.Drawing.Point(112, 54);
            this.txtCustomName.MaxLength = 50;
            this.txtCustomName.Name = "txtCustomName";
            this.txtCustomName.Size = new System.Drawing.Size(250, 21);
            this.txtCustomName.TabIndex = 1;
            // 
            // lblShareFolder
            // 
            this.lblShareFolder.Location = new System.Drawing.Point(16, 87);
            this.lblShareFolder.Name = "lblShareFolder";
            this.lblShareFolder.Size = new System.Drawing.Size(90, 16);
            this.lblShareFolder.Text = "共享文件夹:";
            // 
            // txtShareFolder
            // 
            this.txtShareFolder.Location = new System.Drawing.Point(112, 84);
            this.txtShareFolder.Name = "txtShareFolder";
            this.txtShareFolder.Size = new System.Drawing.Size(250, 21);
            this.txtShareFolder.TabIndex = 2;
            // 
            // btnShareFolder
            // 
            this.btnShareFolder.Location = new System.Drawing.Point(370, 83);
            this.btnShareFolder.Name = "btnShareFolder";
            this.btnShareFolder.Size = new System.Drawing.Size(95, 23);
            this.btnShareFolder.TabIndex = 3;
            this.btnShareFolder.Text = "浏览(&S)...";
            this.btnShareFolder.UseVisualStyleBackColor = true;
            this.btnShareFolder.Click += new System.EventHandler(this.BtnShareFolderClick);
            // 
            // lblDownloadFolder
            // 
            this.lblDownloadFolder.Location = new System.Drawing.Point(16, 117);
            this.lblDownloadFolder.Name = "lblDownloadFolder";
            this.lblDownloadFolder.Size = new System.Drawing.Size(90, 16);
            this.lblDownloadFolder.Text = "下载文件夹:";
            // 
            // txtDownloadFolder
            // 
            this.txtDownloadFolder.Location = new System.Drawing.Point(112, 114);
            this.txtDownloadFolder.Name = "txtDownloadFolder";
            this.txtDownloadFolder.Size = new System.Drawing.Size(250, 21);
            this.txtDownloadFolder.TabIndex = 4;
            // 
            // btnDownloadFolder
            // 
            this.btnDownloadFolder.Location = new System.Drawing.Point(370, 113);
            this.btnDownloadFolder.Name = "btnDownloadFolder";
            this.btnDownloadFolder.Size = new System.Drawing.Size(95, 23);
            this.btnDownloadFolder.TabIndex = 5;
            this.btnDownloadFolder.Text = "浏览(&D)...";
            this.btnDownloadFolder.UseVisualStyleBackColor = true;
            this.btnDownloadFolder.Click += new System.EventHandler(this.BtnDownloadFolderClick);
            // 
            // lblUDPPort
            // 
            this.lblUDPPort.Location = new System.Drawing.Point(16, 147);
            this.lblUDPPort.Name = "lblUDPPort";
            this.lblUDPPort.Size = new System.Drawing.Size(90, 16);
            this.lblUDPPort.Text = "UDP端口:";
            // 
            // nudUDPPort
            // 
            this.nudUDPPort.Location = new System.Drawing.Point(112, 144);
            this.nudUDPPort.Maximum = new decimal(new int[] { 9999, 0, 0, 0 });
            this.nudUDPPort.Minimum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nudUDPPort.Name = "nudUDPPort";
            this.nudUDPPort.Size = new System.Drawing.Size(80, 21);
            this.nudUDPPort.TabIndex = 6;
            this.nudUDPPort.Value = new decimal(new int[] { 6200, 0, 0, 0 });
            // 
            // lblTCPPort
            // 
            this.lblTCPPort.Location = new System.Drawing.Point(210, 147);
            this.lblTCPPort.Name = "lblTCPPort";
            this.lblTCPPort.Size = new System.Drawing.Size(70, 16);
            this.lblTCPPort.Text = "TCP端口:";
            // 
            // nudTCPPort
            // 
            this.nudTCPPort.Location = new System.Drawing.Point(282, 144);
            this.nudTCPPort.Maximum = new decimal(new int[] { 9999, 0, 0, 0 });
            this.nudTCPPort.Minimum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nudTCPPort.Name = "nudTCPPort";
            this.nudTCPPort.Size = new System.Drawing.Size(80, 21);
            this.nudTCPPort.TabIndex = 7;
            this.nudTCPPort.Value = new decimal(new int[] { 6201, 0, 0, 0 });
            // 
            // chkUPNP
            // 
            this.chkUPNP.Location = new System.Drawing.Point(112, 180);
            this.chkUPNP.Name = "chkUPNP";
            this.chkUPNP.Size = new System.Drawing.Size(300, 20);
            this.chkUPNP.TabIndex = 8;
            this.chkUPNP.Text = "启用UPnP，在路由器上映射端口(&U)";
            this.chkUPNP.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(336, 252);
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
            this.btnCancel.Location = new System.Drawing.Point(417, 252);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "取消(&C)";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // StartupConfigForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(504, 287);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartupConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "iXare 首次运行设置";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudUDPPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudTCPPort)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
