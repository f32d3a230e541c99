/*
 * A Connection subclass of the Bluetooth type that reports an empty remote IP and port 0.
 */
using System.Net.Sockets;


namespace Dalrarel.iXare.Core.Connections
{
    internal class BlueToothConnection : Connection
    {
        internal BlueToothConnection()
            : base(ConnectionType.BlueToothConnection)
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
