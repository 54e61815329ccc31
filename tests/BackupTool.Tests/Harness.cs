/*
 * Gives the sync tests a live server and scripted clients. Harness runs a ServerEngine on a
 * loopback port over a temporary store, builds SyncEngine clients against a temporary local folder
 * and collects their status lines. Wire speaks the line protocol directly. A test makes a Harness,
 * seeds files with Put, calls StartServer, then runs clients through SyncOnce, or through Client
 * plus WaitCycles. Dispose stops every engine made by Client, then the server, and removes both
 * folders. Statuses is the list the clients and the tests share: the client callbacks append to it
 * and pulse it under its lock, and WaitCycles waits on that same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

// The sync engine keeps the server's rules in one static; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupTool.Tests
{
    // A ServerEngine on a free loopback port over a temp store, a temp client folder, and SyncEngine runs against it.
    sealed class Harness : IDisposable
    {
        /// <summary>
        /// The server and Wire's default both use this key, so authentication succeeds unless a
        /// test passes a different one.
        /// </summary>
        public const string Key = "test-key-123";
        /// <summary>
        /// Each harness gets its own GUID-named folders, so files from one test never show up in
        /// another.
        /// </summary>
        public readonly string Root = NewDir(), Local = NewDir();
        public readonly int Port = FreePort();
        public readonly ServerEngine Server;
        public readonly List<string> Statuses = new List<string>();
        /// <summary>
        /// The server's status callback sets this event when it reports its running status.
        /// StartServer blocks on it.
        /// </summary>
        readonly ManualResetEvent listening = new ManualResetEvent(false);
        readonly List<SyncEngine> engines = new List<SyncEngine>();

        public Harness(bool allowPush = false)
        {
            // The callback ignores every status except the running one. allowPush is passed
            // straight through, so only push tests turn on uploads.
            Server = new ServerEngine(Root, Port, Key, s => { if (s.StartsWith("服务运行中")) listening.Set(); }, true, allowPush);
        }

        public void StartServer()
        {
            Server.Start();
            // The wait is capped at 10 seconds, so a server that never comes up fails the test
            // instead of hanging it.
            Assert.True(listening.WaitOne(10000), "server did not start");
        }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "bt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free port. The port is read back and the listener is
            // stopped, so ServerEngine can bind to it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Put(string dir, string rel, string content, DateTime? mtimeUtc = null)
        {
            // Test paths use '\' as the protocol does. Swapping it for the platform separator lets
            // the same literals work everywhere.
            string f = Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, content);
            // The default mtime is one hour back. A file a test writes later with the current time
            // is therefore newer by about an hour.
            File.SetLastWriteTimeUtc(f, mtimeUtc ?? DateTime.UtcNow.AddHours(-1));
            return f;
        }

        public static string At(string dir, string rel) { return Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        public SyncEngine Client(List<SyncTask> tasks, bool deleteSync = false, int interval = 1)
        {
            // The status callback appends under the list's lock and pulses every waiter, which
            // wakes WaitCycles. The last two callbacks discard what they are given.
            SyncEngine e = new SyncEngine("127.0.0.1", Port, Key, interval, deleteSync, 2, tasks,
                s => { lock (Statuses) { Statuses.Add(s); Monitor.PulseAll(Statuses); } }, (d, t) => { }, (l, c) => { });
            engines.Add(e);
            return e;
        }

        public List<SyncTask> Task(string remote)
        {
            // RootToken maps the task onto Local itself. Any other remote gets a subfolder of that
            // name, so "docs" maps to Local/docs.
            return new List<SyncTask> { new SyncTask(remote == SyncTask.RootToken ? Local : Path.Combine(Local, remote), remote) };
        }

        // Waits for `cycles` finished cycles reported after this call; returns the last status.
        public string WaitCycles(int cycles, Action kick = null)
        {
            lock (Statuses)
            {
                // The lock is already held when kick runs. A status the started engine reports
                // blocks until Monitor.Wait releases the lock, so none can slip in between taking
                // the start index and waiting.
                int from = Statuses.Count;
                if (kick != null) kick();
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                while (true)
                {
                    int done = 0;
                    // A cycle counts as finished on either the sync-complete status or the
                    // connection-failure status. For example, if from is 5 and entries 5 to 7 hold
                    // one sync-complete line, done is 1.
                    for (int i = from; i < Statuses.Count; i++) if (Statuses[i].StartsWith("同步完成") || Statuses[i].StartsWith("连接服务器失败")) done++;
                    if (done >= cycles) return Statuses[Statuses.Count - 1];
                    Assert.True(DateTime.UtcNow < end, "no sync cycle finished");
                    // Wait gives up the lock and wakes on a pulse or after 500 ms. The loop then
                    // recounts and checks the 60-second deadline.
                    Monitor.Wait(Statuses, 500);
                }
            }
        }

        // One whole run as the client window does it: start (a push first when asked), one cycle, stop.
        public string SyncOnce(List<SyncTask> tasks, bool push = false, bool deleteSync = false)
        {
            SyncEngine e = Client(tasks, deleteSync);
            // The push is requested before Start, so the first cycle the engine runs is a push.
            if (push) e.RequestPushOnce();
            string s = WaitCycles(1, e.Start);
            // The engine stays in the engines list, so Dispose stops it a second time.
            e.Stop();
            return s;
        }

        public static void WaitFor(Func<bool> cond, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond()) { Assert.True(DateTime.UtcNow < end, "condition not met in time"); Thread.Sleep(200); }
        }

        public void Dispose()
        {
            foreach (SyncEngine e in engines) e.Stop();
            Server.Stop();
            // Errors while deleting are swallowed, so a file that is still open does not fail a
            // test that has already passed.
            try { Directory.Delete(Root, true); } catch { }
            try { Directory.Delete(Local, true); } catch { }
        }
    }

    // A scripted protocol client: authenticates, then sends lines and reads the server's replies.
    sealed class Wire : IDisposable
    {
        readonly TcpClient client = new TcpClient();
        readonly NetworkStream s;

        public Wire(int port, string key = Harness.Key)
        {
            client.Connect("127.0.0.1", port);
            s = client.GetStream();
            // A 20-second read timeout turns a silent server into an exception instead of a hang.
            s.ReadTimeout = 20000;
            // The server's first line is taken as a greeting, and the text after its first six
            // characters is used as the nonce.
            string nonce = Read().Substring(6);
            // The HMAC covers the nonce joined to the user name with '|'. The final 2 must come
            // back in the reply "OK AUTH 2".
            Send("AUTH tester " + Util.Hmac(key, nonce + "|tester") + " 2");
            Assert.Equal("OK AUTH 2", Read());
        }

        public void Send(string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); s.Write(b, 0, b.Length); }

        public string Read()
        {
            MemoryStream ms = new MemoryStream();
            int b;
            // The line is read one byte at a time up to '\n', so no bytes past the line are
            // buffered and lost. End of stream throws IOException, which the server tests use to
            // see a closed connection. '\r' is not stripped.
            while ((b = s.ReadByte()) != 10) { if (b < 0) throw new IOException("closed"); ms.WriteByte((byte)b); }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public string Ask(string line) { Send(line); return Read(); }

        public string Use(string task) { return Ask("USE " + Util.B64(task)); }

        // A counted reply ("n", "FULL v n", ...): its lines, with the first field of each decoded.
        public List<string> Lines(string cmd)
        {
            // The line count is the last field of the header, so "FULL v 3" means three lines
            // follow.
            string[] head = Ask(cmd).Split(' ');
            List<string> r = new List<string>();
            for (int i = int.Parse(head[head.Length - 1]); i > 0; i--)
            {
                string[] f = Read().Split('|');
                // Only the first '|' field is kept. A leading F: or D: marker is dropped before
                // the field is Base64-decoded.
                string first = f[0].StartsWith("F:") || f[0].StartsWith("D:") ? f[0].Substring(2) : f[0];
                r.Add(Util.UnB64(first));
            }
            // Every counted reply ends with a bare OK.
            Assert.Equal("OK", Read());
            return r;
        }

        /// <summary>
        /// QUIT is sent on a best-effort basis, because the server may already have closed the
        /// connection.
        /// </summary>
        public void Dispose() { try { Send("QUIT"); } catch { } client.Close(); }
    }
}
