/*
 * Builds and tears down the core engine. The constructor reads the settings once, increments the
 * start count, optionally maps ports through UPnP, creates the Gate with its MagicUdpBridge and
 * starts the bridge on the UDP port. It then creates the share, transfer, agent and active-peer
 * services, registers each with the gate and builds the Scheduler. Dispose stops the services
 * before disposing the gate and scheduler, then disposes each service in turn.
 */
using System;
using Dalrarel.iXare.Core.Connections;
using Dalrarel.iXare.Core.Tasks;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.Core.UserAgent;
using Dalrarel.iXare.Core.ActivePeers;

namespace Dalrarel.iXare.Core
{
    /// <summary>
    /// 核心引擎类
    /// </summary>
    class Xare : IDisposable
    {
        Scheduler scheduler;
        Gate gate;
        SharePublisher share;
        TransferService transferService;
        Agent userAgent;
        ActivePeerService activePeerManager;
        iXareMonitor monitor = new iXareMonitor();
        MagicUdpBridge magicUdpBridge;
        UpnpNAT nat;

        /// <summary>
        /// 构造核心引擎，加载系统配置文件
        /// </summary>
        internal Xare()
        {
            string shareFolder, downloadFolder;
            int udpPort, tcpPort;
            bool enableUPNP;

            int receiveMB, sendMB;

            // Settings are copied into locals so the config object is disposed before any network
            // work starts.
            using (iXareConfig config = new iXareConfig())
            {
                shareFolder = config.ShareFolder;
                downloadFolder = config.DownloadFolder;
                udpPort = config.UDPPort;
                tcpPort = config.TCPPort;
                receiveMB = config.ReceiveBufferMBytes;
                sendMB = config.SendBufferMBytes;

                // 本次启动计数
                config.StartCount++;

                Task.DownloadFolder = config.DownloadFolder;

                enableUPNP = config.EnableUPNP;
            }

            // 映射本机UDP及TCP端口
            if (enableUPNP)
            {
                nat = new UpnpNAT(udpPort, tcpPort);
                nat.MappingAll();
            }

            // 数据传送通道
            gate = new Gate();

            // MUDP桥
            magicUdpBridge = new MagicUdpBridge(gate);
            gate.HookDirectPort(magicUdpBridge);

            // This must come after the bridge exists, since it starts it; TCPPort is only stored
            // here.
            ApplyNewPorts(udpPort, tcpPort);

            // Built before TransferService, whose Uploader reads ShareManager.TheShareManager in
            // its constructor.
            share = new SharePublisher(shareFolder, downloadFolder, gate);
            transferService = new TransferService(gate, receiveMB, sendMB);
            userAgent = new Agent(gate);
            activePeerManager = new ActivePeerService(gate);

            gate.AddMessageProcessor(share);
            gate.AddMessageProcessor(transferService);
            gate.AddMessageProcessor(userAgent);
            gate.AddMessageProcessor(activePeerManager);

            scheduler = new Scheduler(activePeerManager);

            // Set last, after every processor has been registered with the gate.
            MessageProcessor.StartMessageProcessors = true;
        }

        internal void ApplyNewPorts(int udp, int tcp)
        {
            this.UDPPort = udp;
            this.TCPPort = tcp;

            magicUdpBridge.Start(this.UDPPort);
        }

        /// <summary>
        /// 监听UDP消息的端口
        /// </summary>
        internal int UDPPort { get; private set; }
        /// <summary>
        /// 监听TCP消息的端口
        /// </summary>
        internal int TCPPort { get; private set; }

        #region IDisposable 成员
        /// <summary>
        /// 实现IDisposable接口的方法，将托管对象释放
        /// </summary>
        public void Dispose()
        {
            // 停止服务
            share.Stop();
            transferService.Stop();
            userAgent.Stop();
            activePeerManager.Stop();
            magicUdpBridge.Stop();

            // Every service and the bridge are stopped before the gate and scheduler are disposed.
            this.gate.Dispose();
            this.scheduler.Dispose();

            // Each service is disposed inside its own try block, so one exception does not skip
            // the rest; TransferService saves its tasks here.
            try
            {
                share.Dispose();
            }
            catch { }

            try
            {
                transferService.Dispose();
            }
            catch { }
            try
            {
                userAgent.Dispose();
            }
            catch { }
            try
            {
                activePeerManager.Dispose();
            }
            catch { }

            magicUdpBridge.Dispose();

            this.monitor.Dispose();

            // nat is null when UPnP was disabled in the settings.
            if (nat != null) nat.Dispose();
        }
        #endregion
    }
}
