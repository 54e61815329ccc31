/*
 * Checks that the server's view of the file system lines up with the protocol's '\'-separated
 * paths and with its deletion records. The tests cover listings for a named folder and for the
 * whole store, a single tombstone for a folder deleted by hand, and trash moves by the delete
 * manager. They also cover manual and pending deletion records with undo. Finally, they check that
 * a failed trash move leaves no record, and that an upload that cannot be stored closes the
 * connection. Each test seeds a store through Harness, then drives it with Wire and with
 * ServerEngine methods called directly.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    // Paths read back from the file system against the '\' paths of the protocol and the deletion records.
    public class ServerPathTests
    {
        /// <summary>
        /// Each file's content is its own path. The seed includes dot-folders (.objects,
        /// .backup_trash) that listings must leave out, and an empty "pics" folder.
        /// </summary>
        static Harness Store()
        {
            Harness h = new Harness();
            foreach (string f in new[] { "top.txt", "docs\\a.txt", "docs\\sub\\b.txt", "docs\\.objects\\o.bin", ".backup_trash\\t.txt", "docs\\gone\\1.txt", "docs\\gone\\deep\\2.txt" })
                Harness.Put(h.Root, f, f);
            Directory.CreateDirectory(Harness.At(h.Root, "pics"));
            h.StartServer();
            return h;
        }

        [Fact]
        public void NamedFoldersAreUsableAndListingsGiveBackslashPathsWithoutDotFolders()
        {
            using (Harness h = Store())
            using (Wire w = new Wire(h.Port))
            {
                Assert.Equal("OK", w.Use("docs"));
                // From docs, paths are relative to that folder and docs\.objects\o.bin is absent.
                // The listing is sorted first because the test does not rely on its order.
                Assert.Equal(new[] { "a.txt", "gone\\1.txt", "gone\\deep\\2.txt", "sub\\b.txt" }, w.Lines("LIST").OrderBy(p => p));
                Assert.Equal("OK", w.Use("<ROOT>"));
                // From the whole store, the root .backup_trash\t.txt is absent and the empty pics
                // folder adds no entries.
                Assert.Equal(new[] { "docs\\a.txt", "docs\\gone\\1.txt", "docs\\gone\\deep\\2.txt", "docs\\sub\\b.txt", "top.txt" }, w.Lines("LISTV -1").OrderBy(p => p));
            }
        }

        [Fact]
        public void AFolderDeletedByHandGivesOneFolderTombstone()
        {
            using (Harness h = Store())
            using (Wire w = new Wire(h.Port))
            {
                w.Use("docs");
                // The folder is listed before the deletion, so the server has seen gone\1.txt and
                // gone\deep\2.txt before they vanish.
                w.Lines("LIST");
                Directory.Delete(Harness.At(h.Root, "docs\\gone"), true);
                // The test waits for the first tombstone, then 500 ms more so that any later
                // records would also appear. It expects exactly one D:gone entry, not one per file
                // or subfolder.
                Harness.WaitFor(() => w.Lines("TOMBS2 0").Count > 0);
                System.Threading.Thread.Sleep(500);
                Assert.Equal(new[] { "D:gone" }, w.Lines("TOMBS2 0"));
            }
        }

        [Fact]
        public void DeleteManagerAndDeletionRecordsWorkOnNamedFolders()
        {
            using (Harness h = Store())
            using (Wire w = new Wire(h.Port))
            {
                // A non-recursive delete of a file moves it into the .backup_trash inside docs,
                // not into one at the store root.
                h.Server.DeleteEntry("docs\\a.txt", false);
                Assert.False(File.Exists(Harness.At(h.Root, "docs\\a.txt")));
                Assert.Single(Directory.GetFiles(Harness.At(h.Root, "docs\\.backup_trash")));
                h.Server.AddManualDeletion("docs\\sub", true);
                // This is a pending-deletion file in the store root holding one '|'-separated
                // record for docs\pending.txt. Confirming it should report exactly 1.
                File.WriteAllText(Path.Combine(h.Root, ".backup_pending.dat"), "2026-01-01 00:00:00|F|docs|pending.txt\r\n");
                Assert.Equal(1, h.Server.ConfirmPendingDeletions());
                w.Use("docs");
                // Ordinal order puts "D:sub" first, because 'D' (0x44) sorts before 'a' (0x61).
                Assert.Equal(new[] { "D:sub", "a.txt", "pending.txt" }, w.Lines("TOMBS2 0").OrderBy(k => k, System.StringComparer.Ordinal));
                // The record is found by its third field. Its index in the LoadDeletions list is
                // what UndoDeletionAt takes.
                int sub = h.Server.LoadDeletions().FindIndex(r => r[2] == "docs\\sub");
                Assert.True(h.Server.UndoDeletionAt(sub));
                Assert.Equal(new[] { "a.txt", "pending.txt" }, w.Lines("TOMBS2 0").OrderBy(k => k, System.StringComparer.Ordinal));
                // A whole top-level folder: clients get "D:" for it, and it is not made again on USE.
                h.Server.DeleteEntry("pics", true);
                w.Use("pics");
                // Deleting a whole top-level folder shows up inside it as "D:" with an empty path.
                // The folder must not be created again by USE.
                Assert.Equal(new[] { "D:" }, w.Lines("TOMBS2 0"));
                Assert.False(Directory.Exists(Harness.At(h.Root, "pics")));
            }
        }

        [Fact]
        public void ADeletionWhoseMoveToTrashFailsLeavesNoTombstoneRecordOrIndexGap()
        {
            using (Harness h = new Harness(allowPush: true))
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                Harness.Put(h.Root, "docs\\sub\\b.txt", "b");
                // A file where the trash folder would go: no move into it can succeed.
                File.WriteAllText(Harness.At(h.Root, "docs\\.backup_trash"), "");
                h.StartServer();
                using (Wire w = new Wire(h.Port))
                {
                    // PUSH 1 asks for uploads and deletions on this connection. The harness allows
                    // them here.
                    w.Ask("PUSH 1");
                    w.Use("docs");
                    w.Lines("LISTV -1");
                    Assert.Equal("ERROR IO", w.Ask("DELETE " + Util.B64("a.txt")));
                    Assert.Equal("ERROR IO", w.Ask("DELETE " + Util.B64("sub")));
                    // Deleting over the protocol and deleting through the server directly both
                    // fail: one replies ERROR IO, the other throws IOException.
                    Assert.Throws<IOException>(() => h.Server.DeleteEntry("docs\\sub", true));
                    Assert.Empty(w.Lines("TOMBS2 0"));
                    Assert.Empty(h.Server.LoadDeletions());
                    // After the failures there is no tombstone, no deletion record, and both files
                    // are still listed.
                    Assert.Equal(new[] { "a.txt", "sub\\b.txt" }, w.Lines("LISTV -1").OrderBy(p => p));
                }
            }
        }

        [Fact]
        public void AnUploadThatCannotBeStoredEndsTheConnectionInsteadOfReadingItsBytesAsCommands()
        {
            using (Harness h = new Harness(allowPush: true))
            {
                Harness.Put(h.Root, "docs\\a.txt", "a");
                h.StartServer();
                // The body "VER\n" would answer as a command if it were left in the stream.
                string hash = Util.Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("VER\n")));
                // A folder where the object's part file would go.
                Directory.CreateDirectory(Path.Combine(h.Root, ".objects", hash + ".part"));
                // mt is " 4 <unix time>". The 4 matches the byte length of "VER\n", and "R" with
                // the invariant culture keeps the time exact and independent of locale.
                string mt = " 4 " + Util.Unix(System.DateTime.UtcNow).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                // Each row holds the command sent, the expected first reply (null takes the batch
                // path) and the reply expected after the body is sent (null means none).
                string[][] uploads =
                {
                    // a.txt is a file, so x.txt has no folder to go in.
                    new[] { "UPLOAD " + Util.B64("a.txt\\x.txt") + " 0" + mt, "READY 0", "ERROR IO" },
                    new[] { "DEDUP " + Util.B64("d.txt") + " " + hash + mt, "NEED 0", "ERROR" },
                    new[] { "BATCHB 1", null, null },
                };
                foreach (string[] u in uploads)
                    using (Wire w = new Wire(h.Port))
                    {
                        w.Ask("PUSH 1");
                        w.Use("docs");
                        if (u[1] != null) Assert.Equal(u[1], w.Ask(u[0]));
                        else { w.Send(u[0]); Assert.Equal("DATA", w.Ask(Util.B64("d.txt") + "|" + hash + "|" + mt.Trim().Replace(' ', '|'))); }
                        // Send appends '\n', so these are exactly the four bytes that were hashed.
                        w.Send("VER");
                        if (u[2] != null) Assert.Equal(u[2], w.Read());
                        // The connection must then be closed, so the next read reaches end of
                        // stream. A reply here would mean the body had been run as a command.
                        Assert.Throws<IOException>(() => w.Read());
                    }
            }
        }
    }
}
