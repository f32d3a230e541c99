using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.UserAgent
{
    /// <summary>
    /// 充当对等节点与用户之间的代理
    /// </summary>
    class Agent : MessageProcessor
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="xg">IXareGate对象</param>
        internal Agent(IXareGate xg)
            : base(xg, Channel.UserAgent)
        {
        }

        /// <summary>
        /// 处理消息
        /// </summary>
        /// <param name="message">收到的消息</param>
        protected override void ProcessMessage(Messages.Message message)
        { }
    }
}
