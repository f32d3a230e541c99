namespace Dalrarel.iXare.Core
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using Dalrarel.iXare.Core.Messages;
    using Dalrarel.iXare.Core.SystemMessages;
    using Dalrarel.Tools;

    class Serializer
    {
        BinaryFormatter bFormatter = new BinaryFormatter() { Binder = new MessageBinder() };
        MemoryStream memoryBuffer = new MemoryStream();

        internal Serializer()
        { }

        /// <summary>
        /// The bytes returned are copied out of the buffer with ToArray, so reusing the buffer
        /// later does not change them.
        /// </summary>
        internal byte[] ToBytes(Message msg)
        {
            // Services send from their own threads and from the window's, so one serialization
            // at a time uses the buffer, and each caller gets its own copy of the bytes.
            lock (memoryBuffer)
            {
                memoryBuffer.SetLength(0);
                memoryBuffer.Position = 0;
                bFormatter.Serialize(memoryBuffer, msg);
                return memoryBuffer.ToArray();
            }
        }

        /// <summary>
        /// This resets and refills the shared buffer without a lock of its own. Calls on one
        /// instance must not overlap, so Gate calls it only while holding its lock on the instance.
        /// </summary>
        internal Message FromBytes(byte[] bytes)
        {
            this.memoryBuffer.SetLength(0);
            this.memoryBuffer.Position = 0;
            this.memoryBuffer.Write(bytes, 0, bytes.Length);
            this.memoryBuffer.Position = 0;

            return (Message)bFormatter.Deserialize(this.memoryBuffer);
        }

        /// <summary>
        /// Lets the formatter build only the program's own messages and their enums, whatever
        /// type names the received bytes carry.
        /// </summary>
        class MessageBinder : SerializationBinder
        {
            /// <summary>
            /// The assembly name sent by the peer is ignored. The type name is looked up only in
            /// the assembly that defines Message.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = typeof(Message).Assembly.GetType(typeName);
                if (type == null || !(type.IsEnum || typeof(Message).IsAssignableFrom(type)))
                {
                    throw new SerializationException("Not a message type: " + typeName);
                }
                return type;
            }
        }

    }

}
