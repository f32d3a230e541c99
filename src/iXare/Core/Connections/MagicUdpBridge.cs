/*
 * Adapts a MagicUDP socket to the gate. Each received datagram is wrapped in a new
 * MagicUdpConnection for its source address and passed to IXareGate.DirectReceive. DirectSend
 * parses the IP and sends raw bytes through the same socket. Start must run before DirectSend or
 * Dispose, because both use the instance that Start creates.
 */
using System;
using Dalrarel.Tools.MagicUDP;
using System.Net;


namespace Dalrarel.iXare.Core.Connections
{
    /// <summary>
    /// MagicUDP直连桥
    /// </summary>
    internal class MagicUdpBridge : IDirectPort, IDisposable
    {
        private MagicUDP magicUdp;
        private IXareGate ixaregate;

        internal MagicUdpBridge(IXareGate gate)
        {
            ixaregate = gate;
        }

        internal void Start(int magicUdpPort)
        {
            // Restarting deactivates and disposes any previous socket before a new one binds to
            // the given port.
            Stop();

            if (magicUdp != null)
            {
                magicUdp.Dispose();
            }

            magicUdp = new MagicUDP();
            magicUdp.Port = magicUdpPort;
            // The handler runs for every received datagram. It builds a fresh connection per
            // message, so no per-peer connection object is kept.
            magicUdp.ReceiveMessage += new ReceiveMessageEvent((mUdp, message) =>
            {
                //注意message.GetLoad必须检测,以便消除重复消息
                try
                {
                    MagicUdpConnection connection = new MagicUdpConnection(this, 
                        message.FromPoint.Address.ToString(), 
                        message.FromPoint.Port);

                    // Any exception from building the connection or from the gate's processing is
                    // swallowed, so one bad datagram does not escape into MagicUDP's receive
                    // callback.
                    ixaregate.DirectReceive(connection, message.GetLoad());
                }
                catch
                { }
            });
            magicUdp.Active = true;
        }

        internal void Stop()
        {
            if (magicUdp == null)
            {
                return;
            }

            magicUdp.Active = false;
        }

        /// <summary>
        /// 直接发送数据
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="data"></param>
        public void DirectSend(string ip, int port, byte[] data)
        {
            // IPAddress.Parse accepts only a literal address and throws FormatException for a host
            // name.
            magicUdp.SendMessage(new UdpMessage(data, new System.Net.IPEndPoint(IPAddress.Parse(ip), port)));
        }


        public void Dispose()
        {
            magicUdp.Dispose();
        }
    }
}
