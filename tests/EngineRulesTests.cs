using System.Collections.Generic;
using System.IO;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.SharePublish;
using Xunit;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// Rules that need the engine's services: what may be shared, and the peer list in a swap.
    /// </summary>
    [Collection("Engine")]
    public class EngineRulesTests
    {
        private readonly EngineFixture fx;

        public EngineRulesTests(EngineFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void AddShareFileRefusesLargeTemporaryAndSameNamedFiles()
        {
            ShareManager shares = ShareManager.TheShareManager;
            string large = Path.Combine(fx.Root, "large.bin");
            using (FileStream fs = File.Create(large)) fs.SetLength(20L * 1024 * 1024 + 1);
            Assert.False(shares.AddShareFile(large));

            string temp = Path.Combine(fx.Root, "part.IXTEMP");
            File.WriteAllText(temp, "x");
            Assert.False(shares.AddShareFile(temp));

            string sameName = Path.Combine(fx.Root, "alpha-notes.txt");
            File.WriteAllText(sameName, "other content");
            bool existed;
            Assert.False(shares.AddShareFile(sameName, out existed));
            Assert.True(existed);
            Assert.False(File.Exists(Path.Combine(fx.ShareFolder, "large.bin")));
        }

        [Fact]
        public void SwapCarriesThePeerListWithinItsLimit()
        {
            List<PeerInfo> known = new List<PeerInfo>();
            for (int i = 0; i < 30; i++)
            {
                known.Add(new PeerInfo("PEER" + i) { PeerName = "张三&?" + i, CustomName = "c d", IP = "127.0.0.1", UDPPort = 6200 + i, TCPPort = 6300 });
            }
            MSwap swap = PeersHelper.CreateSwapMessage(known);
            Assert.Equal(ActivePeerService.TheActivePeerService.MyPeerInfo.InstanceID, swap.PeerID);
            Assert.True(swap.PeersInformation.Length <= 800);

            List<PeerInfo> decoded = PeersHelper.DecodePeerInfo(swap.PeersInformation);
            Assert.InRange(decoded.Count, 5, 29);
            Assert.Equal("张三&?0", decoded[0].PeerName);
            Assert.Equal("c d", decoded[0].CustomName);
            Assert.Equal(6201, decoded[1].UDPPort);
        }
    }
}
