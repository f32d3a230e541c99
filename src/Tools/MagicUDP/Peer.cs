/*
 * Represents one remote endpoint and its traffic. To send, it builds header-prefixed chunks from
 * one shared ChunkHead under headLock and hands them to an IChunkSender for queueing. A short
 * message goes as one chunk, and a longer one as a PrepareMessage announcement followed by
 * MessagePart chunks. To receive, ProcessReceivedChunk decodes the header, drops foreign
 * signatures or versions, returns short messages at once, and feeds parts to a MessageBuilder
 * keyed by message ID. Two unmanaged header buffers live until Dispose.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Dalrarel.Tools.MagicUDP
{
    class Peer : IDisposable
    {
        /// <summary>
        /// Guards head, which each send mutates field by field and then serializes per chunk.
        /// </summary>
        private object headLock = new object();

        private string localPeerID;
        //原始数据头
        private ChunkHead head;
        /// <summary>
        /// Unmanaged scratch buffer of HEAD_LENGTH bytes for serializing outgoing headers; freed in
        /// Dispose.
        /// </summary>
        private IntPtr pHead;
        /// <summary>
        /// Per-peer counter; the first message sent gets ID 1.
        /// </summary>
        private int messageID;
        /// <summary>
        /// Chunk payload size in KB, so 8 means 8192 bytes. It is also sent in the PrepareMessage
        /// header so the receiver slices the message the same way.
        /// </summary>
        private byte PMTUSizeKB = 8;

        private List<UdpMessage> sendingMessages = new List<UdpMessage>();
        /// <summary>
        /// Builders for partly received messages, keyed by the sender's message ID and locked on
        /// the dictionary itself.
        /// </summary>
        private Dictionary<int, MessageBuilder> msgBuilders = new Dictionary<int, MessageBuilder>();

        private IChunkSender chunkSender;

        /// <summary>
        /// Decoded header of the latest received chunk. It has its own unmanaged buffer, so
        /// receiving never touches the send-side header.
        /// </summary>
        private ChunkHead recvHead;
        private IntPtr pRecvHead;

        internal Peer(string localPeerID, IPEndPoint endPoint, IChunkSender cSender)
        {
            this.localPeerID = localPeerID;

            this.pHead = Marshal.AllocHGlobal(Chunk.HEAD_LENGTH);
            this.pRecvHead = Marshal.AllocHGlobal(Chunk.HEAD_LENGTH);

            this.head = Chunk.CreateHead();
            this.RemotePoint = endPoint;
            this.chunkSender = cSender;
            // Milliseconds from Environment.TickCount, which wraps to negative after about 24.9
            // days.
            this.LastActiveTime = Environment.TickCount;
        }

        internal int SendMessage(UdpMessage message)
        {
            // The ID is written into the message before any chunk is built, so the headers and the
            // returned ID agree.
            int msgID = Interlocked.Increment(ref messageID);
            message.MessageID = msgID;

            byte[] data;
            int pmtuSize, msgLength;

            Chunk chunk;

            lock (headLock) //为了提高性能，由记录对方发送过来的包头改成由本地对方记录；所以这里添加线程锁。
            {
                // Every header write and serialization happens inside the lock, so chunks from two
                // concurrent sends cannot carry a mix of header fields.
                data = message.GetLoad();

                head.MessageID = msgID;
                head.Master = message.Master;
                head.Extend = message.Extend;

                pmtuSize = this.PMTUSizeKB * 1024;

                if (data != null && data.Length > 0)
                {
                    msgLength = data.Length;

                    // For example, a message of exactly 8192 bytes goes as one ShortMessage, while
                    // one of 8193 bytes is split.
                    if (msgLength <= pmtuSize)
                    {
                        head.Command = (byte)ChunkCommand.ShortMessage;
                        //无须构建消息片段分段传送
                        chunkSender.SendChunk(this.CreateChunk(data));
                    }
                    else
                    {
                        head.Command = (byte)ChunkCommand.PrepareMessage;
                        head.MtuKB = PMTUSizeKB;
                        // For 20000 bytes this gives Chunk 3, Length 20000 and MtuKB 8. The
                        // receiver checks that (20000 - 1) / 8192 + 1 equals 3 before it creates a
                        // builder.
                        head.Chunk = (ushort)((msgLength + pmtuSize - 1) / pmtuSize);
                        head.Length = msgLength;
                        //发送P_M指挥包
                        chunkSender.SendChunk(this.CreateChunk());

                        head.Command = (byte)ChunkCommand.MessagePart;


                        // For 20000 bytes the parts start at 0, 8192 and 16384, with indices 0, 1
                        // and 2 and lengths 8192, 8192 and 3616. The announcement is queued ahead
                        // of them, which matters because a receiver drops parts whose ID has no
                        // builder.
                        for (int i = 0; i < data.Length; i += pmtuSize)
                        {
                            chunk = this.CreateChunk(data, i, pmtuSize);
                            if (chunk != null)
                            {
                                chunkSender.SendChunk(chunk);
                            }
                        }
                    }
                }
                else
                {
                    // A message with no payload is sent as a header-only ShortMessage.
                    head.Command = (byte)ChunkCommand.ShortMessage;
                    //仅消息标签，没有消息内容
                    chunkSender.SendChunk(this.CreateChunk());
                }
            }

            return message.MessageID;
        }

        private void HoldSendingMessage(UdpMessage msg)
        {
            lock (sendingMessages)
            {
                sendingMessages.Add(msg);
            }
        }

        internal Chunk Depart(UdpMessage message, int start, int mtuSize)
        {
            // The chunk takes its ID and other fields from whatever the shared head currently
            // holds.
            return CreateChunk(message.GetLoad(), start, mtuSize);
        }

        private Chunk CreateChunk(byte[] msgData, int dataStart, int dataLen)
        {
            if (msgData == null)
            {
                return null;
            }

            int msgLength = msgData.Length;

            if (msgLength < dataStart)
            {
                return null;
            }

            // Trims the last chunk to the bytes that remain; a dataStart equal to the message
            // length gives an empty chunk.
            int chunkSize = (dataStart + dataLen) > msgLength ? (msgLength - dataStart) : dataLen;

            byte[] data = new byte[chunkSize + Chunk.HEAD_LENGTH];

            this.head.Command = (byte)ChunkCommand.MessagePart;
            // The index is computed from the offset, so dataStart must be a multiple of dataLen.
            this.head.Chunk = (ushort)(dataStart / dataLen);
            this.head.Length = chunkSize;
            MessageBuilder.HeadToBytes(this.head, pHead, data);

            Array.Copy(msgData, dataStart, data, Chunk.HEAD_LENGTH, chunkSize);

            return new Chunk(data, this.RemotePoint);
        }

        private Chunk CreateChunk(byte[] data)
        {
            // Header and whole payload go in one buffer; null data gives a header-only chunk with
            // Length 0.
            int len = Chunk.HEAD_LENGTH + (data == null ? 0 : data.Length);
            byte[] bff = new byte[len];

            head.Length = len - Chunk.HEAD_LENGTH;
            MessageBuilder.HeadToBytes(this.head, pHead, bff);

            if (data != null)
            {
                Array.Copy(data, 0, bff, Chunk.HEAD_LENGTH, data.Length);
            }

            return new Chunk(bff, this.RemotePoint);
        }

        private Chunk CreateChunk(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return CreateChunk();
            }
            else
            {
                // Text is encoded as UTF-16 little-endian.
                return this.CreateChunk(Encoding.Unicode.GetBytes(text));
            }
        }

        private Chunk CreateChunk()
        {
            byte[] bff = new byte[Chunk.HEAD_LENGTH];
            MessageBuilder.HeadToBytes(this.head, pHead, bff);

            return new Chunk(bff, this.RemotePoint);
        }

        internal bool CheckReceiving()
        {
            // Always returns false.
            return false;
        }

        internal void UpdateLocalPeerID(string pid)
        {
            this.localPeerID = pid;
        }

        #region Dispose

        public void Dispose()
        {
            // Frees both header buffers; no chunk may be built or processed after this call.
            Marshal.FreeHGlobal(this.pHead);
            Marshal.FreeHGlobal(this.pRecvHead);
        }

        #endregion

        internal string PeerID
        {
            get;
            private set;
        }

        internal IPEndPoint RemotePoint
        {
            get;
            private set;
        }

        internal int LastActiveTime
        {
            get;
            private set;
        }

        #region 接收到的数据块的处理

        internal UdpMessage ProcessReceivedChunk(byte[] chunk, int chunkLength)
        {
            // Anything shorter than a header returns null before any decoding.
            if (chunk == null || chunkLength < Chunk.HEAD_LENGTH)
            {
                return null;
            }

            MessageBuilder.HeadFromBytes(chunk, pRecvHead, ref recvHead);

            if (recvHead.SIGNATURE != Chunk.CHUNK_SIGNATURE) //验证是否属于本系统的数据包
            {
                return null;
            }

            if (recvHead.Version != Chunk.CHUNK_VERSION)
            {
                return null;
            }

            UdpMessage ret = null;

            // Payload length is taken from the received length, not from the array length, because
            // the array may be a larger reused buffer.
            int dataLength = chunkLength - Chunk.HEAD_LENGTH;

            MessageBuilder mBuilder;
            byte[] data;

            switch ((ChunkCommand)recvHead.Command)
            {
                case ChunkCommand.Echo:

                    break;

                case ChunkCommand.Error:

                    break;

                case ChunkCommand.PrepareMessage:

                    int prepareMtu = recvHead.MtuKB * 1024;
                    // Only a consistent announcement creates a builder: MTU and length must be
                    // positive, and the chunk count must equal the ceiling of Length / MTU. A
                    // repeated announcement reuses the existing builder.
                    if (prepareMtu > 0 && recvHead.Length > 0
                        && (recvHead.Length - 1) / prepareMtu + 1 == recvHead.Chunk)
                    {
                        this.GetMessageBuilder(recvHead.MessageID, recvHead.Length, recvHead.MtuKB);
                    }

                    break;

                case ChunkCommand.RequestMessage:

                    break;

                case ChunkCommand.MessagePart:

                    mBuilder = this.GetMessageBuilder(recvHead.MessageID);
                    // The header's length must fit in the bytes actually received; MergeChunk
                    // checks the rest.
                    if (mBuilder != null && recvHead.Length >= 0 && recvHead.Length <= dataLength)
                    {
                        ret = mBuilder.MergeChunk(recvHead, chunk);
                        if (ret != null)
                        {
                            // Removing the finished builder means late duplicate parts for this ID
                            // find no builder and are ignored.
                            this.FreeMessageBuilder(recvHead.MessageID);
                        }
                    }

                    break;

                case ChunkCommand.MessageReceived:

                    break;

                case ChunkCommand.ShortMessage:
                case ChunkCommand.QuickMessage:

                    ret = new UdpMessage(recvHead.MessageID)
                    {
                        Master = recvHead.Master,
                        Extend = recvHead.Extend,
                        FromPoint = this.RemotePoint,
                    };
                    // The payload is copied out of the chunk buffer, so the message owns its
                    // bytes.
                    if (dataLength > 0)
                    {
                        data = new byte[dataLength];
                        Array.Copy(chunk, Chunk.HEAD_LENGTH, data, 0, dataLength);
                        ret.PutLoad(data);
                    }

                    break;

                case ChunkCommand.RequestPeerID:

                    break;

                case ChunkCommand.PeerID:

                    break;

                case ChunkCommand.RequestIPPort:

                    break;

                case ChunkCommand.IPPort:

                    break;

                case ChunkCommand.PMTUDiscover:

                    break;

                case ChunkCommand.PMTUResponse:

                    break;

                case ChunkCommand.PMTUSync:

                    break;

                case ChunkCommand.PMTUAccept:

                    break;

                default:

                    // An unknown command returns null without refreshing LastActiveTime. Every
                    // known command refreshes it, even one with no handling.
                    return null;
            }

            this.LastActiveTime = Environment.TickCount;

            if (ret != null)
            {
                ret.FromPoint = this.RemotePoint;
            }

            return ret;
        }

        private MessageBuilder GetMessageBuilder(int msgID)
        {
            // Lookup only; the size of -1 prevents a builder from being created.
            return GetMessageBuilder(msgID, -1, 0);
        }

        private MessageBuilder GetMessageBuilder(int msgID, int msgSize, byte pmtuKBytes)
        {
            lock (msgBuilders)
            {
                if (msgBuilders.ContainsKey(msgID))
                {
                    return msgBuilders[msgID];
                }

                // A builder is created only for a positive size and MTU. An ID already present
                // returns its existing builder, whatever size is passed.
                if (msgSize > 0 && pmtuKBytes > 0)
                {
                    MessageBuilder b = new MessageBuilder(pmtuKBytes * 1024, msgSize);
                    msgBuilders.Add(msgID, b);

                    return b;
                }
            }

            return null;
        }

        private void FreeMessageBuilder(int msgID)
        {
            lock (msgBuilders)
            {
                if (msgBuilders.ContainsKey(msgID))
                {
                    msgBuilders.Remove(msgID);
                }
            }
        }

        #endregion
    }
}
