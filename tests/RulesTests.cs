/*
 * Unit tests that check, each part on its own, the rules the file-sharing code rests on:
 * encryption, keyword blocking and matching, configuration files, time and number formatting,
 * piece assembly with hash checks, partner piece choice, the protocol version gate, peer-list
 * decoding, MagicUDP message splitting and message serialization. The tests share no state. Each
 * builds its own objects, temporary file or loopback sockets, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.Core.Tasks;
using Dalrarel.iXare.Tools;
using Dalrarel.Tools;
using Dalrarel.Tools.EPolice;
using Dalrarel.Tools.MagicUDP;
using Xunit;
using MagicUdpPeer = Dalrarel.Tools.MagicUDP.Peer;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// The rules the jobs rest on, each part on its own.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void CrypterRoundTrip()
        {
            string secret = Crypter.Encrypt("共享 files", "k1");
            Assert.Equal("共享 files", Crypter.Decrypt(secret, "k1"));
            // A wrong key must not give back the plain text. Only inequality is asserted, so no
            // exception is expected here.
            Assert.NotEqual("共享 files", Crypter.Decrypt(secret, "k2"));

            byte[] data = { 1, 2, 3, 4, 5 };
            // The byte overloads are checked with a one-byte key, in a single round trip.
            Assert.Equal(data, Crypter.Decrypt(Crypter.Encrypt(data, new byte[] { 9 }), new byte[] { 9 }));
        }

        [Fact]
        public void EPoliceBlocksListedWordsThroughPunctuation()
        {
            EPolice police = new EPolice();
            // Keywords are split by line, with CRLF or LF endings, and the trailing newline adds
            // no empty keyword, so the count is 2.
            Assert.Equal(2, police.AddKeywords("alpha\r\nbeta\n"));
            // Matching ignores case and finds the keyword inside longer text.
            Assert.Equal(AuditAction.Block, police.Audit("xx ALPHA yy", false).Action);
            // With the second argument true, letters split by dots, dashes and spaces still match
            // "beta", and the result names that keyword.
            Assert.Equal("beta", police.Audit("b.e-t a", true).Keyword);
            // With the second argument false, the same separated text is not blocked.
            Assert.Equal(AuditAction.Pass, police.Audit("b.e-t a", false).Action);
            // Null text passes rather than throwing.
            Assert.Equal(AuditAction.Pass, police.Audit((string)null, true).Action);
        }

        [Fact]
        public void KeywordsScannerNeedsEveryKeyword()
        {
            // The double space makes no empty keyword, and neither order nor case matters.
            Assert.True(new KeywordsScanner("foo  bar").IsMatch("Bar and FOO"));
            // Every keyword must appear; one out of two is not enough.
            Assert.False(new KeywordsScanner("foo bar").IsMatch("foo only"));
            Assert.False(new KeywordsScanner("foo").IsMatch(string.Empty));
            // A null pattern has no keywords, so any text matches.
            Assert.True(new KeywordsScanner(null).IsMatch("anything"));
        }

        [Fact]
        public void ConfigurationSavesAndLoadsEachKeyType()
        {
            string file = Path.GetTempFileName();
            DateTime time = new DateTime(2026, 12, 14, 8, 30, 15);
            // The writer is disposed at the end of its using block before the same file is opened
            // again with the second argument true.
            using (Configuration config = new Configuration(file, false))
            {
                config.SetString("s", "文字");
                config.SetBool("b", true);
                config.SetDateTime("d", time);
                config.SetLong("l", 1L << 40);
                config.SetInt("i", -7);
                config.SetDouble("f", 2.5);
                config.SetBytes("y", new byte[] { 0, 0xAB, 0xFF });
                config.AddSection("empty");
                // The three-argument overload names the section first; key "s" there is kept apart
                // from "s" in the default section.
                config.SetString("other", "s", "in another section");
            }
            using (Configuration config = new Configuration(file, true))
            {
                Assert.Equal("文字", config.GetString("s"));
                Assert.True(config.GetBool("b"));
                Assert.Equal(time, config.GetDateTime("d"));
                Assert.Equal(1L << 40, config.GetLong("l"));
                Assert.Equal(-7, config.GetInt("i"));
                Assert.Equal(2.5, config.GetDouble("f"));
                Assert.Equal(new byte[] { 0, 0xAB, 0xFF }, config.GetBytes("y"));
                Assert.Equal("in another section", config.GetString("other", "s"));
                // A missing key reads as an empty string, not null or an exception.
                Assert.Equal(string.Empty, config.GetString("missing"));
            }
            // A file whose root element the loader does not accept must fail with
            // ConfigurationException when opened.
            File.WriteAllText(file, "<CalnovioConfigFormat version=\"2.0\"/>");
            Assert.Throws<ConfigurationException>(() => new Configuration(file, true));
            // Cleanup only runs if the assertion above passes.
            File.Delete(file);
        }

        [Fact]
        public void TimesAndSizesAreFormatted()
        {
            Assert.Equal("1天2小时3分钟4秒", FlowAndTimeInfo.FormatTime(new TimeSpan(1, 2, 3, 4)));
            // With true, only the two largest units are kept: 1 day 2 h 3 min 4 s gives days and
            // hours only.
            Assert.Equal("1天2小时", FlowAndTimeInfo.FormatTime(new TimeSpan(1, 2, 3, 4), true));
            Assert.Equal("2小时5分钟", FlowAndTimeInfo.FormatTime(new TimeSpan(2, 5, 3), true));
            // Zero days and hours are dropped, so the two kept units start at minutes.
            Assert.Equal("5分钟30秒", FlowAndTimeInfo.FormatTime(new TimeSpan(0, 5, 30), true));
            // Longs get comma thousands separators.
            Assert.Equal("1,234,567", MathFormat.Format(1234567L));
            // The second argument fixes two decimals, so 12.5 shows as 12.50.
            Assert.Equal("12.50", MathFormat.Format(12.5, 2, false));
        }

        [Fact]
        public void PieceResetsOnABadHashAndAcceptsTheRightBytes()
        {
            byte[] data = TestPeer.RandomBytes(2500);
            Piece piece = new Piece(1, Hash.ComputePieceHash(data), 0, data.Length);
            List<int> requested = new List<int>();
            MRequestSnippet request;
            while ((request = piece.GetNextSnippet()) != null) requested.Add(request.Start);
            // Snippets are 1024 bytes, so 2500 bytes need starts 0, 1024 and 2048; the last holds
            // 452 bytes.
            Assert.Equal(new List<int> { 0, 1024, 2048 }, requested);

            // All-zero bytes fail the hash, so the piece throws away what it received.
            Assert.False(piece.PutBytes(new byte[2500], 0));
            Assert.Equal(0, piece.ReceivedBytes);
            // After the reset, snippet requests start again from offset 0.
            Assert.Equal(0, piece.GetNextSnippet().Start);

            Assert.True(piece.PutBytes(data, 0));
            Assert.Equal(data, piece.GetBytes());
            // GetBytes(start, count) returns a slice; here the two bytes at 2048.
            Assert.Equal(new byte[] { data[2048], data[2049] }, piece.GetBytes(2048, 2));
        }

        [Fact]
        public void PieceCompletesOnlyWhenEverySnippetArrived()
        {
            byte[] data = TestPeer.RandomBytes(2500);
            Piece piece = new Piece(1, Hash.ComputePieceHash(data), 0, data.Length);
            // Snippets may arrive out of order, and PutBytes is false until the piece is complete.
            Assert.False(piece.PutBytes(data.Take(1024).ToArray(), 0));
            Assert.False(piece.PutBytes(data.Skip(2048).ToArray(), 2048));
            // Only the call that fills the last gap, and so passes the hash check, returns true.
            Assert.True(piece.PutBytes(data.Skip(1024).Take(1024).ToArray(), 1024));
            // An offset past the 2500-byte end is refused.
            Assert.False(piece.PutBytes(data, 2501));
        }

        [Fact]
        public void PartnerOffersItsNewestReadyPieceStillEmpty()
        {
            Partner partner = new Partner(null);
            partner.AddReadyPiece(1);
            partner.AddReadyPiece(3);
            partner.AddReadyPiece(1);
            // Adding 1 again did not make it the newest, so 3, the newest ready piece in the list,
            // is chosen.
            Assert.Equal(3, partner.GetNextDownloadPiece(new List<int> { 1, 2, 3 }));
            Assert.Equal(1, partner.GetNextDownloadPiece(new List<int> { 1, 2 }));
            // When no ready piece is in the list, the result is -1.
            Assert.Equal(-1, partner.GetNextDownloadPiece(new List<int> { 2 }));
        }

        [Fact]
        public void GateChecksTheProtocolVersion()
        {
            // The check is private, so it is reached through reflection on a new Gate.
            MethodInfo check = typeof(Gate).GetMethod("CheckProtocolVersion", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int, int, bool> compatible = (version, compatibles) => (bool)check.Invoke(new Gate(), new object[] { version, compatibles });
            // The four pairs fix the expected result of the check for these exact values.
            Assert.True(compatible(10, 0));
            Assert.True(compatible(11, 1110));
            Assert.False(compatible(11, 11));
            Assert.False(compatible(9, 1109));
        }

        [Fact]
        public void PeerListsAndAddressesAreDecoded()
        {
            // Records follow a "V1" header and are split by '?', fields by '&'. The name is
            // URL-decoded, so %26 becomes '&' inside it. A non-numeric UDP port "x" becomes 0 and
            // the record is kept. The "short&1" record has too few fields and is skipped.
            List<PeerInfo> peers = PeersHelper.DecodePeerInfo("V1?P1&%e5%bc%a0%26&c&127.0.0.1&6200&6201?P2&b&&127.0.0.1&x&6203?short&1");
            Assert.Equal(2, peers.Count);
            Assert.Equal("张&", peers[0].PeerName);
            Assert.Equal(6201, peers[0].TCPPort);
            Assert.Equal(0, peers[1].UDPPort);
            // An unknown header version yields an empty list.
            Assert.Empty(PeersHelper.DecodePeerInfo("V3?P1&a&b&127.0.0.1&1&2"));
            Assert.Empty(PeersHelper.DecodePeerInfo("V1"));

            string ip;
            int udp, tcp;
            PeersHelper.DecodeIPPort(PeersHelper.EncodeIPPort("127.0.0.1", 6200, 6201), out ip, out udp, out tcp);
            Assert.Equal("127.0.0.1", ip);
            Assert.Equal(6201, tcp);
            // Text with no port leaves the out address empty instead of throwing.
            PeersHelper.DecodeIPPort("no port", out ip, out udp, out tcp);
            Assert.Equal(string.Empty, ip);
        }

        [Fact]
        public void MagicUdpSplitsAndRebuildsALargeMessage()
        {
            int port = EngineFixture.FreePort();
            byte[] large = TestPeer.RandomBytes(20000);
            List<byte[]> received = new List<byte[]>();
            // The sender is bound 500 ports above the receiver so the two sockets do not clash.
            using (MagicUDP sender = new MagicUDP(port + 500))
            using (MagicUDP receiver = new MagicUDP(port))
            {
                // The handler runs off the test thread, so the list is locked.
                receiver.ReceiveMessage += (udp, message) => { lock (received) received.Add(message.GetLoad()); };
                receiver.Active = true;
                sender.Active = true;
                Assert.True(sender.SendMessage("127.0.0.1", port, large));
                Assert.True(sender.SendMessage("127.0.0.1", port, new byte[] { 7 }));
                Assert.True(EngineFixture.WaitFor(() => { lock (received) return received.Count == 2; }, 10));
            }
            // Arrival order is not fixed, so each load is only looked for.
            Assert.Contains(received, load => load.SequenceEqual(large));
            Assert.Contains(received, load => load.Length == 1 && load[0] == 7);
        }

        /// <summary>
        /// Keeps what a MagicUDP peer sends, in order.
        /// </summary>
        private class SentChunks : List<Chunk>, IChunkSender
        {
            public int SendChunk(Chunk chunk)
            {
                // No network is used: each chunk is stored, and the new count is returned.
                Add(chunk);
                return Count;
            }
        }

        [Fact]
        public void MagicUdpPeerHandsOnALargeMessageOnce()
        {
            byte[] large = TestPeer.RandomBytes(20000);
            // One endpoint serves both peers, since the chunks never leave the list.
            IPEndPoint point = new IPEndPoint(IPAddress.Loopback, 6200);
            SentChunks sent = new SentChunks();
            using (MagicUdpPeer sender = new MagicUdpPeer("A", point, sent))
            using (MagicUdpPeer receiver = new MagicUdpPeer("B", point, sent))
            {
                sender.SendMessage(new UdpMessage(large, point));
                // A copy is taken so that processing works on a fixed set of chunks even if the
                // shared list grows.
                List<Chunk> arrived = new List<Chunk>(sent);
                // The last part comes in twice.
                arrived.Add(sent[sent.Count - 1]);
                // ProcessReceivedChunk returns null until a message is complete. The repeated last
                // chunk must not rebuild it a second time.
                List<UdpMessage> rebuilt = arrived.ConvertAll(c => receiver.ProcessReceivedChunk(c.Load, c.Load.Length)).FindAll(m => m != null);
                Assert.Single(rebuilt);
                Assert.Equal(large, rebuilt[0].GetLoad());
            }
        }

        [Fact]
        public void SerializerGivesEachCallerItsBytesAndReadsOnlyMessages()
        {
            Serializer serializer = new Serializer();
            byte[] first = serializer.ToBytes(new MSwap { PeerID = "P1", PeersInformation = new string('x', 2000) });
            byte[] copy = (byte[])first.Clone();
            serializer.ToBytes(new MSwap { PeerID = "P2" });
            // A later ToBytes call must leave the array returned by an earlier call unchanged.
            Assert.Equal(copy, first);
            Assert.Equal("P1", ((MSwap)serializer.FromBytes(first)).PeerID);

            MemoryStream other = new MemoryStream();
            new BinaryFormatter().Serialize(other, new List<string> { "not a message" });
            // A valid binary stream of something that is not a message is refused with
            // SerializationException.
            Assert.Throws<SerializationException>(() => serializer.FromBytes(other.ToArray()));
        }
    }
}
