/*
 * Handles the share-publish channel. Clock ticks drive MGetPublish broadcasts at growing
 * intervals. Incoming get and search requests go straight to ShareManager, while incoming MPublish
 * announcements must pass a keyword filter first. Search sends a local query outward. The
 * ShareManager built in the constructor is the shared state, and Dispose calls its SaveIncomming
 * before disposing the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.SystemMessages;
using Dalrarel.Tools;
using Dalrarel.Tools.EPolice;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core.SharePublish
{
    class SharePublisher : MessageProcessor
    {
        // ------------------------------------
        // 共享发布
        // ------------------------------------
        #region 共享发布
        ShareManager shareManager;
        /// <summary>
        /// Compared with MClock.TickSecond; starting at 0, the first tick of 0 or more sends a
        /// request.
        /// </summary>
        int nextGetPublishTime = 0; //下次发出获取分享请求的时间
        EPolice epolice = new EPolice();
        int getIntervalSec = 30;

        internal SharePublisher(string shareFolder, string downloadFolder, IXareGate ch)
            : base(ch, Channel.SharePublisher)
        {
            logModule = Dalrarel.iXare.Tools.Module.SharePublish;
            shareManager = new ShareManager(this, shareFolder);
            shareManager.AddShareFolder(downloadFolder);
            // The filter words come from an embedded resource that is decrypted before being
            // loaded into epolice, which PassAudit consults.
            string keywordString=ResourceReader.ReadString("Dalrarel.iXare.Resources.Filtord.txt");
            epolice.AddKeywords(Crypter.Decrypt(keywordString, "KEYWORD_FILTER_KEY"));
        }

        protected override void ProcessMessage(Message message)
        {
            switch (message.ID)
            {
                case MessageID.SYS_Clock: GetMoreShared(((MClock)message).TickSecond); break;
                case MessageID.SP_GET_PUBLISH: shareManager.ProcessGet(message as MGetPublish); break;
                case MessageID.SP_SEARCH_PUBLISH:
                    MSearch foundMsg = message as MSearch;
                    if (foundMsg == null) return;
                    shareManager.ProcessSearch(foundMsg);
                    break;
                case MessageID.SP_PUBLISH:
                    MPublish pm = (MPublish)message;
                    if (pm == null) return;
                    // A publish with no sender address takes the remote IP of the connection it
                    // arrived on.
                    if (string.IsNullOrEmpty(pm.PeerIP)) pm.PeerIP = pm.Connection.RemoteIP;
                    if (PassAudit(pm))
                        shareManager.OnReceivePublish(pm);
                    break;
            }
        }

        /// <summary>
        /// 检查是否通过
        /// </summary>
        /// <param name="publish"></param>
        /// <returns></returns>
        private bool PassAudit(MPublish publish)
        {
            // Name, Keywords and Description are checked in that order. The first one not given
            // AuditAction.Pass rejects the publish, which is then dropped without a reply.
            if (epolice.Audit(publish.Name, true).Action != AuditAction.Pass) return false;
            if (epolice.Audit(publish.Keywords, true).Action != AuditAction.Pass) return false;
            if (epolice.Audit(publish.Description, true).Action != AuditAction.Pass) return false;
            return true;
        }

        /// <summary>
        /// 是否获取更多分享；获取大量分享列表是非常消耗网络资源的，这对于程序而言也应尽量避免
        /// </summary>
        /// <param name="tickSecond"></param>
        /// <returns></returns>
        private bool GetMoreShared(int tickSecond)
        {
            if (tickSecond < nextGetPublishTime) return false;
            nextGetPublishTime = tickSecond + getIntervalSec;
            // Back-off: the interval doubles up to 1800 and then gets RandomHelper.Next(30) added.
            // From 30 at tick 100, the next send is at 130 and the interval becomes 60 plus the
            // extra. Because the extra comes after the cap, the interval can sit slightly above
            // 1800.
            getIntervalSec = Math.Min(30 * 60, getIntervalSec * 2) + RandomHelper.Next(30);
            MGetPublish msgGetPublish = CreateGetMessage();
            List<Connection> connections = iXareGate.GetEstablishedConnections();
            // With more than five established connections the request goes over them. With five or
            // fewer, it goes directly to each peer from GetMostActivePeers(300), at that peer's
            // UDP port.
            if (connections.Count > 5)
            {
                foreach (var conn in connections) SendMessageOut(conn, msgGetPublish);
                return true;
            }
            else
            {
                List<PeerInfo> peers = iXareGate.GetMostActivePeers(300);
                foreach (var peer in peers)
                    DirectSend(peer.IP, peer.UDPPort, msgGetPublish);
                return true;
            }
        }

        private MGetPublish CreateGetMessage()
        {
            // Asks for latest-published and hot-shared entries, limited to publishes from the last
            // two days and transfers started in the last ten hours, in UTC.
            return new MGetPublish()
            {
                Type = PublishType.LatestPublished | PublishType.HotShared,
                PublishTime = DateTime.UtcNow.AddDays(-2),
                TransferStartTime = DateTime.UtcNow.AddHours(-10),
            };
        }

        /// <summary>
        /// Unlike GetMoreShared, this sends to the active peers and to every established
        /// connection. The result counts sends, so a peer reached both ways counts twice; a null
        /// message returns 0.
        /// </summary>
        internal int Search(MSearch searchMsg)
        {
            if (searchMsg == null) return 0;
            IXareLog.Log(Module.SharePublish, LogType.Hint, "开始搜索关键字: " + searchMsg.KeyWords);
            List<PeerInfo> peers = iXareGate.GetMostActivePeers(600);
            foreach (var peer in peers)
                DirectSend(peer.IP, peer.UDPPort, searchMsg);
            List<Connection> connections = iXareGate.GetEstablishedConnections();
            foreach (var conn in connections) SendMessageOut(conn, searchMsg);
            return connections.Count + peers.Count;
        }

        public override void Dispose()
        {
            shareManager.SaveIncomming();
            base.Dispose();
        }
        #endregion
    }
}
