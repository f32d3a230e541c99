namespace Dalrarel.iXare.Core
{
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime.Serialization.Formatters.Binary;
    using Dalrarel.iXare.Core.Messages;
    using Dalrarel.iXare.Core.SystemMessages;
    using Dalrarel.Tools;

    class Serializer
    {
        BinaryFormatter bFormatter = new BinaryFormatter();
        MemoryStream memoryBuffer = new MemoryStream();

        internal Serializer()
        { }

        internal byte[] ToBytes(Message msg)
        {
            memoryBuffer.SetLength(0);
            memoryBuffer.Position = 0;
            bFormatter.Serialize(memoryBuffer, msg);
            return memoryBuffer.GetBuffer();
        }

        internal Message FromBytes(byte[] bytes)
        {
            this.memoryBuffer.SetLength(0);
            this.memoryBuffer.Position = 0;
            this.memoryBuffer.Write(bytes, 0, bytes.Length);
            this.memoryBuffer.Position = 0;

            return (Message)bFormatter.Deserialize(this.memoryBuffer);
        }

    }

}
