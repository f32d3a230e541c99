/*
 * Runs each of the program's jobs end to end against the shared EngineFixture. The plain peer acts
 * as a remote peer: it sends swaps and publications and records what the engine sends back. The
 * reflector returns the engine's own messages to it, and forms are driven inside UI.Run by finding
 * their controls by name. Publication builds a publication as if the plain peer held the file, and
 * Receive sends it and waits until ShareManager knows its publish ID. Private fields and methods
 * are reached by reflection, and because every test shares one engine, a test can meet state left
 * by the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core.SharePublish;
using Dalrarel.iXare.Core.Tasks;
using Dalrarel.iXare.Tools;
using Dalrarel.iXare.UI;
using Dalrarel.Tools;
using Dalrarel.Tools.EPolice;
using Xunit;

namespace Dalrarel.iXare.Tests
{
    /// <summary>
    /// One test for each job of the program, each through the engine that the fixture builds.
    /// </summary>
    [Collection("Engine")]
    public class JobTests
    {
        private readonly EngineFixture fx;

        public JobTests(EngineFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>
        /// Reads TheShareManager on every access, which lets Job02 compare the instance before and
        /// after Main.
        /// </summary>
        private static ShareManager Shares { get { return ShareManager.TheShareManager; } }

        private static ShareEntity Shared(string name)
        {
            // Searches a copy of the share list and also requires FileHash to be set, so it stays
            // null until the entity has its hash; a WaitFor on it therefore waits for that too.
            return Shares.CloneShareEntities().Find(s => s.EntityInfo.Name == name && s.FileHash != null);
        }

        /// <summary>
        /// A publication of the plain peer, as a peer that holds the file sends it.
        /// </summary>
        private MPublish Publication(string name, string fileHash, string[] piecesHash, long size)
        {
            // PieceLength comes from the same ShareEntity.GetFilePieceLength the shares use, so
            // Receive derives the publish ID from the very FileHash and PieceLength the
            // publication carries.
            return new MPublish
            {
                Type = PublishType.LatestPublished,
                Name = name,
                FileHash = fileHash,
                PiecesHash = piecesHash,
                Size = size,
                PieceLength = ShareEntity.GetFilePieceLength(size),
                Keywords = string.Empty,
                Description = string.Empty,
                PeerID = "PLAIN-PEER",
                PeerUDP = fx.Peer.Port,
                PeerTCP = fx.Peer.Port
            };
        }

        private string Receive(MPublish publication)
        {
            // Computed before sending. The WaitFor fails the test after 10 seconds if ShareManager
            // never lists this ID.
            string publishID = Hash.GetPublishID(publication.FileHash, publication.PieceLength);
            fx.Peer.Send(publication);
            Assert.True(EngineFixture.WaitFor(() => Shares.FindPublishInformation(publishID) != null, 10));
            return publishID;
        }

        [Fact]
        public void Job01_StartupConfigFormRefusesEmptyNameAndSavesSettings()
        {
            string share = Path.Combine(fx.Root, "first-share"), down = Path.Combine(fx.Root, "first-down");
            try
            {
                UI.Run(() =>
                {
                    using (StartupConfigForm form = new StartupConfigForm())
                    {
                        form.Show();
                        // The form opens on the fixture's saved settings.
                        Assert.Equal(fx.ShareFolder, UI.Find<TextBox>(form, "txtShareFolder").Text);
                        // A blank peer name must be refused: the OK click raises exactly one
                        // dialog and leaves DialogResult at None, so the form stays open.
                        UI.Find<TextBox>(form, "txtPeerName").Text = " ";
                        Assert.Equal(1, UI.CloseDialogs(() => UI.Find<Button>(form, "btnOk").PerformClick()));
                        Assert.Equal(DialogResult.None, form.DialogResult);

                        UI.Find<TextBox>(form, "txtPeerName").Text = "新节点";
                        UI.Find<TextBox>(form, "txtShareFolder").Text = share;
                        UI.Find<TextBox>(form, "txtDownloadFolder").Text = down;
                        UI.Find<NumericUpDown>(form, "nudUDPPort").Value = 6300;
                        UI.Find<CheckBox>(form, "chkUPNP").Checked = true;
                        UI.Find<Button>(form, "btnOk").PerformClick();
                        Assert.Equal(DialogResult.OK, form.DialogResult);
                    }
                });
                // OK created both new folders, and a fresh iXareConfig reads back every value that
                // was entered.
                Assert.True(Directory.Exists(share) && Directory.Exists(down));
                using (iXareConfig config = new iXareConfig())
                {
                    Assert.Equal("新节点", config.PeerName);
                    Assert.Equal(share, config.ShareFolder);
                    Assert.Equal(down, config.DownloadFolder);
                    Assert.Equal(6300, config.UDPPort);
                    Assert.True(config.EnableUPNP);
                }
            }
            finally
            {
                // Restores the fixture's name, folders, port and UPnP off even when an assert
                // failed, since all tests use the config under the fixture's folder.
                fx.WriteConfig();
            }
        }

        [Fact]
        public void Job02_SecondStartSaysSoAndEnds()
        {
            ShareManager running = Shares;
            // The test thread owns this named mutex while Main runs; Main is then expected to show
            // one dialog and return without building a second engine. The mutex is released before
            // it is disposed because it was created owned.
            using (Mutex mutex = new Mutex(true, "Dalrarel.iXare - for AAKGO: A Kind of GO program"))
            {
                int dialogs = 0;
                UI.Run(() => dialogs = UI.CloseDialogs(() => Program.Main(new string[0])));
                Assert.Equal(1, dialogs);
                mutex.ReleaseMutex();
            }
            // No second engine was built.
            Assert.Same(running, Shares);
        }

        [Fact]
        public void Job03_SharesFilesAtStartAndFromAddShareForm()
        {
            // Waits for both files the fixture wrote at start: the one in the share folder and the
            // one in the download folder.
            Assert.True(EngineFixture.WaitFor(() => Shared("alpha-notes.txt") != null && Shared("beta-clip.bin") != null, 10));

            string song = Path.Combine(fx.Root, "gamma-song.mp3");
            File.WriteAllBytes(song, TestPeer.RandomBytes(5000));
            UI.Run(() =>
            {
                using (AddShareForm form = new AddShareForm())
                {
                    form.Show();
                    // The form's file list is filled directly and its private RefreshShared is
                    // invoked by reflection, in place of picking the file through the form.
                    form.SharedFiles.Add(song);
                    typeof(AddShareForm).GetMethod("RefreshShared", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    UI.Find<Button>(form, "btnOk").PerformClick();
                }
            });
            // OK copies the file into the share folder. The share appears once its hash is set,
            // and that hash must equal Hash.CalculateHash over the same bytes.
            Assert.True(File.Exists(Path.Combine(fx.ShareFolder, "gamma-song.mp3")));
            Assert.True(EngineFixture.WaitFor(() => Shared("gamma-song.mp3") != null, 10));
            Assert.Equal(Hash.CalculateHash(File.ReadAllBytes(song)), Shared("gamma-song.mp3").FileHash);
        }

        [Fact]
        public void Job04_FindsPeersAndListsThem()
        {
            ActivePeerService peers = ActivePeerService.TheActivePeerService;
            // PLAIN-PEER became known from the swap it sent when the fixture was built; the port
            // check ties the entry to the plain peer's socket.
            Assert.True(EngineFixture.WaitFor(() => peers.GetMostActivePeers(60).Exists(p => p.PeerID == "PLAIN-PEER" && p.UDPPort == fx.Peer.Port), 10));
            // The engine answers a swap with its own.
            Assert.True(EngineFixture.WaitFor(() => fx.Peer.Find<MSwap>(m => m.PeerID == peers.MyPeerInfo.InstanceID) != null, 10));

            UI.Run(() =>
            {
                DataGridView grid = new DataGridView();
                ActivePeerHelper helper = new ActivePeerHelper(grid);
                // A second identity sent from the same socket, with no Hops set; the engine must
                // still list it as a peer.
                fx.Peer.Send(new MSwap { PeerID = "LATE-PEER", PeerName = "迟到", UDPPort = fx.Peer.Port, TCPPort = fx.Peer.Port });
                Assert.True(EngineFixture.WaitFor(() => peers.GetMostActivePeers(60).Exists(p => p.PeerID == "LATE-PEER"), 10));
                helper.ShowActivePeers(10);
                ActivePeerRow row = ((List<ActivePeerRow>)grid.DataSource).Find(r => r.PeerID == "LATE-PEER");
                // The grid shows the IP with its last part replaced by *.
                Assert.Equal("127.0.0.*", row.IPAddress);
                using (PeerPropertyForm form = new PeerPropertyForm(row))
                {
                    // The property form built from the row shows the peer's name among its values.
                    Assert.Contains("迟到", UI.Find<Label>(form, "lblValues").Text);
                }
            });
        }

        [Fact]
        public void Job05_ReceivesPublicationsThatPassTheAudit()
        {
            // The engine asks its known peers for their recent shares.
            Assert.True(EngineFixture.WaitFor(() => fx.Peer.Find<MGetPublish>(m => true) != null, 90));
            // Reflection reaches the engine's private SharePublisher and then its EPolice, so a
            // banned keyword can be added at run time.
            SharePublisher publisher = (SharePublisher)typeof(Xare).GetField("share", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fx.Engine);
            EPolice police = (EPolice)typeof(SharePublisher).GetField("epolice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(publisher);
            // The keyword is one lower-case word, while the description below says Forbidden-Word,
            // so the refusal must see past both case and the hyphen.
            police.AddKeywords("forbiddenword");

            MPublish dirty = Publication("epsilon.txt", "E1", new string[] { "E1P" }, 10);
            dirty.Description = "with a Forbidden-Word inside";
            fx.Peer.Send(dirty);
            // The clean publication is sent after the dirty one, and the dirty one's absence is
            // checked only once the clean one has arrived.
            string clean = Receive(Publication("delta.txt", "D1", new string[] { "D1P" }, 10));
            Assert.Null(Shares.FindPublishInformation(Hash.GetPublishID("E1", dirty.PieceLength)));
            // SharedFileRow shows the name without its .txt extension.
            Assert.Equal("delta", new SharedFileRow(Shares.FindPublishInformation(clean).Publish).FileName);

            // The reflector hands the engine's own answer back: its own share list arrives too.
            ShareEntity alpha = Shared("alpha-notes.txt");
            // The publish ID comes from alpha's own FileHash and PieceLength, derived the same way
            // as in Receive.
            Assert.True(EngineFixture.WaitFor(() => Shares.FindPublishInformation(Hash.GetPublishID(alpha.FileHash, alpha.PieceLength)) != null, 10));
        }

        [Fact]
        public void Job06_SearchBringsMatchingSharesBack()
        {
            Assert.True(EngineFixture.WaitFor(() => Shared("alpha-notes.txt") != null, 10));
            ShareEntity alpha = Shared("alpha-notes.txt");
            string publishID = Hash.GetPublishID(alpha.FileHash, alpha.PieceLength);

            // The search goes to the peers known at that moment.
            Assert.True(EngineFixture.WaitFor(() => ActivePeerService.TheActivePeerService.GetMostActivePeers(60).FindAll(p => p.PeerID == "PLAIN-PEER" || p.PeerID == "REFLECTOR-PEER").Count == 2, 10));
            // Drops earlier search results, so only this search can mark alpha as one.
            Shares.ClearPublish(PublishType.SearchResult);
            // Upper case with a space, set against the file name alpha-notes.txt.
            Shares.Search(SearchPoint.Name | SearchPoint.Description | SearchPoint.Comments, "ALPHA NOTES", string.Empty);

            // The plain peer only records what it receives and never answers, so the result can
            // come back only through the reflector, which returns the engine's search to the
            // engine.
            Assert.True(EngineFixture.WaitFor(() => fx.Peer.Find<MSearch>(m => m.KeyWords == "ALPHA NOTES") != null, 10));
            Assert.True(EngineFixture.WaitFor(() =>
            {
                PublishInformation pi = Shares.FindPublishInformation(publishID);
                // IncludeType is checked instead of mere presence, because alpha's publication may
                // already be known from Job05 under another type.
                return pi != null && pi.IncludeType(PublishType.SearchResult);
            }, 10));
        }

        [Fact]
        public void Job07_DownloadsAFileFromThePeerThatHasIt()
        {
            // beta-clip.bin is 2 × 1 MB + 300 KB = 2,097,152 + 307,200 = 2,404,352 bytes, written
            // at start to the download folder.
            Assert.True(EngineFixture.WaitFor(() => Shared("beta-clip.bin") != null, 10));
            ShareEntity beta = Shared("beta-clip.bin");
            // The publication names the plain peer as the holder of beta's own hashes and length.
            string publishID = Receive(Publication("beta-clip.bin", beta.FileHash, beta.PiecesHash, beta.EntityInfo.Length));

            Assert.True(Shares.StartDownload(publishID));
            // Tasks are looked up by file hash.
            Task task = TransferService.TheTransferService.FindTask(beta.FileHash);
            // This one row object is read again after the wait for status and progress, and its
            // Progress is the failure message of the 180-second wait.
            TaskRow row = new TaskRow(1, task);
            string moved = Path.Combine(fx.ShareFolder, "beta-clip.bin");
            // The start shared beta-clip.bin by copying it into the share folder: the download has
            // replaced that copy once the temporary file is gone.
            Assert.True(EngineFixture.WaitFor(() => task.Status == TaskStatus.Completed && !File.Exists(task.TempDownloadFile) && File.Exists(moved), 180), row.Progress);

            // 已完成 and 100.00% are the row's texts for a finished task.
            Assert.Equal("已完成", row.Status);
            Assert.Equal("100.00%", row.Progress);
            // The file in the share folder must match the fixture's original byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(fx.DownloadFolder, "beta-clip.bin")), File.ReadAllBytes(moved));

            // A task whose file does not reach the share folder is not shown as done.
            string lostID = Receive(Publication("omicron.bin", "OMICRON", new string[] { "O0" }, 10));
            Assert.True(Shares.StartDownload(lostID));
            Task lost = TransferService.TheTransferService.FindTask("OMICRON");
            // TaskCompleted is called directly although nothing was transferred, so no omicron.bin
            // exists in the share folder and the row reads 已停止.
            TransferService.TheTransferService.TaskCompleted(lost);
            Assert.Equal("已停止", new TaskRow(2, lost).Status);
            // Removes the task again, so other tests do not meet it.
            TransferService.TheTransferService.DeleteTask("OMICRON", true);
        }

        [Fact]
        public void Job08_UnfinishedTasksAreSavedAndLoaded()
        {
            // 2,500,000 bytes with three piece hashes.
            string publishID = Receive(Publication("kappa.iso", "KAPPA", new string[] { "K0", "K1", "K2" }, 2500000));
            Assert.True(Shares.StartDownload(publishID));
            TransferService service = TransferService.TheTransferService;
            Task before = service.FindTask("KAPPA");

            // SaveTasks writes the task file. LoadTasks then rebuilds the tasks, so FindTask
            // returns a new object that must carry the same name, size, piece hashes and status.
            service.SaveTasks();
            Assert.True(File.Exists(before.TaskFilename));
            service.LoadTasks();

            Task loaded = service.FindTask("KAPPA");
            Assert.NotSame(before, loaded);
            Assert.Equal("kappa.iso", loaded.FileName);
            Assert.Equal(2500000, loaded.FileSize);
            Assert.Equal(new string[] { "K0", "K1", "K2" }, loaded.GetPiecesHash());
            Assert.Equal(TaskStatus.Transfering, loaded.Status);

            // A file hash with a folder in it still names a task file in the task folder.
            Assert.True(Shares.StartDownload(Receive(Publication("nu.iso", "../NU", new string[] { "N0" }, 1000))));
            string nuFile = service.FindTask("../NU").TaskFilename;
            service.DeleteTask("../NU", true);
            // GetFullPath resolves the ../ before the folders are compared, so a task file outside
            // the task folder would show as a different folder.
            Assert.Equal(Path.GetDirectoryName(Path.GetFullPath(before.TaskFilename)), Path.GetDirectoryName(Path.GetFullPath(nuFile)));
        }

        [Fact]
        public void Job09_DeletesATaskAndRemovesAFoundFile()
        {
            string publishID = Receive(Publication("lambda.iso", "LAMBDA", new string[] { "L0" }, 1000));
            Assert.True(Shares.StartDownload(publishID));
            TransferService service = TransferService.TheTransferService;
            Task task = service.FindTask("LAMBDA");
            // Writes the task file first, so that its removal by DeleteTask can be checked.
            task.Save();

            // DeleteTask returns true for a known task, takes it off the list and deletes its task
            // file.
            Assert.True(service.DeleteTask("LAMBDA", true));
            Assert.Null(service.FindTask("LAMBDA"));
            Assert.False(File.Exists(task.TaskFilename));

            // The received publication is removed separately from the task.
            Shares.RemovePublish(publishID);
            Assert.Null(Shares.FindPublishInformation(publishID));
        }

        [Fact]
        public void Job10_MainWindowShowsTheLogAndTheShares()
        {
            UI.Run(() =>
            {
                using (MainForm form = new MainForm(fx.Engine))
                {
                    form.Show();
                    // The search writes 开始搜索关键字: followed by its keyword to the log shown in
                    // txtLog.
                    Shares.Search(SearchPoint.Name, "LOGGED-WORD", string.Empty);
                    TextBox log = UI.Find<TextBox>(form, "txtLog");
                    Assert.True(EngineFixture.WaitFor(() => log.Text.Contains("开始搜索关键字: LOGGED-WORD"), 10));
                    DataGridView shares = UI.Find<DataGridView>(form, "dgvMyShares");
                    // WaitFor pumps window messages, so the form can fill its grid while the test
                    // waits; the row name drops the .txt extension.
                    Assert.True(EngineFixture.WaitFor(() => shares.DataSource != null &&
                        ((List<SharedFileRow>)shares.DataSource).Exists(r => r.FileName == "alpha-notes"), 10));
                }
            });
        }

        [Fact]
        public void Job11_UpnpMapsBothPortsAndRemovesThemAtExit()
        {
            // As asserted below, the first port is mapped as UDP and the second as TCP.
            UpnpNAT nat = new UpnpNAT(6300, 6301);
            // This test host has no LAN address: point the mapping at this machine.
            typeof(UpnpNAT).GetField("myLocalIP", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(nat, "127.0.0.1");
            // The mappings go into the NATUPNPLib collection, which UpnpNATHelper then lists.
            nat.MappingAll();
            List<NATMapping> mapped = UpnpNATHelper.GetExistingMappings();
            Assert.Contains(mapped, m => m.Protocol == UpnpMappingProtocol.UDP && m.ExternalPort == 6300 && m.InternalIP == "127.0.0.1");
            Assert.Contains(mapped, m => m.Protocol == UpnpMappingProtocol.TCP && m.ExternalPort == 6301);

            // Disposing the UpnpNAT removes both mappings.
            nat.Dispose();
            Assert.DoesNotContain(UpnpNATHelper.GetExistingMappings(), m => m.ExternalPort == 6300 || m.ExternalPort == 6301);
        }

        [Fact]
        public void Job12_PeerExchangeServiceStaysOff()
        {
            // Even with int.MaxValue as the argument, the call must report false.
            Assert.False(ActivePeerService.TheActivePeerService.CallPeerExchangeService(int.MaxValue));
        }
    }
}
