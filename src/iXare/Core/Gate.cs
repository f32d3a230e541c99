/*
 * Routes traffic between connections and the message processors registered per channel. Raw bytes
 * from DataReceived or DirectReceive are deserialized under a lock, tagged with their connection
 * and dispatched to the processor for the message's channel. An unverified connection must first
 * deliver an MInitialize whose versions pass CheckProtocolVersion. ConnectionEstablished sends
 * this side's own MInitialize and starts tracking the connection, and ConnectionClosed stops
 * tracking it. Processors, the ActivePeerService among them, must be added through
 * AddMessageProcessor before connections arrive.
 */
namespace Dalrarel.iXare.Core
{
    using System;
    using System.Collections.Generic;
    using Dalrarel.iXare.Core.ActivePeers;
    using Dalrarel.iXare.Core.Connections;
    using Dalrarel.iXare.Core.Messages;
    using Dalrarel.iXare.Core.SharePublish;
    using Dalrarel.iXare.Core.SystemMessages;
    using Dalrarel.iXare.Core.Tasks;
    using Dalrarel.iXare.Tools;
    using Dalrarel.Tools;

    /// <summary>
    /// 网关
    /// </summary>
    class Gate: IDisposable, IXareGate
    {
        /// <summary>
        /// One processor per channel, reached from several threads, so every access locks this
        /// dictionary.
        /// </summary>
        private Dictionary<Channel, MessageProcessor> msgProcessors = new Dictionary<Channel, MessageProcessor>();
        /// <summary>
        /// Tracked connections, at most one per peer ID as added by ConnectionEstablished; every
        /// access locks the list.
        /// </summary>
        private List<Connection> connections = new List<Connection>();
        private Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        /// <summary>
        /// Shared by both receive paths. Serializer.FromBytes rewrites one MemoryStream without a
        /// lock of its own, so callers here lock this instance around it.
        /// </summary>
        private Serializer deserializer = new Serializer();
        private IDirectPort directPort;
        private ActivePeerService apService;
        private SharePublisher sharePublisher;
        private TransferService transferService;
        
        internal Gate() { }

        internal void AddMessageProcessor(MessageProcessor msgProcessor)
        {
            lock (msgProcessors)
            {
                // The first processor added for a channel wins; a later one for the same channel
                // is ignored and does not replace the typed references below.
                if (!msgProcessors.ContainsKey(msgProcessor.ChannelID))
                    msgProcessors.Add(msgProcessor.ChannelID, msgProcessor);
                else
                    return;
            }

            // Keeps typed references so that handshakes, peer queries and task connections reach
            // these services without a channel lookup; this step runs outside the lock.
            if (msgProcessor is ActivePeerService)
                this.apService = msgProcessor as ActivePeerService;
            else if (msgProcessor is SharePublisher)
                this.sharePublisher = msgProcessor as SharePublisher;
            else if (msgProcessor is TransferService)
                this.transferService = msgProcessor as TransferService;
 
        }

        internal void HookDirectPort(IDirectPort dPort)
        {
            this.directPort = dPort;
        }

        /// <summary>
        /// 已经创建的连接对象
        /// </summary>
        public List<Connection> GetEstablishedConnections()
        {
            // Also prunes: any tracked connection that is not a MagicUdpConnection, or is one that
            // is no longer connected, is removed, so ConnectionsCount can drop after this call.
            List<Connection> established = new List<Connection>();
            lock (connections)
            {
                List<Connection> removed = new List<Connection>();
                foreach (Connection connection in connections)
                {
                    MagicUdpConnection muc = connection as MagicUdpConnection;
                    if (muc != null)
                    {
                        if (muc.IsConnected)
                            established.Add(connection);
                        else
                            removed.Add(connection);
                    }
                    else
                        removed.Add(connection);
                }
                // Removal waits until the scan ends because a List cannot change while foreach
                // enumerates it.
                foreach (Connection c in removed)
                    connections.Remove(c);
            }

            return established;
        }

        private bool DispatchReceivedMessage(Message message)
        {
            // Input runs while this lock is held, so a slow processor delays other dispatches and
            // registrations. The result is false for a channel with no processor; the callers here
            // ignore it and the message is dropped.
            lock (msgProcessors)
            {
                if (msgProcessors.ContainsKey(message.Channel))
                {
                    msgProcessors[message.Channel].Input(message);
                    return true;
                }
                else
                    return false;
            }
        }

        public Connection ConnectTo(ConnectionType connectionType, string ipHost, int port)
        {
            Connection c = null;

            switch (connectionType)
            {
                case ConnectionType.MagicUdpConnection:
                    string log = string.Format("准备连接 {0}", ipHost);
                    IXareLog.Log(Module.Communication, LogType.Hint, log);
                    break;
                case ConnectionType.TCPConnection:
                    break;
                case ConnectionType.MagicUdpConnection | ConnectionType.TCPConnection:
                    break;
                case ConnectionType.BlueToothConnection:
                    break;
            }

            return c;
        }


        private Connection FindConnectionByPeerID(string peerid)
        {
            lock (connections)
            {
                foreach(Connection c in connections)
                {
                    if (c.Peer.PeerID == peerid)
                        return c;
                }
            }
            return null;
        }

