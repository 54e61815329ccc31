using System.IO;
using System.Linq;
using Xunit;

namespace BackupTool.Tests
{
    // Paths read back from the file system against the '\' paths of the protocol and the deletion records.
    public class ServerPathTests
    {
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
                Assert.Equal(new[] { "a.txt", "gone\\1.txt", "gone\\deep\\2.txt", "sub\\b.txt" }, w.Lines("LIST").OrderBy(p => p));
                Assert.Equal("OK", w.Use("<ROOT>"));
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
                w.Lines("LIST");
                Directory.Delete(Harness.At(h.Root, "docs\\gone"), true);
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
                h.Server.DeleteEntry("docs\\a.txt", false);
                Assert.False(File.Exists(Harness.At(h.Root, "docs\\a.txt")));
                Assert.Single(Directory.GetFiles(Harness.At(h.Root, "docs\\.backup_trash")));
                h.Server.AddManualDeletion("docs\\sub", true);
                File.WriteAllText(Path.Combine(h.Root, ".backup_pending.dat"), "2026-01-01 00:00:00|F|docs|pending.txt\r\n");
                Assert.Equal(1, h.Server.ConfirmPendingDeletions());
                w.Use("docs");
                Assert.Equal(new[] { "D:sub", "a.txt", "pending.txt" }, w.Lines("TOMBS2 0").OrderBy(k => k, System.StringComparer.Ordinal));
                int sub = h.Server.LoadDeletions().FindIndex(r => r[2] == "docs\\sub");
                Assert.True(h.Server.UndoDeletionAt(sub));
                Assert.Equal(new[] { "a.txt", "pending.txt" }, w.Lines("TOMBS2 0").OrderBy(k => k, System.StringComparer.Ordinal));
            }
        }
    }
}
