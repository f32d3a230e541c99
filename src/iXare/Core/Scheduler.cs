/*
 * Runs a background thread that waits a random delay of up to ten seconds and then wakes about
 * once a second to keep the active peer count in range through ActivePeerService. Old peers are
 * cleaned on ticks that are multiples of 120, and peer exchange is requested on every tick while
 * fewer than 10 peers remain. Every GET_PEER_INTERVAL_SEC seconds it swaps peers online or
 * offline, and asks for exchange again while the count is below minPeers.
 */
using System;
using System.Threading;
using Dalrarel.Tools;
using Dalrarel.iXare.Core.ActivePeers;

namespace Dalrarel.iXare.Core
{
    /// <summary>
    /// 调度器：连接活动对等节点
    /// </summary>
    class Scheduler : GeneralThread
    {
        const int GET_PEER_INTERVAL_SEC = 30;
        const int minPeers = 100;
        /// <summary>
        /// At this many peers or more, the 30-second pass skips both swapping and peer exchange.
        /// </summary>
        const int maxPeers = 1000;

        ActivePeerService activePeerService;
        int checkPeerSecond;

        /// <summary>
        /// 构造方法，创建调度器
        /// </summary>
        /// <param name="peerService"></param>
        internal Scheduler(ActivePeerService peerService)
        {
            this.activePeerService = peerService;
        }

        #region GeneralThread 成员
        /// <summary>
        /// 在线程启动前设为后台线程
        /// </summary>
        /// <param name="runAsBackgroundThread"></param>
        protected override void OnBeforeThreadStart(ref bool runAsBackgroundThread)
        {
            runAsBackgroundThread = true;
        }

        /// <summary>
        /// 线程主体
        /// </summary>
        protected override void OnThreadRunning()
        {
            // 刚启动时等待一段时间，以便node初始化
            Thread.Sleep(new Random().Next(10 * 1000));

            while (base.threadRunning)
            {
                Thread.Sleep(1000);

                int tickInSec = GT.TickCountInSecond;

                // 检查节点数量是否充足
                CheckPeers(tickInSec);
            }
        }
        #endregion

        /// <summary>
        /// 检查node连接数，并决定是否要寻找和清理备用node
        /// </summary>
        private void CheckPeers(int tickInSec)
        {
            int peerCount = activePeerService.PeersCount;

            // 清理timeout的node
            if (tickInSec % 120 == 0)
                activePeerService.CleanOldPeers(tickInSec);

            // 如果无效node太多，则发送扩散波
            if (peerCount < 10)
                activePeerService.CallPeerExchangeService(tickInSec);

            // checkPeerSecond starts at 0, so the first pass goes through; after a pass at tick
            // 1000, the next one waits until tick 1030.
            if (tickInSec < checkPeerSecond)
                return;
            else
                checkPeerSecond = tickInSec + GET_PEER_INTERVAL_SEC;

            // 达到最大连接数后，不再寻找新的node
            if (peerCount < maxPeers)
            {
                // OfflineSwap is tried only when OnlineSwap returns false.
                if (!activePeerService.OnlineSwap(tickInSec))
                    activePeerService.OfflineSwap(tickInSec);

                // 如果node数量不足，则发送扩散波
                if (peerCount < minPeers)
                    activePeerService.CallPeerExchangeService(tickInSec);
            }
        }
    }
}
