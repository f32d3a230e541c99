/*
 * Modal dialog that shows one peer's fields as a single multi-line label. Most values come from
 * the grid row, and the two ports come from the PeerInfo the row returns. The close button is both
 * the accept and the cancel button, so Enter and Escape both close the dialog.
 */
using System.Windows.Forms;

using Dalrarel.iXare.Core;

namespace Dalrarel.iXare.UI
{
    /// <summary>
    /// Read-only view of one online peer; the IP address is shown masked as in the peer grid.
    /// </summary>
    internal class PeerPropertyForm : Form
    {
        private System.ComponentModel.IContainer components;

        private GroupBox groupBox1;
        private Label lblValues;
        private Button btnClose;

        #region UI
        internal PeerPropertyForm(ActivePeerRow peer)
        {
            InitializeComponent();

            // Only the ports are taken from PeerInfo; every other field comes from the row.
            PeerInfo peerInfo = peer.GetPeerInfo();
            // The label breaks lines at each \n.
            lblValues.Text = string.Format(
                "节点ID:  {0}\n节点名称:  {1}\n自定义名称:  {2}\nIP地址:  {3}\nUDP端口:  {4}\nTCP端口:  {5}\n最后活动时间:  {6}",
                peer.PeerID, peer.PeerName, peer.CustomName, peer.IPAddress,
                peerInfo.UDPPort, peerInfo.TCPPort, peer.LastActiveTime);
        }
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

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblValues = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblValues);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(420, 150);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "在线用户属性";
            // 
            // lblValues
            // 
            this.lblValues.Location = new System.Drawing.Point(12, 22);
            this.lblValues.Name = "lblValues";
            this.lblValues.Size = new System.Drawing.Size(398, 118);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(357, 172);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "关闭(&C)";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // PeerPropertyForm
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(444, 207);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PeerPropertyForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "在线用户属性";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
