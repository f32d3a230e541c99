/*
 * A Connection backed by a MagicUdpBridge. Writes copy the requested slice and send it as one
 * datagram to the stored remote endpoint.
 */
using System;


namespace Dalrarel.iXare.Core.Connections
{
    /// <summary>
    /// MagicUDP连接
    /// </summary>
    internal class MagicUdpConnection : Connection
    {
        private MagicUdpBridge bridge;

        internal MagicUdpConnection(MagicUdpBridge bridge, string ip, int port)
            : base(ConnectionType.MagicUdpConnection)
        {
            this.bridge = bridge;
            this.RemoteIP = ip;
            this.RemotePort = port;
            // Set true at construction and never changed by this class.
            this.IsConnected = true;
        }

        internal override void Write(byte[] data, int start, int length)
        {
            // Invalid ranges are ignored silently. For example, start 4 with length 8 on a 10-byte
            // array is dropped because 12 > 10.
            if (data == null || start < 0 || length < 1 || start + length > data.Length)
            {
                return;
            }

            // The slice is copied into its own array because the bridge sends whole arrays only.
            byte[] buffer = new byte[length];
            Array.Copy(data, start, buffer, 0, length);
            bridge.DirectSend(this.RemoteIP, this.RemotePort, buffer);
        }

        internal override void Disconnect()
        {
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        internal bool IsConnected { private set; get; }
    }
}
