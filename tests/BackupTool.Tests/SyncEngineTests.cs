/*
 * Runs SyncEngine end to end against a live ServerEngine through Harness. The tests cover
 * connecting and listing folders, downloads that keep server mtimes, conflict copies, and
 * following server deletions into a local trash. They also cover push with its size guard and the
 * release of deletions, the idle loop woken by local changes, catching up after restarts, and
 * server exclude rules. Each test seeds the store, starts the server, and runs clients either once
 * through SyncOnce or as long-lived engines driven by WaitCycles and RequestPushOnce. It then
 * checks the files on both sides. Status texts are matched by prefix or substring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class SyncEngineTests
    {
        static string Read(string dir, string rel) { return File.ReadAllText(Harness.At(dir, rel)); }

        [Fact]
        public void ConnectListsServerFoldersAndRefusesWrongKeyOrDeadPort()
        {
            using (Harness h = new Harness())
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                Directory.CreateDirectory(Harness.At(h.Root, "pics"));
                Directory.CreateDirectory(Harness.At(h.Root, ".objects"));
                h.StartServer();
                // Only top-level folders are returned. The .objects folder is left out and the
                // empty pics folder is included.
                Assert.Equal(new[] { "docs", "pics" }, SyncEngine.FetchRemoteDirs("127.0.0.1", h.Port, Harness.Key).OrderBy(d => d));
                // A wrong key must fail with the key-error text in the exception message.
                Exception wrongKey = Assert.ThrowsAny<Exception>(() => SyncEngine.FetchRemoteDirs("127.0.0.1", h.Port, "wrong-key-000"));
                Assert.Contains("密钥错误", wrongKey.Message);
                // A freshly freed port with nothing listening must fail with the cannot-connect
                // text.
                Exception dead = Assert.ThrowsAny<Exception>(() => SyncEngine.FetchRemoteDirs("127.0.0.1", Harness.FreePort(), Harness.Key));
                Assert.Contains("无法连接服务器", dead.Message);
            }
        }

        [Fact]
        public void SyncDownloadsWithServerMtimeFollowsServerChangesAndKeepsLocalEditsAsConflicts()
        {
            using (Harness h = new Harness())
            {
                // A fixed past UTC mtime lets the test check that the download kept the server's
                // timestamp exactly.
                DateTime old = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                Harness.Put(h.Root, "docs\\a.txt", "server a", old);
                Harness.Put(h.Root, "docs\\sub\\b.txt", "server b", old);
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                Assert.StartsWith("同步完成", h.SyncOnce(tasks));
                Assert.Equal("server b", Read(tasks[0].LocalPath, "sub\\b.txt"));
                Assert.Equal(old, File.GetLastWriteTimeUtc(Harness.At(tasks[0].LocalPath, "a.txt")));

                // The local edit is stamped with the current time, newer than the server's copy.
                Harness.Put(tasks[0].LocalPath, "a.txt", "local edit", DateTime.UtcNow);
                // The server's copy changes by hand (written beside, then renamed over it).
                string srvB = Harness.At(h.Root, "docs\\sub\\b.txt");
                File.WriteAllText(srvB + "~", "server b v2");
                File.Delete(srvB);
                // The new server content arrives as a delete followed by a rename, not as an
                // in-place write.
                File.Move(srvB + "~", srvB);
                SyncEngine e = h.Client(tasks);
                h.WaitCycles(1, e.Start);
                // The test polls until the new text appears rather than checking right after the
                // cycle.
                Harness.WaitFor(() => Read(tasks[0].LocalPath, "sub\\b.txt") == "server b v2");
                Assert.Equal("server a", Read(tasks[0].LocalPath, "a.txt"));
                string[] kept = Directory.GetFiles(Harness.At(tasks[0].LocalPath, ".backup_conflict"));
                // a.txt is back to the server's text, and the local edit survives as the only file
                // in .backup_conflict.
                Assert.Equal("local edit", File.ReadAllText(Assert.Single(kept)));
            }
        }

        [Fact]
        public void ServerDeletionsMoveLocalCopiesToTrashButANewerLocalFileStays()
        {
            using (Harness h = new Harness())
            {
                // The six files give one kept file, two deleted by hand, a folder deleted by hand
                // with a nested subfolder, and a folder for the delete manager.
                foreach (string f in new[] { "keep.txt", "gone.txt", "newer.txt", "old\\x.txt", "old\\deep\\y.txt", "mgr\\z.txt" })
                    Harness.Put(h.Root, "docs\\" + f, f);
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                string local = tasks[0].LocalPath;
                h.SyncOnce(tasks);
                File.Delete(Harness.At(h.Root, "docs\\gone.txt"));
                File.Delete(Harness.At(h.Root, "docs\\newer.txt"));
                Directory.Delete(Harness.At(h.Root, "docs\\old"), true);
                // mgr goes through DeleteEntry, while the others are deleted directly on disk.
                h.Server.DeleteEntry("docs\\mgr", true);
                using (Wire w = new Wire(h.Port))
                {
                    w.Use("docs");
                    // Four tombstones are expected: gone.txt, newer.txt, one for the old folder
                    // and one for mgr.
                    Harness.WaitFor(() => w.Lines("TOMBS2 0").Count == 4);
                }
                // Five minutes ahead puts the local copy after the deletion, so the next run must
                // leave it in place.
                Harness.Put(local, "newer.txt", "edited after the deletion", DateTime.UtcNow.AddMinutes(5));
                h.SyncOnce(tasks);
                Assert.True(File.Exists(Harness.At(local, "keep.txt")));
                Assert.Equal("edited after the deletion", Read(local, "newer.txt"));
                Assert.False(File.Exists(Harness.At(local, "gone.txt")) || Directory.Exists(Harness.At(local, "old")) || Directory.Exists(Harness.At(local, "mgr")));
                string[] trash = Directory.GetFileSystemEntries(Harness.At(local, ".backup_trash")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(3, trash.Length);
                // Sorted, the three trash entries are the file and the two folders, each named
                // after the original followed by a '.' and a suffix.
                Assert.True(trash[0].StartsWith("gone.txt.") && trash[1].StartsWith("mgr.") && trash[2].StartsWith("old."), string.Join(",", trash));
            }
        }

        [Fact]
        public void PushIsRefusedWhileTheServerDoesNotAllowIt()
        {
            using (Harness h = new Harness(allowPush: false))
            {
                Directory.CreateDirectory(Harness.At(h.Root, "docs"));
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                Harness.Put(tasks[0].LocalPath, "mine.txt", "local only");
                // The run reports that the server refused the upload, and the local-only file
                // never reaches the store.
                Assert.Contains("服务端拒绝上传", h.SyncOnce(tasks, push: true));
                Assert.False(File.Exists(Harness.At(h.Root, "docs\\mine.txt")));
            }
        }

        [Fact]
        public void PushUploadsNewChangedAndLargeFilesDeletesLocalDeletionsAndHonoursTheSizeGuard()
        {
            using (Harness h = new Harness(allowPush: true))
            {
                Harness.Put(h.Root, "docs\\changed.txt", "v1");
                Harness.Put(h.Root, "docs\\dropped.txt", "to be deleted");
                // big.txt is 20 KiB on the server. Replacing it with a 1 KiB local copy is what
                // the guard blocks, so the server keeps 20480 bytes and the status reports one
                // file blocked.
                Harness.Put(h.Root, "docs\\big.txt", new string('b', 20 * 1024));
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                string local = tasks[0].LocalPath;
                h.SyncOnce(tasks);
                Harness.Put(local, "changed.txt", "v2", DateTime.UtcNow);
                Harness.Put(local, "new\\small.txt", "new", DateTime.UtcNow);
                Harness.Put(local, "big.txt", new string('s', 1024), DateTime.UtcNow);
                File.Delete(Harness.At(local, "dropped.txt"));
                // 9 MiB of random bytes from a fixed seed give a large, reproducible file that
                // must arrive byte for byte.
                byte[] huge = new byte[9 * 1024 * 1024];
                new Random(7).NextBytes(huge);
                File.WriteAllBytes(Harness.At(local, "huge.bin"), huge);

                // deleteSync lets the local removal of dropped.txt delete it on the server.
                string status = h.SyncOnce(tasks, push: true, deleteSync: true);
                Assert.Contains("防呆拦截 1 个", status);
                Assert.Equal("v2", Read(h.Root, "docs\\changed.txt"));
                Assert.Equal("new", Read(h.Root, "docs\\new\\small.txt"));
                Assert.Equal(huge, File.ReadAllBytes(Harness.At(h.Root, "docs\\huge.bin")));
                Assert.False(File.Exists(Harness.At(h.Root, "docs\\dropped.txt")));
                Assert.Equal(20 * 1024, new FileInfo(Harness.At(h.Root, "docs\\big.txt")).Length);
            }
        }

        [Fact]
        public void APushThatAddsFilesAgainWhereTheServerDeletedThemReleasesThoseDeletions()
        {
            using (Harness h = new Harness(allowPush: true))
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                Harness.Put(h.Root, "docs\\sub\\b.txt", "b");
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                string local = tasks[0].LocalPath;
                h.SyncOnce(tasks);
                h.Server.DeleteEntry("docs\\a.txt", false);
                h.Server.DeleteEntry("docs\\sub", true);
                // A manual deletion record for the docs folder itself is added on top of the two
                // real deletions.
                h.Server.AddManualDeletion("docs", true);
                // One client follows the deletions, then adds both paths again and pushes them.
                SyncEngine e = h.Client(tasks, interval: 300);
                h.WaitCycles(1, e.Start);
                Harness.Put(local, "a.txt", "a again", DateTime.UtcNow.AddMinutes(1));
                Harness.Put(local, "sub\\c.txt", "c", DateTime.UtcNow.AddMinutes(1));
                // The push brings back a.txt and adds sub\c.txt in the deleted sub folder.
                h.WaitCycles(1, e.RequestPushOnce);
                Assert.Equal("a again", Read(h.Root, "docs\\a.txt"));
                Assert.Equal("c", Read(h.Root, "docs\\sub\\c.txt"));
                // Nothing is left that would send clients deleting them again.
                using (Wire w = new Wire(h.Port))
                {
                    w.Use("docs");
                    Assert.Empty(w.Lines("TOMBS2 0"));
                }
                // The pushed files must release every related tombstone and deletion record,
                // including the manual one on docs.
                Assert.Empty(h.Server.LoadDeletions());
            }
        }

        [Fact]
        public void TheLoopRestsUntilTheIntervalUnlessALocalFileChanges()
        {
            using (Harness h = new Harness())
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                h.SyncOnce(tasks);
                SyncEngine e = h.Client(tasks, interval: 300);
                // The store was already synced by the previous run, so this cycle downloads
                // nothing.
                Assert.Contains("下载 0", h.WaitCycles(1, e.Start));
                int before;
                lock (h.Statuses) before = h.Statuses.Count;
                System.Threading.Thread.Sleep(6000);
                // With a 300 interval, no new status may appear during the six-second sleep.
                lock (h.Statuses) Assert.Equal(before, h.Statuses.Count);
                // A local rename must wake the engine, producing a new status within 15 seconds.
                File.Move(Harness.At(tasks[0].LocalPath, "a.txt"), Harness.At(tasks[0].LocalPath, "b.txt"));
                Harness.WaitFor(() => { lock (h.Statuses) return h.Statuses.Count > before; }, 15);
            }
        }

        [Fact]
        public void AWholeStoreTaskReceivesFilesAddedOnTheServerAfterItsFirstListing()
        {
            using (Harness h = new Harness())
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                // Staged in a folder that is not synced (and already watched), then moved into docs by hand.
                string incoming = Harness.Put(h.Root, ".incoming\\b.txt", "b");
                h.StartServer();
                List<SyncTask> tasks = h.Task(SyncTask.RootToken);
                // With the whole store as the task, docs lands directly under Local.
                h.WaitCycles(1, h.Client(tasks).Start);
                Assert.Equal("a", Read(h.Local, "docs\\a.txt"));
                File.Move(incoming, Harness.At(h.Root, "docs\\b.txt"));
                // The engine must fetch b.txt on its own, with no further cycle requested by the
                // test.
                Harness.WaitFor(() => File.Exists(Harness.At(h.Local, "docs\\b.txt")));
            }
        }

        [Fact]
        public void AfterAServerRestartAClientStillGetsWhatChangedWhileTheServerWasDown()
        {
            using (Harness h = new Harness())
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                SyncEngine e = h.Client(tasks, interval: 300);
                h.WaitCycles(1, e.Start);
                h.Server.Stop();
                // b.txt is written while no server is running.
                Harness.Put(h.Root, "docs\\b.txt", "b");
                System.Threading.ManualResetEvent listening = new System.Threading.ManualResetEvent(false);
                // A second ServerEngine on the same root and port stands in for the restarted
                // server.
                ServerEngine again = new ServerEngine(h.Root, h.Port, Harness.Key, s => { if (s.StartsWith("服务运行中")) listening.Set(); });
                again.Start();
                try
                {
                    Assert.True(listening.WaitOne(10000), "server did not start again");
                    using (Wire w = new Wire(h.Port))
                    {
                        w.Use("docs");
                        // A client that knows no version yet asks with 0 and gets the whole listing.
                        Assert.Equal(new[] { "a.txt", "b.txt" }, w.Lines("LISTV 0").OrderBy(p => p));
                    }
                    // Another cycle of the same engine must pick up the file added while the
                    // server was down.
                    h.WaitCycles(1, e.RequestPushOnce);
                    Assert.Equal("b", Read(tasks[0].LocalPath, "b.txt"));
                }
                finally { again.Stop(); }
            }
        }

        [Theory]
        [InlineData("docs")]
        [InlineData(SyncTask.RootToken)]
        public void RestartResumesFromSavedStateAndReportsTheClientCaughtUp(string remote)
        {
            using (Harness h = new Harness())
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                Harness.Put(h.Root, "docs\\b.txt", "b");
                Harness.Put(h.Root, "docs\\c.txt", "c");
                h.StartServer();
                List<SyncTask> tasks = h.Task(remote);
                // The first run downloads all three files.
                Assert.Contains("下载 3", h.SyncOnce(tasks));
                // The pause separates the client's last sync from deletedAt.
                System.Threading.Thread.Sleep(2500);
                double deletedAt = Util.Unix(DateTime.UtcNow);
                h.Server.DeleteEntry("docs\\c.txt", false);
                // This machine counts as behind the deletion until it syncs again.
                Assert.Contains(Environment.MachineName, h.Server.ClientsBehindDeletion("docs\\c.txt", deletedAt));
                Assert.Contains("下载 0", h.SyncOnce(tasks));
                // After a run that downloads nothing, the machine is no longer listed as behind.
                Assert.Empty(h.Server.ClientsBehindDeletion("docs\\c.txt", deletedAt));
            }
        }

        [Fact]
        public void AServerExcludeRuleKeepsAFileOut()
        {
            using (Harness h = new Harness())
            {
                // The exclude file sits in the store root and holds a comment line and a "Cache"
                // rule, with CRLF line ends.
                File.WriteAllText(Path.Combine(h.Root, ".backup_exclude.txt"), "# rules\r\nCache\r\n");
                Harness.Put(h.Root, "docs\\a.txt", "a");
                Harness.Put(h.Root, "docs\\Cache\\c.txt", "c");
                h.StartServer();
                List<SyncTask> tasks = h.Task("docs");
                h.SyncOnce(tasks);
                Assert.True(File.Exists(Harness.At(tasks[0].LocalPath, "a.txt")));
                // a.txt downloads, but the file under Cache is kept out.
                Assert.False(File.Exists(Harness.At(tasks[0].LocalPath, "Cache\\c.txt")));
            }
        }
    }
}
