/*
 * A Connection subclass of the TCP type that reports an empty remote IP and port 0.
 */
using System.Net.Sockets;


namespace Dalrarel.iXare.Core.Connections
{
    //还没有实现
    internal class TCPConnection : Connection
    {
        internal TCPConnection()
            : base(ConnectionType.TCPConnection)
        {
            this.RemoteIP = string.Empty;
            this.RemotePort = 0;
        }

        internal override void Write(byte[] data, int start, int length)
        {
            
        }

        internal override void Disconnect()
        {
        }
    }
}
