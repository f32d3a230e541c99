/*
 * Abstract base for one link to a remote peer. Subclasses set RemoteIP and RemotePort and
 * implement raw writes; the base creates the Peer object tied to this link and starts with
 * Verified false. Message handlers reach the link through Message.Connection to reply.
 */
using System;

namespace Dalrarel.iXare.Core
{
    /// <summary>
    /// iXare连接
    /// </summary>
    internal abstract class Connection
    {
        #region 基本接口
        /// <summary>
        /// Milliseconds since system start (Environment.TickCount) when the link was created. The
        /// value wraps after about 24.9 days.
        /// </summary>
        internal readonly int CreateTimeTick;

        internal Connection(ConnectionType connectionType)
        {
            this.ConnectionType = connectionType;
            // Each connection owns one Peer built from itself. OnlineSwap reads its ActiveTime to
            // decide whether to send.
            this.Peer = new Peer(this);
            this.Verified = false;

            this.CreateTimeTick = Environment.TickCount;
        }

        /// <summary>
        /// 连接类型
        /// </summary>
        internal ConnectionType ConnectionType { private set; get; }


        internal Peer Peer { private set; get; }

        /// <summary>
        /// 远端IP
        /// </summary>
        public string RemoteIP { protected set; get; }

        /// <summary>
        /// 远端端口
        /// </summary>
        public int RemotePort { protected set; get; }

        /// <summary>
        /// 连接目的
        /// </summary>
        internal ConnectPurpose Purpose { set; get; }


        /// <summary>
        /// 附加数据
        /// </summary>
        internal object Tag { set; get; }


        /// <summary>
        /// 写入连接数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        internal abstract void Write(byte[] data, int start, int length);

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        internal virtual void Write(byte[] data)
        {
            // Null or empty buffers are ignored, so subclasses never see a zero-length write from
            // this overload.
            if (data == null || data.Length == 0)
            {
                return;
            }
            this.Write(data, 0, data.Length);
        }


        internal abstract void Disconnect();




        #endregion
        
        #region 共享文件系统标记
        /// <summary>
        /// 是否已经过验证(验证包过期或不正确的连接都将断开)
        /// </summary>
        internal bool Verified { set; get; }


        #endregion

    }
}
