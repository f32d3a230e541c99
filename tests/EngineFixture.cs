using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.Tools.MagicUDP;
using Message = Dalrarel.iXare.Core.Messages.Message;
using Xunit;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// One engine per test process (its services are singletons), with its config and folders in a
    /// temporary folder, and two peers of the test's own on 127.0.0.1: a plain peer and a reflector
    /// that sends every message back to the engine.
    /// </summary>
    public class EngineFixture : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "ixare-tests-" + Guid.NewGuid().ToString("N"));
        internal string ShareFolder { get { return Path.Combine(Root, "share"); } }
        internal string DownloadFolder { get { return Path.Combine(Root, "down"); } }
        internal readonly int Port = FreePort();
        internal readonly Xare Engine;
        internal readonly TestPeer Peer;
        internal readonly TestPeer Reflector;

        public EngineFixture()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Directory.CreateDirectory(ShareFolder);
            Directory.CreateDirectory(DownloadFolder);
            File.WriteAllText(Path.Combine(ShareFolder, "alpha-notes.txt"), "alpha notes of the test");
            // Two equal pieces of 1 MB, then a short last one.
            byte[] piece = TestPeer.RandomBytes(1024 * 1024);
            File.WriteAllBytes(Path.Combine(DownloadFolder, "beta-clip.bin"), piece.Concat(piece).Concat(TestPeer.RandomBytes(300 * 1024)).ToArray());
            WriteConfig();

            Engine = new Xare();
            Peer = new TestPeer(this, "PLAIN-PEER", false);
            Reflector = new TestPeer(this, "REFLECTOR-PEER", true);
        }

        /// <summary>
        /// The engine's settings: peer name, the two folders and the free port, UPnP off.
        /// </summary>
        internal void WriteConfig()
        {
            using (iXareConfig config = new iXareConfig())
            {
                config.PeerName = "tester";
                config.ShareFolder = ShareFolder;
                config.DownloadFolder = DownloadFolder;
                config.UDPPort = Port;
                config.TCPPort = Port;
                config.EnableUPNP = false;
            }
        }

        /// <summary>
        /// Polls until the condition holds, pumping window messages meanwhile; false on time-out.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }

        internal static int FreePort()
        {
            for (int port = 7000 + new Random().Next(2000); ; port++)
            {
                List<Socket> sockets = new List<Socket>();
                try
                {
                    foreach (int p in new int[] { port, port + 500, port + 1000 })
                    {
                        sockets.Add(new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp));
                        sockets[sockets.Count - 1].Bind(new IPEndPoint(IPAddress.Any, p));
                    }
                    return port;
                }
                catch (SocketException) { }
                finally
                {
                    sockets.ForEach(s => s.Close());
                }
            }
        }

        public void Dispose()
        {
            Peer.Dispose();
            Reflector.Dispose();
            Engine.Dispose();
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture> { }

    /// <summary>
    /// A peer of the test's own over the project's MagicUDP: it makes itself known to the engine by
    /// a swap and keeps what it receives; a reflector sends each message back instead.
    /// </summary>
    internal class TestPeer : IDisposable
    {
        internal readonly List<Message> Received = new List<Message>();
        private readonly MagicUDP udp;
        private readonly EngineFixture engine;

        internal TestPeer(EngineFixture engine, string peerID, bool reflect)
        {
            this.engine = engine;
            udp = new MagicUDP(engine.Port + (reflect ? 1000 : 500));
            udp.ReceiveMessage += (mUdp, message) =>
            {
                if (reflect)
                {
                    udp.SendMessage("127.0.0.1", engine.Port, message.GetLoad());
                    return;
                }
                Message m = new Serializer().FromBytes(message.GetLoad());
                lock (Received) Received.Add(m);
            };
            udp.Active = true;
            Send(new MSwap { Hops = 5, PeerID = peerID, PeerName = peerID, CustomName = "测试", UDPPort = udp.Port, TCPPort = udp.Port, PeersInformation = "V1" });
        }

        internal int Port { get { return udp.Port; } }

        internal void Send(Message message)
        {
            udp.SendMessage("127.0.0.1", engine.Port, new Serializer().ToBytes(message));
        }

        internal T Find<T>(Func<T, bool> match) where T : Message
        {
            lock (Received)
            {
                foreach (Message m in Received)
                    if (m is T && match((T)m)) return (T)m;
            }
            return null;
        }

        internal static byte[] RandomBytes(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        public void Dispose()
        {
            udp.Dispose();
        }
    }
}
