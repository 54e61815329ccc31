/*
 * Checks that Config saves and reloads server and client settings through INI files in
 * Application.StartupPath without writing the key as plain text. It also checks that Logger
 * appends to the current day's log in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class SettingsAndLogTests
    {
        [Fact]
        public void ServerSettingsComeBackWithTheKeyStoredEncrypted()
        {
            // The arguments come back from LoadServer in the same order and are compared as one
            // array.
            Config.SaveServer("/srv/store", 9100, "server-secret-9", true, true, true);
            string ini = File.ReadAllText(Path.Combine(Application.StartupPath, "BackupServer.ini"));
            Assert.DoesNotContain("server-secret-9", ini);
            // The key is saved as a value that starts with DPAPI:, not as the key itself.
            Assert.Contains("Secret=DPAPI:", ini);
            string folder, secret; int port; bool startup, oneWay, allowPush;
            Config.LoadServer(out folder, out port, out secret, out startup, out oneWay, out allowPush);
            Assert.Equal(new object[] { "/srv/store", 9100, "server-secret-9", true, true, true }, new object[] { folder, port, secret, startup, oneWay, allowPush });
        }

        [Fact]
        public void ClientSettingsAndTasksWithLocalFolderPathsComeBack()
        {
            string local = Harness.NewDir();
            // There are four tasks: a rooted folder for docs, the same folder for <ROOT>, a
            // relative local folder, and a remote that climbs out with "../up".
            List<SyncTask> tasks = new List<SyncTask> { new SyncTask(local, "docs"), new SyncTask(local, "<ROOT>"), new SyncTask("relative", "pics"), new SyncTask(local, "../up") };
            Config.SaveClient("127.0.0.1", 9200, "client-secret-9", 45, false, true, 4, tasks);
            Assert.DoesNotContain("client-secret-9", File.ReadAllText(Path.Combine(Application.StartupPath, "BackupClient.ini")));
            string ip, secret; int port, interval, conc; bool startup, deleteSync; List<SyncTask> loaded;
            Config.LoadClient(out ip, out port, out secret, out interval, out startup, out deleteSync, out conc, out loaded);
            // Joining the values with '|' prints the booleans as False and True.
            Assert.Equal("127.0.0.1|9200|client-secret-9|45|False|True|4", string.Join("|", ip, port, secret, interval, startup, deleteSync, conc));
            // The rooted folder comes back for both tasks; the relative folder and the "../up" remote are dropped.
            Assert.Equal(new[] { local + "|docs", local + "|<ROOT>" }, loaded.ConvertAll(t => t.LocalPath + "|" + t.RemotePath));
        }

        [Fact]
        public void LoggerAppendsToTodaysLogBesideTheProgram()
        {
            string marker = Guid.NewGuid().ToString("N");
            Logger.Warn("marker " + marker);
            // The log file name uses the local date in yyyy-MM-dd form.
            string log = Path.Combine(Application.StartupPath, "backup_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("[WARN] marker " + marker, File.ReadAllText(log));
        }
    }
}
