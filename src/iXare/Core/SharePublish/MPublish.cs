/*
 * Advertises one shared file to peers: its name, its whole-file and per-piece hashes, its size,
 * its file times, and the sender's ID and ports, on the SharePublisher channel.
 */
namespace Dalrarel.iXare.Core.SharePublish
{
    using System;
    using Dalrarel.iXare.Core.Messages;

    [Serializable]
    public class MPublish: Message
    {
        public MPublish()
        {
            this.ID = MessageID.SP_PUBLISH;
            this.Channel = Channel.SharePublisher;
        }

        /// <summary>
        /// Flags can combine; the receiving ShareManager ORs the Type of a repeated publish into
        /// the stored one.
        /// </summary>
        public PublishType Type { get; set; }

        /// <summary>
        /// 共享文件的名字
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Together with PieceLength, this forms the publish ID that receivers use to merge adverts
        /// for the same file.
        /// </summary>
        public string FileHash { get; set; }
        public long Size { get; set; }
        public int PieceLength { get; set; }
        public string[] PiecesHash{ get; set; }
        /// <summary>
        /// 该文件在对端的文件创建时间
        /// </summary>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// 该文件在对端的最后访问时间
        /// </summary>
        public DateTime LastAccessTime { get; set; }
        /// <summary>
        /// 该文件在对端的最后更新时间
        /// </summary>
        public DateTime WriteTime { get; set; }
        public string Keywords { get; set; }
        public string Description { get; set; }

        public string PeerID { get; set; }
        public string PeerIP { get; set; }
        public int PeerUDP { get; set; }
        public int PeerTCP { get; set; }
    }
}