        #region IXareGate成员
        public void ConnectionEstablished(Connection connection)
        {
            // A second connection for an already tracked peer gets no handshake and is not added.
            // The MInitialize carries this instance's ID, ports and versions from the shared
            // ActivePeerService, and it is sent through the apService field, which
            // AddMessageProcessor must already have set.
            if (FindConnectionByPeerID(connection.Peer.PeerID) == null)
            {
                MPeer myPeer = ActivePeerService.TheActivePeerService.MyPeerInfo;
                apService.SendMessageOut(
                    connection,
                    new MInitialize()
                    {
                        PeerID = myPeer.InstanceID,
                        UDPPort = myPeer.ServicePort,
                        TCPPort = myPeer.ExtServicePort,
                        ApplicationVersion = GT.AssemblyVersion.ToString(),
                        ProtocolVersion = Constants.PROTOCOL_VERSION,
                        CompatiblePV = Constants.COMPATIBLE_PROTOCOL_VERSION
                    }
                );

                lock (connections)
                {
                    connections.Add(connection);
                }
            }
        }

        public void ConnectionClosed(Connection connection)
        {
            // Matches by peer ID, so the entry removed may be a different Connection object for
            // the same peer than the one passed in.
            Connection existed = FindConnectionByPeerID(connection.Peer.PeerID);
            if (existed != null)
            {
                lock (connections)
                {
                    connections.Remove(existed);
                }
            }
        }

        public void DataReceived(Connection connection, byte[] data)
        {
            Message m = null;
            // A deserialization exception is not caught here and reaches the caller; a null result
            // drops the data.
            lock (deserializer)
            {
                m = deserializer.FromBytes(data);
                if (m == null)
                    return;

                m.Connection = connection;
            }

            if (connection.Verified)
            {
                DispatchReceivedMessage(m);
            }
            else
            {
                if (m is MInitialize)
                {
                    MInitialize mi = m as MInitialize;
                    // The handshake is rejected, and the link dropped, when the versions are
                    // incompatible or the connection has no Peer to fill in.
                    if (!CheckProtocolVersion(mi.ProtocolVersion, mi.CompatiblePV) || connection.Peer == null)
                    {
                        connection.Disconnect();
                        return;
                    }

                    // Setting Verified first lets later messages be dispatched; the peer then
                    // takes the ID and ports the remote side announced.
                    connection.Verified = true;
                    connection.Peer.InitializePeerID(mi.PeerID);
                    connection.Peer.UDPPort = mi.UDPPort;
                    connection.Peer.TCPPort = mi.TCPPort;

                    string log = string.Format("已经建立与{0}的连接", mi.PeerID);
                    IXareLog.Log(Module.System, LogType.Hint, log);

                    // Only task connections need follow-up: the transfer service is told that the
                    // link is now verified.
                    switch (connection.Purpose)
                    {
                        case ConnectPurpose.ActivePeers:
                        case ConnectPurpose.SharePublish:
                            break;
                        case ConnectPurpose.Task:
                            transferService.TaskConnectionEstablished(connection);
                            break;
                    }

                }
                else
                {
                    // Any other message sent before the handshake is dropped; once the connection
                    // is more than 60000 ms old by tick count, it is disconnected.
                    if (System.Environment.TickCount - connection.CreateTimeTick > 60000)
                        connection.Disconnect();
                }

            }
        }

        /// <summary>
        /// Versions are packed as two decimal digits per entry and read from the low end. Equal
        /// versions pass at once. Otherwise the peer's version is looked for among the groups of
        /// this side's PROTOCOL_VERSION, then this side's version among the groups of the peer's
        /// compatible list. Example: if this side were 3 and the peer sent version 4 with
        /// compatibles 302, the first pass fails (3 % 100 is not 4), then the second reads 302 %
        /// 100 = 2, then 3 % 100 = 3, and returns true. A zero or negative packed value yields no
        /// groups.
        /// </summary>
        private bool CheckProtocolVersion(int version, int compatibles)
        {
            if (version == Constants.PROTOCOL_VERSION) return true;
            int[] match = new int[] { version, Constants.PROTOCOL_VERSION, Constants.PROTOCOL_VERSION, compatibles };
            for (int i = 0; i < 2; i++)
            {
                int target = match[i * 2];
                for (int j = match[i * 2 + 1]; j > 0; j /= 100)
                    if (j % 100 == target)
                        return true;
            }
            return false;
        }

        public void DirectSend(string ip, int port, byte[] data)
        {
            this.directPort.DirectSend(ip, port, data);
        }

        public void DirectReceive(Connection connection, byte[] data)
        {
            // Unlike DataReceived, this path skips the verification check and dispatches any
            // message that deserializes.
            Message m = null;
            lock (deserializer)
            {
                m = deserializer.FromBytes(data);
            }

            if (m == null)
                return;

            m.Connection = connection;
            DispatchReceivedMessage(m);
        }


        public List<PeerInfo> GetMostActivePeers(int activeSeconds)
        {
            // Without a registered ActivePeerService, an empty list is returned rather than null.
            if (this.apService != null)
                return apService.GetMostActivePeers(activeSeconds);
            else
                return new List<PeerInfo>();
        }

        public int ConnectionsCount
        {
            get
            {
                lock (connections)
                {
                    return connections.Count;
                }
            }
        }

        #endregion

        internal long TotalInBytes { get; private set; }
        internal long TotalOutBytes { get; private set; }

        #region IDisposable成员

        public void Dispose()
        {
        }
        #endregion
    }
}
