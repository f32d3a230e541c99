/*
 * Checks three engine rules through the one EngineFixture that xUnit shares across the Engine
 * collection. The rules are which files ShareManager refuses to share, how a swap packs the known
 * peers into a bounded PeersInformation string, and that a swap refreshes only its sender's
 * activity. The last test reaches ActivePeerService's private activePeers dictionary by reflection
 * to age entries and to plant a listed peer. It removes that peer again in a finally block,
 * because the other classes of the collection use the same services. Waits go through
 * EngineFixture.WaitFor, which pumps window messages while it polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.UI;
using Dalrarel.Tools;
using Xunit;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// Rules that need the engine's services: what may be shared, the peer list in a swap, and
    /// whom a swap marks active.
    /// </summary>
    [Collection("Engine")]
    public class EngineRulesTests
    {
        private readonly EngineFixture fx;

        /// <summary>
        /// xUnit passes in the collection's single EngineFixture and runs no per-test setup, so
        /// each test here meets whatever the engine holds after the other tests of the collection.
        /// </summary>
        public EngineRulesTests(EngineFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void AddShareFileRefusesLargeTemporaryAndSameNamedFiles()
        {
            ShareManager shares = ShareManager.TheShareManager;
            string large = Path.Combine(fx.Root, "large.bin");
            // 20 × 1024 × 1024 + 1 = 20,971,521 bytes, one byte over 20 MB; SetLength gives the
            // file that length without writing its contents.
            using (FileStream fs = File.Create(large)) fs.SetLength(20L * 1024 * 1024 + 1);
            Assert.False(shares.AddShareFile(large));

            // Refused for its .IXTEMP extension, although it holds only one byte.
            string temp = Path.Combine(fx.Root, "part.IXTEMP");
            File.WriteAllText(temp, "x");
            Assert.False(shares.AddShareFile(temp));

            // It has the same name as the file the fixture put in the share folder, but other
            // content and another folder, so the refusal rests on the name alone; existed reports
            // that a share of that name is already there.
            string sameName = Path.Combine(fx.Root, "alpha-notes.txt");
            File.WriteAllText(sameName, "other content");
            bool existed;
            Assert.False(shares.AddShareFile(sameName, out existed));
            Assert.True(existed);
            // A refused file must not have been copied into the share folder either.
            Assert.False(File.Exists(Path.Combine(fx.ShareFolder, "large.bin")));
        }

        [Fact]
        public void SwapCarriesThePeerListWithinItsLimit()
        {
            List<PeerInfo> known = new List<PeerInfo>();
            for (int i = 0; i < 30; i++)
            {
                // The names carry &, ? and Chinese characters, and the custom name a space; & and
                // ? also separate fields in the encoded list (see the V1?...&... string in the
                // next test), so the round trip tests their escaping.
                known.Add(new PeerInfo("PEER" + i) { PeerName = "张三&?" + i, CustomName = "c d", IP = "127.0.0.1", UDPPort = 6200 + i, TCPPort = 6300 });
            }
            MSwap swap = PeersHelper.CreateSwapMessage(known);
            // The swap names the engine itself as its sender.
            Assert.Equal(ActivePeerService.TheActivePeerService.MyPeerInfo.InstanceID, swap.PeerID);
            Assert.True(swap.PeersInformation.Length <= 800);

            List<PeerInfo> decoded = PeersHelper.DecodePeerInfo(swap.PeersInformation);
            // At most 29 of the 30 peers come back, so the 800-character limit drops some. The
            // first two decoded entries are PEER0 and PEER1 (port 6200 + 1 = 6201), so the order
            // and the escaped names survive.
            Assert.InRange(decoded.Count, 5, 29);
            Assert.Equal("张三&?0", decoded[0].PeerName);
            Assert.Equal("c d", decoded[0].CustomName);
            Assert.Equal(6201, decoded[1].UDPPort);
        }

        [Fact]
        public void OwnSwapMarksTheSenderActiveButNotThePeersItLists()
        {
            ActivePeerService service = ActivePeerService.TheActivePeerService;
            Dictionary<string, PeerInfo> peers = (Dictionary<string, PeerInfo>)typeof(ActivePeerService)
                .GetField("activePeers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // Counts the MSwap messages with Hops 0 that the plain peer has received; the test
            // takes these as the engine's answers to a swap.
            Func<int> answers = () => { lock (fx.Peer.Received) return fx.Peer.Received.FindAll(m => m is MSwap && ((MSwap)m).Hops == 0).Count; };
            // The engine answers the fixture's first swap once PLAIN-PEER is known; that answer must be
            // in before the answers are counted.
            Assert.True(EngineFixture.WaitFor(() => answers() > 0, 10));
            // 400 seconds back lies outside the 300-second window passed to GetMostActivePeers
            // below, so both peers start out inactive.
            int old = GT.TickCountInSecond - 400;
            lock (peers)
            {
                peers["PLAIN-PEER"].ActiveTime = old;
                // LISTED-PEER points at the plain peer's own port, so anything the engine sends it
                // lands in the plain peer's Received list.
                peers["LISTED-PEER"] = new PeerInfo("LISTED-PEER") { IP = "127.0.0.1", UDPPort = fx.Peer.Port, TCPPort = fx.Peer.Port, ActiveTime = old };
            }
            try
            {
                // Precondition: the aging has taken effect before the swap is sent.
                Assert.DoesNotContain(service.GetMostActivePeers(300), p => p.PeerID == "PLAIN-PEER");
                int before = answers();
                // Header V1, then the listed peer's fields joined by &: its ID, a name, an empty
                // field, its IP and the plain peer's port twice.
                string listed = string.Format("V1?LISTED-PEER&listed&&127.0.0.1&{0}&{0}", fx.Peer.Port);
                UI.Run(() =>
                {
                    DataGridView grid = new DataGridView();
                    ActivePeerHelper helper = new ActivePeerHelper(grid);
                    fx.Peer.Send(new MSwap { Hops = 5, PeerID = "PLAIN-PEER", PeerName = "PLAIN-PEER", UDPPort = fx.Peer.Port, TCPPort = fx.Peer.Port, PeersInformation = listed });

                    // The engine answers after it has handled the whole swap.
                    Assert.True(EngineFixture.WaitFor(() => answers() > before, 10));
                    List<PeerInfo> active = service.GetMostActivePeers(300);
                    Assert.Contains(active, p => p.PeerID == "PLAIN-PEER");
                    Assert.DoesNotContain(active, p => p.PeerID == "LISTED-PEER");
                    // The listed peer's ActiveTime must stay exactly at old: being named in
                    // another peer's list does not refresh it.
                    lock (peers) Assert.Equal(old, peers["LISTED-PEER"].ActiveTime);

                    // The online-peers grid is rebuilt, and its 最后活动时间 moves.
                    helper.ShowActivePeers(0);
                    // The cast expects ShowActivePeers to have set DataSource to a
                    // List<ActivePeerRow>; any other type throws here.
                    ActivePeerRow row = ((List<ActivePeerRow>)grid.DataSource).Find(r => r.PeerID == "PLAIN-PEER");
                    // LastActiveTime is text that must parse as a date within the last minute, so
                    // the row shows the swap's refresh and not the aged time.
                    Assert.InRange(DateTime.Parse(row.LastActiveTime), DateTime.Now.AddMinutes(-1), DateTime.Now);
                });
            }
            finally
            {
                // Runs even when an assert failed, so no other test of the collection meets the
                // planted peer.
                lock (peers) peers.Remove("LISTED-PEER");
            }
        }
    }
}
