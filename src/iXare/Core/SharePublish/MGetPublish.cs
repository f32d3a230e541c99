/*
 * Request asking a peer for publish messages, sent on the SharePublisher channel.
 */
namespace Dalrarel.iXare.Core.SharePublish
{
    using System;
    using Dalrarel.iXare.Core.Messages;

    [Serializable]
    public class MGetPublish: Message
    {
        public MGetPublish()
        {
            this.ID = MessageID.SP_GET_PUBLISH;
            this.Channel = Channel.SharePublisher;
        }

        /// <summary>
        /// ShareManager.ProcessGet treats a date as set only when its year is after 1999, so a
        /// default DateTime turns that part of the request off.
        /// </summary>
        public PublishType Type { get; set; }
        /// <summary>
        /// 如果该时间为正常时间，本机向对端应返回指定时间之后的共享文件信息
        /// </summary>
        public DateTime PublishTime { get; set; }
        /// <summary>
        /// 如果该时间为正常时间，本机向对端应返回为传输完整的文件信息
        /// </summary>
        public DateTime TransferStartTime { get; set; }
    }
}
