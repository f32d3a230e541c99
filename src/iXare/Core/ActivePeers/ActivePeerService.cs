/*
 * Keeps a table of known peers keyed by peer ID and spreads it by gossip over swap messages. Clock
 * messages drive three periodic jobs: a memory check that can force garbage collection, offline
 * swaps while fewer than five peers are known, and LAN discovery. Incoming swap messages add the
 * sender and every peer it lists, then answer once. OnlineSwap, CallPeerExchangeService and
 * CleanOldPeers take the caller's time in seconds and keep their own next-run times. PeersHelper
 * encodes and decodes the swap payload and reads the static TheActivePeerService, so the service
 * must be constructed before any helper builds a message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.Connections;
using Dalrarel.iXare.Core.SystemMessages;
using Dalrarel.iXare.Tools;
using Dalrarel.Tools;


namespace Dalrarel.iXare.Core.ActivePeers
{
    /// <summary>
    /// 活动节点管理器
    /// </summary>
    internal class ActivePeerService : MessageProcessor
    {
        #region iXare节点交换

        /// <summary>
        /// Working-set limit in MB, passed as the default argument to GT.StepCase in the
        /// constructor.
        /// </summary>
        private const int DEFAULT_MAX_MEMORY_USAGE = 2000;

        /// <summary>
        /// Peers keyed by PeerID. Every access locks this dictionary, and an entry is replaced as a
        /// whole rather than edited in place.
        /// </summary>
        private Dictionary<string, PeerInfo> activePeers = new Dictionary<string, PeerInfo>();
        /// <summary>
        /// Observers notified by ActivePeersChanged. The list is guarded by its own lock.
        /// </summary>
        private List<IActivePeerObserver> observers = new List<IActivePeerObserver>();
        /// <summary>
        /// LAN addresses and their broadcast addresses, filled once at construction.
        /// DiscoverLocalPeers consumes one entry per call.
        /// </summary>
        private List<string> localIPs = new List<string>();

        /// <summary>
        /// This node's own description, copied into every swap message. Its InstanceID is used to
        /// reject our own entry when peers are added.
        /// </summary>
        private MPeer myPeerInfo;

        /// <summary>
        /// Next-run times in seconds for the three swap jobs. Each one starts at 0, so each job's
        /// first call is allowed.
        /// </summary>
        private int nextCallPeerExchangerTime;
        private int nextOnlineExchangeTime;
        private int nextOfflineExchangeTime;
        /// <summary>
        /// Working-set threshold in MB above which the clock handler forces a GC.Collect.
        /// </summary>
        private int maxMemoryUsage;

        internal ActivePeerService(IXareGate xg)
            : base(xg, Channel.ActivePeerManager)
        {
            logModule = Module.ActivePeer;

            // The config object is disposed as soon as the values are read, so later changes must
            // go through UpdateMyPeerInformation.
            using (iXareConfig config = new iXareConfig())
            {
                myPeerInfo = new MPeer();
                // Sets the names and copies UDPPort and TCPPort into ServicePort and
                // ExtServicePort, which swap messages advertise as our ports.
                UpdateMyPeerInformation(
                    config.PeerName, config.CustomName,
                    config.UDPPort, config.TCPPort);

                myPeerInfo.MachineID = config.MachineID;
                myPeerInfo.Version = GT.AssemblyVersion.ToString();
                myPeerInfo.ProductID = "IXARE";
                myPeerInfo.InstanceID = config.InstanceID;
                myPeerInfo.PeerName = config.PeerName;
                myPeerInfo.CustomName = config.CustomName;
                myPeerInfo.CustomInformation = string.Empty;
                myPeerInfo.ActiveUTCTime = DateTime.UtcNow;
                myPeerInfo.ActiveIP = string.Empty;
            }

            // Picks the threshold from physical memory in MB. DEFAULT_MAX_MEMORY_USAGE is the
            // default argument, and the following arguments are given in pairs.
            maxMemoryUsage = Dalrarel.Tools.GT.StepCase<int>((int)HardwareInfo.GetPhysicalMemoryInMB(),
                DEFAULT_MAX_MEMORY_USAGE, 
                200, 40,
                500, 50,
                1000, 120,
                2000, 300,
                4000, 700,
                8000, 1500);

            // Builds the LAN target list now, so discovery on clock ticks only sends and does no
            // DNS lookup.
            InitializeLocalPeers();

            // Assigned last, once myPeerInfo is complete, because PeersHelper.CreateSwapMessage
            // reads MyPeerInfo through this property.
            ActivePeerService.TheActivePeerService = this;
        }

        /// <summary>
        /// 处理消息
        /// </summary>
        /// <param name="message"></param>
        protected override void ProcessMessage(Message message)
        {
            switch (message.ID)
            {
                case MessageID.SYS_Clock:
                    int tick = (message as MClock).TickSecond;

                    //定时执行垃圾搜集
                    if (tick % 10 == 0)
                    {
                        // Environment.WorkingSet is in bytes; dividing by 1024 twice gives MB for
                        // the comparison with maxMemoryUsage.
                        if (Environment.WorkingSet / 1024 / 1024 > maxMemoryUsage)
                        {
                            GC.Collect();
                        }

                        // Runs only on ticks divisible by 30, and OfflineSwap also keeps its own
                        // 50 s gate. For example, tick 30 runs it and sets the next time to 80,
                        // tick 60 is refused, and tick 90 runs it again.
                        if (PeersCount < 5 && tick % 30 == 0)
                        {
                            OfflineSwap(tick);
                        }
                    }

                    if (tick % 2 == 0)
                    {
                        // Every even second one queued LAN address is probed, until the list is
                        // empty.
                        DiscoverLocalPeers();
                    }

                    break;
                case MessageID.PI_PEER_SWAP:
                    MSwap swapMessage = message as MSwap;
                    if (swapMessage == null)
                    {
                        break;
                    }

                    // Receiving a swap pushes the next online swap back by 10 s, so a node that is
                    // being contacted sends less itself.
                    this.nextOnlineExchangeTime += 10;

                    int udp = swapMessage.UDPPort;
                    string ip = swapMessage.Connection.RemoteIP;
                    // The remote address is kept as LocalIP only when it is a LAN address;
                    // otherwise LocalIP is stored as empty.
                    if (!GT.IsLanIP(ip)) ip = string.Empty;
                    

                    // For MagicUDP the datagram's real source port replaces the advertised
                    // UDPPort, because replies must go to that port.
                    if (swapMessage.Connection is MagicUdpConnection)
                    {
                        udp = swapMessage.Connection.RemotePort;
                    }

                    // The sender is stored with seenNow true, which refreshes its ActiveTime and
                    // notifies observers even when the peer is already known.
                    this.AddPeerInfo(swapMessage.PeerID, swapMessage.PeerName,
                        swapMessage.CustomName,
                        swapMessage.Connection.RemoteIP,
                        ip,
                        udp,
                        swapMessage.TCPPort, true);

                    // Listed peers are second-hand, so they are added with seenNow false and a
                    // known peer keeps its old ActiveTime.
                    List<PeerInfo> PIs = PeersHelper.DecodePeerInfo(swapMessage.PeersInformation);
                    foreach (PeerInfo PI in PIs)
                    {
                        this.AddPeerInfo(PI);
                    }

                    // The reply is sent with Hops 0, so the other side, applying this same check,
                    // does not answer it. Messages built by PeersHelper start at 5, so a first
                    // contact gets exactly one reply.
                    if (swapMessage.Hops > 0)
                    {
                        MSwap replyMessage = this.CreateSwapMessage(10, GT.TickCountInSecond);
                        replyMessage.Hops = 0;
                        base.SendMessageOut(message.Connection, replyMessage);
                    }
                    break;
            }
        }

        private bool AddPeerInfo(string peerID, string peerName, string customName,
            string ip, string localIP, int udp, int tcp, bool seenNow = false)
        {
            return AddPeerInfo(new PeerInfo(peerID)
            {
                PeerName = peerName,
                CustomName = customName,
                IP = ip,
                LocalIP = localIP,
                UDPPort = udp,
                TCPPort = tcp
            }, seenNow);
        }

        /// <summary>
        /// Inserts or replaces a peer and returns true only when the ID was not known before.
        /// Observers are notified for a new peer or a direct sighting.
        /// </summary>
        private bool AddPeerInfo(PeerInfo pi, bool seenNow = false)
        {
            // Rejects entries with no ID, our own InstanceID, no IP, or a non-positive port. This
            // also drops entries whose port text decoded to 0.
            if (string.IsNullOrEmpty(pi.PeerID) || pi.PeerID == myPeerInfo.InstanceID ||
                      string.IsNullOrEmpty(pi.IP) ||
                      pi.UDPPort <= 0 || pi.TCPPort <= 0)
            {
                return false;
            }

            bool isNewPeer = false;

            lock (activePeers)
            {
                if (activePeers.ContainsKey(pi.PeerID))
                {
                    // Gossip about a known peer does not make it look fresh. Only a direct message
                    // (seenNow) moves ActiveTime to now.
                    pi.ActiveTime = seenNow ? GT.TickCountInSecond : activePeers[pi.PeerID].ActiveTime;
                    // The entry is removed and re-added so the new IP, ports and names replace the
                    // old object.
                    activePeers.Remove(pi.PeerID);
                }
                else
                {
                    isNewPeer = true;
                    pi.ActiveTime = GT.TickCountInSecond;
                    string msg = string.Format("添加新在线用户:{0}", pi.PeerID);
                    this.Log(msg);
                }

                activePeers.Add(pi.PeerID, pi);
            }

            // Observers are called after the peer lock is released, so their callbacks can read
            // the peer table without waiting on this lock.
            if (isNewPeer || seenNow)
            {
                ActivePeersChanged();
            }

            return isNewPeer;
        }

        /// <summary>
        /// Does nothing if the ID is already gone.
        /// </summary>
        private void RemovePeerInfo(PeerInfo pi)
        {
            lock (activePeers)
            {
                if (activePeers.ContainsKey(pi.PeerID))
                {
                    activePeers.Remove(pi.PeerID);
                    this.Log(string.Format("删除不活动的用户{0}", pi.PeerID));
                }
            }
        }

        /// <summary>
        /// 列出最活动的用户
        /// </summary>
        /// <returns></returns>
        internal List<PeerInfo> GetMostActivePeers(int activeSeconds)
        {
            List<PeerInfo> ret = new List<PeerInfo>();
            lock (activePeers)
            {
                foreach (PeerInfo pi in activePeers.Values)
                {
                    // Keeps peers seen within the window. For example, with Now at 1000 and
                    // activeSeconds at 300, a peer active at 750 is returned and one active at 650
                    // is not.
                    if ((Now - pi.ActiveTime) < activeSeconds)
                    {
                        ret.Add(pi);
                    }
                }
            }

            return ret;
        }

        private int callTiaoaFailedCounts;

        /// <summary>
        /// 调用用户交换器服务
        /// </summary>
        /// <returns></returns>
        internal bool CallPeerExchangeService(int timeInSecond)
        {
            if (timeInSecond < nextCallPeerExchangerTime || GT.IntDate>20120501)
            {
                return false;
            }

            // The next allowed time is set before the request, so a request that throws is not
            // retried until this interval has passed. The interval is chosen by GT.StepCase from
            // callTiaoaFailedCounts.
            nextCallPeerExchangerTime = timeInSecond + GT.StepCase<int>(callTiaoaFailedCounts,
                1200,
                1, 10,
                2, 30,
                5, 120,
                10, 600);

            try
            {
                List<MPeer> mps = PeerSwapService.PeerSwap(myPeerInfo, "iXareZhulu");
                callTiaoaFailedCounts++;


                this.Log(string.Format("从主服务器发现{0}个在线用户", mps.Count));


                // Server entries carry no LAN address, and ServicePort and ExtServicePort become
                // the UDP and TCP ports. Entries that fail AddPeerInfo's checks are dropped
                // quietly.
                foreach (MPeer mp in mps)
                {
                    this.AddPeerInfo(mp.InstanceID, mp.PeerName, mp.CustomName,
                        mp.ActiveIP, string.Empty,
                        mp.ServicePort, mp.ExtServicePort);
                }

                return true;
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }

            return false;
        }

        /// <summary>
        /// 在线用户交换
        /// </summary>
        internal bool OnlineSwap(int tickSecond)
        {
            if (tickSecond < nextOnlineExchangeTime)
            {
                return false;
            }

            // The next time is set before the connection check, so having no connections still
            // waits out the full interval. The interval comes from GT.StepCase applied to
            // PeersCount.
            nextOnlineExchangeTime = tickSecond + GT.StepCase<int>(this.PeersCount,
                1800,
                5, 60, 
                10, 120,
                20, 600,
                30, 1200,
                50, 1800);


            List<Connection> connections = iXareGate.GetEstablishedConnections();
            if (connections.Count == 0)
            {
                return false;
            }

            // One message is built and shared by every send in this round.
            MSwap swapMessage = this.CreateSwapMessage(20, tickSecond);

            foreach (Connection conn in connections)
            {
                // Only connections whose peer was active in the last 300 s are sent the message.
                if ((tickSecond - conn.Peer.ActiveTime) < 300)
                {
                    base.SendMessageOut(conn, swapMessage);
                }
            }

            return true;
        }


        internal bool OfflineSwap(int tickSec)
        {
            int maxSends = 20;

            if (tickSec < nextOfflineExchangeTime)
            {
                return false;
            }

            // Limits offline swaps to one per 50 s.
            nextOfflineExchangeTime = tickSec + 50;


            this.Log("从已经发现的用户中查找更多的在线用户");

            MSwap swapMessage = this.CreateSwapMessage(10, tickSec);

            lock (activePeers)
            {
                foreach (PeerInfo pi in activePeers.Values)
                {
                    // Peers silent for more than 600 s are skipped, the same freshness rule
                    // CreateSwapMessage uses.
                    if((tickSec - pi.ActiveTime) > 600)
                    {
                        continue;
                    }

                    DirectSend(pi.IP, pi.UDPPort, swapMessage);
                    maxSends--;

                    // The counter is decremented after each send and checked below zero, so up to
                    // 21 peers are contacted: after the 21st send it is -1.
                    if (maxSends < 0)
                    {
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 清除在线时间过去(N分钟)的人
        /// </summary>
        /// <param name="tickSec"></param>
        /// <returns></returns>
        internal int CleanOldPeers(int tickSec)
        {
            List<PeerInfo> ps;

            lock (activePeers)
            {
                // Works on a copy, because RemovePeerInfo takes the lock again and removing from
                // the dictionary while enumerating it would throw.
                ps = new List<PeerInfo>(activePeers.Values);
            }

            int ret = 0;
            foreach (PeerInfo pi in ps)
            {
                // A peer is removed after more than 1800 s (30 minutes) without a direct sighting.
                if ((tickSec - pi.ActiveTime) > 1800)
                {
                    RemovePeerInfo(pi);
                    ret++;
                }
            }

            return ret;
        }

        /// <summary>
        /// 创建一个活动节点消息
        /// </summary>
        /// <returns></returns>
        internal MSwap CreateSwapMessage(int max, int time)
        {
            // Gathers up to max peers seen within 600 s; with max 10 the loop stops after the
            // 10th. EncodePeerInfos may drop more to stay within 800 characters.
            List<PeerInfo> peerInfos = new List<PeerInfo>();
            lock (activePeers)
            {
                foreach (PeerInfo peerInfo in activePeers.Values)
                {
                    if ((time - peerInfo.ActiveTime) > 600)
                    {
                        continue;
                    }

                    peerInfos.Add(peerInfo);
                    if (--max < 1)
                    {
                        break;
                    }
                }
            }
            return PeersHelper.CreateSwapMessage(peerInfos);
        }


        /// <summary>
        /// 更新自己的节点描述信息
        /// </summary>
        internal void UpdateMyPeerInformation(string peerName, string customName,
            int udp, int tcp)
        {
            myPeerInfo.PeerName = peerName;
            myPeerInfo.CustomName = customName;
            myPeerInfo.ServicePort = udp;
            myPeerInfo.ExtServicePort = tcp;
        }

        /// <summary>
        /// 挂接观察者
        /// </summary>
        /// <param name="observer"></param>
        internal void HookObserver(IActivePeerObserver observer)
        {
            lock (observers)
            {
                observers.Add(observer);
            }
        }

        private void ActivePeersChanged()
        {
            lock (observers)
            {
                foreach (IActivePeerObserver observer in observers)
                {
                    observer.OnActivePeerChanged();
                }
            }
        }

        private void InitializeLocalPeers()
        {
            IPAddress[] addrs = Dns.GetHostAddresses(Dns.GetHostName());

            string ip;
            foreach (IPAddress addr in addrs)
            {
                ip = addr.ToString();

                if (GT.IsLanIP(ip))
                {
                    localIPs.Add(ip);
                    // Adds the broadcast addresses derived from each LAN address, so discovery
                    // reaches the whole subnet and not only this host.
                    localIPs.AddRange(GT.GetBroadcastIPs(ip));
                }
            }
        }

        private void DiscoverLocalPeers()
        {
            if (localIPs.Count > 0)
            {
                // Entries are used first-in, first-out and never re-added, so each address is
                // probed once per service lifetime.
                string broadcastIP = localIPs[0];
                localIPs.RemoveAt(0);

                // Sends to the default UDP port, not the configured one, with an empty peer list
                // whose payload is just the "V1" header.
                DirectSend(broadcastIP, Constants.DEFAULT_UDP_PORT,
                    PeersHelper.CreateSwapMessage());
            }
        }

        /// <summary>
        /// 当前在线用户数量
        /// </summary>
        internal int PeersCount
        {
            get
            {
                lock (this.activePeers)
                {
                    return this.activePeers.Count;
                }
            }
        }

        internal MPeer MyPeerInfo
        {
            get
            {
                return myPeerInfo;
            }
        }

        internal static ActivePeerService TheActivePeerService { get; private set; }

        #endregion
    }

    /// <summary>
    /// 用户交互操作的助手函数
    /// </summary>
    internal class PeersHelper
    {
        /// <summary>
        /// An empty list encodes to "V1", which the receiver decodes to no peers.
        /// </summary>
        internal static MSwap CreateSwapMessage()
        {
            return CreateSwapMessage(new List<PeerInfo>());
        }

        /// <summary>
        /// Initial hop count for every message built here. Any value above 0 asks the receiver for
        /// one reply.
        /// </summary>
        const byte DEFAULT_HOPS = 5;

        /// <summary>
        /// Copies the elements into a List&lt;PeerInfo&gt;, because List&lt;Peer&gt; cannot be
        /// passed where List&lt;PeerInfo&gt; is expected.
        /// </summary>
        internal static MSwap CreateSwapMessage(List<Peer> peerInfos)
        {
            List<PeerInfo> pis = new List<PeerInfo>();
            foreach (Peer peerInfo in peerInfos)
            {
                pis.Add(peerInfo);
            }

            return CreateSwapMessage(pis);
        }

        internal static MSwap CreateSwapMessage(List<PeerInfo> peerInfos)
        {
            //创建协议
            MPeer myPeerInfo = ActivePeerService.TheActivePeerService.MyPeerInfo;

            // PeersInformation is capped at 800 characters. Peers that do not fit are left out,
            // not truncated.
            MSwap swapMessage = new MSwap
            {
                Hops = DEFAULT_HOPS,
                PeerID = myPeerInfo.InstanceID,
                PeerName = myPeerInfo.PeerName,
                CustomName = myPeerInfo.CustomName,
                UDPPort = myPeerInfo.ServicePort,
                TCPPort = myPeerInfo.ExtServicePort,
                PeersInformation = EncodePeerInfos(peerInfos, 800)
            };


            return swapMessage;
        }

        /// <summary>
        /// 打包IP与端口
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="udp"></param>
        /// <param name="tcp"></param>
        /// <returns></returns>
        internal static string EncodeIPPort(string ip, int udp, int tcp)
        {
            if (ip == null)
            {
                ip = string.Empty;
            }

            // For example, EncodeIPPort(null, 6200, 6201) gives ":6200,6201".
            return string.Format("{0}:{1},{2}", ip, udp, tcp);
        }

        /// <summary>
        /// Parses "ip:udp,tcp" back into its parts. Empty input or input without a colon leaves an
        /// empty IP and ports of 0; ":6200,6201" gives "", 6200 and 6201.
        /// </summary>
        internal static void DecodeIPPort(string ipport,  out string ip, out int udpPort, out int tcpPort)
        {
            ip = string.Empty;
            udpPort = tcpPort = 0;
            if (string.IsNullOrEmpty(ipport))
            {
                return;
            }

            // Splits at the first colon only. The port part is then split on commas, and a missing
            // TCP part leaves tcpPort at 0.
            int index = ipport.IndexOf(":");
            if (index < 0)
            {
                return;
            }

            ip = ipport.Substring(0, index).Trim();

            ipport = ipport.Substring(index + 1, ipport.Length - index - 1);

            string[] ports = ipport.Split(new char[] { ',' });
            if (ports != null && ports.Length > 0)
            {
                udpPort = Dalrarel.Tools.GT.StringToIntDef(ports[0], 0);
            }

            if (ports != null && ports.Length > 1)
            {
                tcpPort = Dalrarel.Tools.GT.StringToIntDef(ports[1], 0);
            }
        }

        /// <summary>
        /// 打包IP地址
        /// </summary>
        /// <returns></returns>
        private static string EncodePeerInfos(List<PeerInfo> pis, int maxLength)
        {
            //V1?ID&Name&Custom&IP&UDP&TCP
            string ret = "V1";
            string next;
            foreach (PeerInfo pi in pis)
            {
                next = string.Format("?{0}&{1}&{2}&{3}&{4}&{5}",
                    pi.PeerID,
                    ParamEncoder.Encode(pi.PeerName),
                    ParamEncoder.Encode(pi.CustomName),
                    ParamEncoder.Encode(pi.IP),
                    pi.UDPPort,
                    pi.TCPPort);

                // The loop stops at the first entry that would push the total past maxLength, so
                // only whole entries are sent and later peers are dropped.
                if ((ret.Length + next.Length) > maxLength)
                {
                    break;
                }

                ret += next;
            }

            return ret;
        }

        internal static List<PeerInfo> DecodePeerInfo(string peerInfos)
        {
            List<PeerInfo> Result = new List<PeerInfo>();

            if (!string.IsNullOrEmpty(peerInfos))
            {
                // A payload with only the version header splits into one element and returns an
                // empty list.
                string[] peers = peerInfos.Split(new string[] { "?" }, StringSplitOptions.RemoveEmptyEntries);
                if (peers == null || peers.Length < 2)
                {
                    return Result;
                }

                int ver;
                if (peers[0] == "V1")
                {
                    ver = 1;
                }
                else if (peers[0] == "V2")
                {
                    ver = 2;
                }
                else
                {
                    return Result;
                }

                // The header element is visited too, but it has fewer than six '&' fields and is
                // skipped.
                foreach (string sPeer in peers)
                {
                    if (ver == 1)
                    {
                        string[] values = sPeer.Split('&');
                        // Fields beyond the sixth are ignored, and ports that cannot be parsed are
                        // passed in as GT.StringToIntDef's default 0.
                        if (values != null && values.Length >= 6)
                        {
                            PeerInfo peer = new PeerInfo(values[0])
                            {
                                PeerName = ParamEncoder.Decode(values[1]),
                                CustomName = ParamEncoder.Decode(values[2]),
                                IP = ParamEncoder.Decode(values[3]),
                                UDPPort = GT.StringToIntDef(values[4], 0),
                                TCPPort = GT.StringToIntDef(values[5], 0)
                            };
                            Result.Add(peer);
                        }
                    }
                }
            }
            return Result;
        }
    }
}
