/*
 * Runs a background client loop. Each cycle authenticates, reads the server policy and exclusion
 * rules, then reconciles every task: it applies server tombstones, refreshes a cached server
 * listing by version, scans the local tree, and decides for each path whether to download, upload
 * or delete. Decisions become jobs that worker threads run over their own connections. A per-task
 * StateDB records the local and server modification times last seen in sync. Cycles start at the
 * interval or earlier when a watcher or RequestPushOnce sets the wake event. Stop clears the
 * running flag and disposes every open connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 客户端同步引擎：按间隔（本地有变化或请求上传时提前）逐个任务与服务端核对，
    // 跟随服务端删除、下载更新（本地改动先留 .backup_conflict 副本），获得授权时上传与回传删除。
    class SyncEngine
    {
        /// <summary>
        /// A 128 KiB size used for the buffered read stream and for every transfer buffer.
        /// </summary>
        private const int BufferSize = 131072;
        private const long BatchFileLimit = 8388608;   // 8 MiB 以内走 BATCHB，更大的走 DEDUP
        /// <summary>
        /// Caps how many files go into one BATCHB exchange; larger upload sets are split into
        /// several batch jobs.
        /// </summary>
        private const int BatchMaxItems = 400;
        /// <summary>
        /// Tolerance in seconds when comparing modification times against StateDB records. Without
        /// a record, a looser 1-second tolerance is used instead.
        /// </summary>
        private const double MtimeEps = 0.01;

        // 最近一次 RULES 拉到的服务端统一排除规则（ServerEngine.Skip 也会用到）
        private static volatile string[] serverRules = new string[0];

        /// <summary>
        /// There are three kinds of rule, all case-insensitive. Take "a/b/c.tmp", whose parts are
        /// a, b and c.tmp. ".tmp" matches the end of the file name. "\b\" contains a backslash and
        /// matches as a substring of "\a\b\c.tmp". "b" must equal a directory part; the last part,
        /// the file name, is never compared.
        /// </summary>
        public static bool ServerRuleHit(string path)
        {
            // Copies the reference once, so a concurrent RULES refresh cannot swap the array
            // mid-loop.
            string[] rules = serverRules;
            if (rules.Length == 0 || string.IsNullOrEmpty(path)) return false;
            string p = path.Replace('/', '\\');
            string[] parts = p.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string name = parts.Length > 0 ? parts[parts.Length - 1] : "";
            foreach (string rule in rules)
            {
                if (rule.StartsWith("."))
                {
                    if (name.EndsWith(rule, StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (rule.IndexOf('\\') >= 0)
                {
                    if (("\\" + p).IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                else
                {
                    for (int i = 0; i < parts.Length - 1; i++)
                        if (string.Equals(parts[i], rule, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens its own authenticated connection rather than a cycle connection. Each DIRS line is
        /// decoded from base64 before QUIT is sent.
        /// </summary>
        public static List<string> FetchRemoteDirs(string ip, int port, string secret)
        {
            using (Conn c = Conn.Open(ip, port, secret))
            {
                List<string> dirs = new List<string>();
                foreach (string line in c.Call("DIRS")) dirs.Add(Util.UnB64(line));
                c.Quit();
                return dirs;
            }
        }

        private readonly string ip, secret;
        private readonly int port, intervalSeconds, concurrency;
        private readonly bool deleteSync;
        private readonly List<SyncTask> tasks;
        private readonly Action<string> status;
        private readonly Action<int, int> progress;
        private readonly Action<string, int> scanProgress;
        /// <summary>
        /// Invoked on the loop thread at the start of every successful cycle with (oneWay,
        /// allowPush) as read from POLICY.
        /// </summary>
        public Action<bool, bool> PolicyCb;

        /// <summary>
        /// Read by the loop thread, the transfer workers and the watcher handlers; clearing it is
        /// how Stop ends all of them.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// pushRequested marks a manual upload as waiting; pushRunning covers the cycle that
        /// consumed it.
        /// </summary>
        private volatile bool pushRequested, pushRunning;
        /// <summary>
        /// Set by watcher events, RequestPushOnce and Stop to cut the interval wait short.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread loopThread;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Every live connection is registered here so Stop can dispose it, which makes any blocked
        /// read or write fail and lets its thread exit.
        /// </summary>
        private readonly List<Conn> open = new List<Conn>();

        // 每个任务在内存中的服务端列表与版本、已处理到的墓碑时间
        private class TaskMem
        {
            /// <summary>
            /// -1 means nothing is cached yet, so the first LISTV has no version to diff against.
            /// </summary>
            public long Version = -1;
            /// <summary>
            /// Maps a path relative to the task to (size, server mtime) and is updated in place by
            /// FULL and DELTA replies.
            /// </summary>
            public Dictionary<string, Tuple<long, double>> Listing = new Dictionary<string, Tuple<long, double>>(StringComparer.OrdinalIgnoreCase);
            public double TombSince;
        }
        /// <summary>
        /// Keyed by "LocalPath|RemotePath", so two tasks that share a local folder with different
        /// remotes keep separate caches.
        /// </summary>
        private readonly Dictionary<string, TaskMem> mem = new Dictionary<string, TaskMem>();

        public SyncEngine(string ip, int port, string secret, int intervalSeconds, bool deleteSync, int concurrency, List<SyncTask> tasks,
            Action<string> status, Action<int, int> progress, Action<string, int> scanProgress)
        {
            this.ip = ip; this.port = port; this.secret = secret;
            this.intervalSeconds = Math.Max(1, intervalSeconds); this.deleteSync = deleteSync;
            this.concurrency = Math.Max(1, concurrency); this.tasks = tasks;
            this.status = status; this.progress = progress; this.scanProgress = scanProgress;
        }

        /// <summary>
        /// True from the moment a push is requested until the cycle that carried it finishes.
        /// </summary>
        public bool PushPending { get { return pushRequested || pushRunning; } }

        public void RequestPushOnce()
        {
            pushRequested = true;
            wake.Set();
        }

        public void Start()
        {
            if (running) return;
            running = true;
            // Iterates over a copy so the list is not enumerated while it might change. Folders
            // that are missing at start get no watcher and are picked up only by the interval.
            foreach (SyncTask t in new List<SyncTask>(tasks))
            {
                try
                {
                    if (!Directory.Exists(t.LocalPath)) continue;
                    FileSystemWatcher w = new FileSystemWatcher(t.LocalPath);
                    w.IncludeSubdirectories = true;
                    w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                    // Skipped paths and any path with a dot-prefixed segment, such as the
                    // .backup_trash and .backup_conflict folders, do not wake the loop. This
                    // prevents a cycle's own side copies from retriggering it.
                    FileSystemEventHandler h = (s, e) => { if (!ServerEngine.Skip(e.FullPath) && e.FullPath.IndexOf(Path.DirectorySeparatorChar + ".") < 0) wake.Set(); };
                    w.Changed += h; w.Created += h; w.Deleted += h;
                    // RenamedEventArgs derives from FileSystemEventArgs, so renames reuse the same
                    // filter.
                    w.Renamed += (s, e) => h(s, e);
                    w.EnableRaisingEvents = true;
                    watchers.Add(w);
                }
                catch (Exception e) { Logger.Warn("本地目录监听启动失败，按间隔检查: " + t.LocalPath + " " + e.Message); }
            }
            loopThread = new Thread(Loop) { IsBackground = true };
            loopThread.Start();
            Logger.Info("客户端同步已启动：" + ip + ":" + port + "，" + tasks.Count + " 个任务，间隔 " + intervalSeconds + " 秒");
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            wake.Set();
            // The loop thread is only signalled, not joined, so a cycle may still be unwinding
            // when Stop returns.
            foreach (FileSystemWatcher w in watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            watchers.Clear();
            lock (open) foreach (Conn c in open) c.Dispose();
            Logger.Info("客户端同步已停止");
        }

        private void Loop()
        {
            while (running)
            {
                // The flag is captured and cleared before the cycle, so a request that arrives
                // mid-cycle stays set and triggers another cycle right after.
                bool push = pushRequested;
                if (push) { pushRunning = true; pushRequested = false; }
                try { RunCycle(push); }
                catch (Exception e)
                {
                    // Errors caused by Stop disposing connections are not reported.
                    if (running)
                    {
                        try { status("连接服务器失败：" + e.Message + "（" + intervalSeconds + " 秒后重试）"); } catch { }
                        Logger.Warn("同步周期失败: " + e.Message);
                    }
                }
                finally { pushRunning = false; }
                if (!running) break;
                // Returns after intervalSeconds or as soon as wake is set; AutoResetEvent resets
                // itself so one signal wakes one wait.
                wake.WaitOne(intervalSeconds * 1000);
                // 本地连续变化时稍等片刻，合并成一轮
                if (running && !pushRequested) Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Registering in open before checking running covers a race with Stop. If Stop ran first,
        /// this check disposes the connection; otherwise Stop's sweep does.
        /// </summary>
        private Conn Connect(bool push)
        {
            Conn c = Conn.Open(ip, port, secret);
            lock (open) open.Add(c);
            if (!running) { c.Dispose(); throw new IOException("同步已停止"); }
            // Tells the server whether this session is a manual upload ("1") or a normal cycle
            // ("0").
            c.Expect("PUSH " + (push ? "1" : "0"), "OK");
            return c;
        }

        /// <summary>
        /// QUIT is best effort because the connection may already be broken.
        /// </summary>
        private void Close(Conn c)
        {
            try { c.Quit(); } catch { }
            c.Dispose();
            lock (open) open.Remove(c);
        }

        // 一个同步周期的统计
        private class Counts { public int Down, Up, Del, Trashed, Failed, Refused, Guarded; public string GuardName; }

        private void RunCycle(bool push)
        {
            double cycleStart = Util.Unix(DateTime.UtcNow);
            Conn c = Connect(push);
            Counts n = new Counts();
            try
            {
                // The policy reply is split on spaces and only fields 1 and 2 are read.
                string[] pol = c.Line("POLICY").Split(' ');
                // Any reply with fewer than three fields is treated as one-way with no push.
                // Two-way requires field 1 to be exactly "0".
                bool oneWay = pol.Length < 3 || pol[1] != "0";
                bool allowPush = pol.Length >= 3 && pol[2] == "1";
                if (PolicyCb != null) PolicyCb(oneWay, allowPush);
                serverRules = c.Call("RULES").ToArray();
                // For example, one-way with allowPush lets writes happen only in a push cycle,
                // while two-way always allows them.
                bool writes = !oneWay || (allowPush && push);
                foreach (SyncTask t in new List<SyncTask>(tasks))
                {
                    if (!running) return;
                    // An IOException means the shared connection is unusable, so it aborts the
                    // whole cycle. Any other exception counts one failure and moves on to the next
                    // task.
                    try { SyncTaskOnce(c, t, push, writes, cycleStart, n); }
                    catch (IOException) { throw; }
                    catch (Exception e) { n.Failed++; Logger.Error("任务同步失败: " + t, e); }
                }
                // Counted once per cycle when a manual push was requested but the policy forbids
                // writes.
                if (push && !writes) n.Refused++;
            }
            finally { Close(c); }
            if (!running) return;
            string msg = "同步完成（" + DateTime.Now.ToString("HH:mm:ss") + "）：下载 " + n.Down + "，上传 " + n.Up + "，服务端删除 " + n.Del + "，跟随删除 " + n.Trashed + (n.Failed > 0 ? "，失败 " + n.Failed : "");
            if (n.Refused > 0) msg += "；服务端拒绝上传（未开启「允许客户端手动上传」）";
            if (n.Guarded > 0) msg += "；防呆拦截 " + n.Guarded + " 个：本地文件过小未覆盖服务端较大文件（" + n.GuardName + "）";
            status(msg);
            Logger.Info(msg);
        }

        /// <summary>
        /// The main connection carries USE, tombstones, the listing and the final SEQ. Transfers
        /// run on separate worker connections opened by RunJobs.
        /// </summary>
        private void SyncTaskOnce(Conn c, SyncTask t, bool push, bool writes, double cycleStart, Counts n)
        {
            string key = t.LocalPath + "|" + t.RemotePath;
            TaskMem m;
            if (!mem.TryGetValue(key, out m)) { m = new TaskMem(); mem[key] = m; }
            c.Expect("USE " + Util.B64(t.RemotePath), "OK");
            // Captured before the folder is recreated, so a missing local folder is never read as
            // "every file was deleted locally".
            bool localOk = Directory.Exists(t.LocalPath);
            StateDB state = new StateDB(t.LocalPath);

            // 1. 跟随服务端删除
            foreach (string line in c.Call("TOMBS2 " + m.TombSince.ToString("R", CultureInfo.InvariantCulture)))
            {
                int sep = line.LastIndexOf('|');
                double when;
                if (sep <= 0 || !double.TryParse(line.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out when)) continue;
                if (FollowTomb(t.LocalPath, Util.UnB64(line.Substring(0, sep)), when, state)) n.Trashed++;
                if (when > m.TombSince) m.TombSince = when;
            }

            // 2. 服务端列表 + 本地扫描（本地目录不在时重建，本轮不判定本地删除）
            if (!Directory.Exists(t.LocalPath)) Directory.CreateDirectory(t.LocalPath);
            // The reply is "KIND version count". For example, "DELTA 42 2" is followed by two
            // entry lines and OK, and version 42 is stored for the next request. UNCHANGED carries
            // no entries.
            string[] head = c.Line("LISTV " + m.Version.ToString(CultureInfo.InvariantCulture)).Split(' ');
            if (head[0] == "FULL" || head[0] == "DELTA")
            {
                if (head[0] == "FULL") m.Listing.Clear();
                foreach (string line in c.Lines(int.Parse(head[2], CultureInfo.InvariantCulture)))
                {
                    bool deleted = line.StartsWith("D:");
                    // Entries are "F:" or "D:" prefixed, or bare, then base64path|size|mtime. "D:"
                    // removes the path from the cache; the others overwrite it.
                    string[] f = (line.StartsWith("F:") || deleted ? line.Substring(2) : line).Split('|');
                    string rel = Util.UnB64(f[0]);
                    if (deleted) m.Listing.Remove(rel);
                    else m.Listing[rel] = Tuple.Create(long.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture));
                }
            }
            else if (head[0] != "UNCHANGED") throw new InvalidOperationException("服务端列表异常：" + string.Join(" ", head));
            m.Version = long.Parse(head[1], CultureInfo.InvariantCulture);
            Dictionary<string, FileInfo> local = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            string label = Path.GetFileName(t.LocalPath.TrimEnd('\\', '/'));
            ScanLocal(t.LocalPath, "", local, label);
            // Reports the final count, since ScanLocal reports only at multiples of 500.
            scanProgress(label, local.Count);

            // 3. 逐个路径判定
            List<Action<Conn>> jobs = new List<Action<Conn>>();
            List<string> batch = new List<string>();
            // The union of server and local paths, so each path is judged once even when it exists
            // on both sides.
            HashSet<string> all = new HashSet<string>(m.Listing.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string rel in local.Keys) all.Add(rel);
            foreach (string rel in all)
            {
                // Exclusion rules apply to the server-side path, which includes the remote folder
                // unless the task maps to the server root.
                string remoteRel = t.RemotePath == SyncTask.RootToken ? rel : t.RemotePath + "\\" + rel;
                if (ServerRuleHit(remoteRel)) continue;
                Tuple<long, double> srv;
                FileInfo fi;
                bool srvHas = m.Listing.TryGetValue(rel, out srv), locHas = local.TryGetValue(rel, out fi);
                Tuple<double, double> st = state.Get(rel);
                string full = Net35.Combine(t.LocalPath, rel);
                string r = rel;
                if (srvHas && !locHas)
                {
                    // A server file missing locally is deleted on the server only if it was synced
                    // before (a StateDB record exists), this is a push with delete sync and writes
                    // allowed, and the local folder existed. Otherwise it is downloaded.
                    if (st != null && push && deleteSync && writes && localOk) { jobs.Add(x => Delete(x, r, state, n)); continue; }
                    jobs.Add(x => Download(x, full, r, false, state, n));
                    continue;
                }
                // A path in the union that is not only on the server exists locally, so fi is set
                // here.
                double lm = Util.Unix(fi.LastWriteTimeUtc);
                bool upload;
                if (srvHas)
                {
                    // With a record, both the local mtime and the server mtime must match the
                    // recorded pair within MtimeEps. Without one, sizes must match and mtimes must
                    // differ by under 1 second; the pair is then recorded so later cycles use the
                    // stricter check.
                    bool same = st != null ? Math.Abs(st.Item1 - lm) < MtimeEps && Math.Abs(st.Item2 - srv.Item2) < MtimeEps
                        : srv.Item1 == fi.Length && Math.Abs(srv.Item2 - lm) < 1;
                    if (same) { if (st == null) state.Set(rel, lm, srv.Item2); continue; }
                    // Uploads only when writes are allowed and the local copy is newer. In every
                    // other case the server copy wins, with a conflict copy kept if the local file
                    // changed since the last sync.
                    upload = writes && lm > srv.Item2;
                    if (!upload)
                    {
                        bool localChanged = st == null || Math.Abs(st.Item1 - lm) >= MtimeEps;
                        jobs.Add(x => Download(x, full, r, localChanged, state, n));
                        continue;
                    }
                    // When Util.SizeGuardBlocks refuses the overwrite, the file is neither
                    // uploaded nor downloaded this cycle, and the last guarded name is shown in
                    // the status.
                    if (Util.SizeGuardBlocks(true, srv.Item1, true, fi.Length))
                    {
                        n.Guarded++; n.GuardName = rel;
                        Logger.Warn("防呆拦截：本地 " + fi.Length + "B 不覆盖服务端 " + srv.Item1 + "B: " + rel);
                        continue;
                    }
                }
                else upload = writes;
                if (!upload) continue;
                if (fi.Length <= BatchFileLimit) batch.Add(rel);
                else jobs.Add(x => Dedup(x, full, r, state, n));
            }
            // For example, 950 small files become three batch jobs of 400, 400 and 150.
            for (int i = 0; i < batch.Count; i += BatchMaxItems)
            {
                // part is a new variable each iteration, so every lambda captures its own slice.
                List<string> part = batch.GetRange(i, Math.Min(BatchMaxItems, batch.Count - i));
                jobs.Add(x => Batch(x, t.LocalPath, part, state, n));
            }

            // 4/5. 多连接并发传输
            RunJobs(jobs, t, push, n);
            // State is saved only after every job has finished. SEQ then reports the time this
            // cycle began.
            state.Save();
            c.Expect("SEQ " + cycleStart.ToString("R", CultureInfo.InvariantCulture), "OK");
        }

        private void ScanLocal(string dir, string rel, Dictionary<string, FileInfo> result, string label)
        {
            // Keys use backslash separators, relative to the task root. Files matched by
            // ServerEngine.Skip are left out, and a later duplicate key overwrites an earlier one.
            foreach (string f in Directory.GetFiles(dir))
            {
                if (ServerEngine.Skip(f)) continue;
                result[rel + Path.GetFileName(f)] = new FileInfo(f);
                if (result.Count % 500 == 0) scanProgress(label, result.Count);
            }
            foreach (string d in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(d);
                // Dot-prefixed folders, such as the trash and conflict folders, are never scanned.
                if (!name.StartsWith(".")) ScanLocal(d, rel + name + "\\", result, label);
            }
        }

        // 服务端墓碑：文件不晚于删除时间（+2 秒）才删，目录整体删；都移入旁边的 .backup_trash
        private bool FollowTomb(string localRoot, string key, double when, StateDB state)
        {
            // A "D:" prefix marks a folder tombstone; an empty path after trimming means the task
            // root itself.
            bool isDir = key.StartsWith("D:");
            string rel = (isDir ? key.Substring(2) : key).TrimEnd('\\', '/');
            string full = rel.Length == 0 ? localRoot : Net35.Combine(localRoot, rel);
            try
            {
                if (isDir)
                {
                    // State records under the folder are dropped even when the folder is already
                    // gone locally.
                    state.RemovePrefix(rel.Length == 0 ? "" : rel + "\\");
                    if (!Directory.Exists(full)) return false;
                    Directory.Move(full, SideCopy(full, ".backup_trash"));
                }
                else
                {
                    // A file modified more than 2 seconds after the deletion time counts as newer
                    // local work and is kept.
                    if (!File.Exists(full) || Util.Unix(File.GetLastWriteTimeUtc(full)) > when + 2) return false;
                    state.Remove(rel);
                    File.Move(full, SideCopy(full, ".backup_trash"));
                }
                Logger.Info("跟随服务端删除，已移入 .backup_trash: " + full);
                return true;
            }
            catch (Exception e) { Logger.Warn("跟随删除失败: " + full + " " + e.Message); return false; }
        }

        /// <summary>
        /// Returns a timestamped destination in a sibling folder. For example, C:\data\a.txt with
        /// ".backup_trash" becomes C:\data\.backup_trash\a.txt.&lt;yyyyMMddHHmmssfff&gt;, and the
        /// folder is created if needed.
        /// </summary>
        private static string SideCopy(string full, string folder)
        {
            string trimmed = full.TrimEnd('\\', '/');
            string dir = Net35.Combine(Path.GetDirectoryName(trimmed), folder);
            Directory.CreateDirectory(dir);
            return Net35.Combine(dir, Path.GetFileName(trimmed) + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        }

        /// <summary>
        /// Starts min(concurrency, jobs) threads, each with its own connection bound to the task.
        /// For example, concurrency 4 with 2 jobs starts 2 threads.
        /// </summary>
        private void RunJobs(List<Action<Conn>> jobs, SyncTask t, bool push, Counts n)
        {
            int total = jobs.Count, done = 0, next = 0;
            progress(0, total);
            if (total == 0) return;
            List<Thread> workers = new List<Thread>();
            for (int w = 0; w < Math.Min(concurrency, total); w++)
            {
                Thread th = new Thread(() =>
                {
                    Conn c = null;
                    try
                    {
                        c = Connect(push);
                        c.Expect("USE " + Util.B64(t.RemotePath), "OK");
                        while (running)
                        {
                            // Interlocked.Increment hands out each job index exactly once across
                            // all workers.
                            int i = Interlocked.Increment(ref next) - 1;
                            if (i >= total) break;
                            try { jobs[i](c); }
                            catch (Exception e)
                            {
                                lock (n) n.Failed++;
                                Logger.Warn("传输失败: " + e.Message);
                                // 出错后这条连接的应答可能已错位：换一条新连接继续
                                Close(c); c = null;
                                c = Connect(push);
                                c.Expect("USE " + Util.B64(t.RemotePath), "OK");
                            }
                            progress(Interlocked.Increment(ref done), total);
                        }
                    }
                    catch (Exception e) { if (running) Logger.Warn("传输连接失败: " + e.Message); }
                    finally { if (c != null) Close(c); }
                }) { IsBackground = true };
                th.Start();
                workers.Add(th);
            }
            // Blocks until every worker ends, so the caller's state.Save sees all job updates.
            foreach (Thread th in workers) th.Join();
        }

        /// <summary>
        /// Resumes from an existing .backuptmp file. The server reply "FILE size start mtime" gives
        /// the full size, the byte it resumes from, and its mtime.
        /// </summary>
        private void Download(Conn c, string full, string rel, bool keepLocal, StateDB state, Counts n)
        {
            string b64 = Util.B64(rel);
            string tmp = full + ".backuptmp";
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            long offset = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            string[] h = c.Line("DOWNLOAD " + b64 + " " + offset.ToString(CultureInfo.InvariantCulture)).Split(' ');
            if (h[0] != "FILE") throw new InvalidOperationException("下载被拒绝：" + rel + " " + string.Join(" ", h));
            long size = long.Parse(h[1], CultureInfo.InvariantCulture), start = long.Parse(h[2], CultureInfo.InvariantCulture);
            double mt = double.Parse(h[3], CultureInfo.InvariantCulture);
            using (FileStream fs = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // Cuts the temp file back to the server's start point. For example, a 1000-byte
                // temp file with start 0 is truncated to 0 and rewritten.
                fs.SetLength(start);
                fs.Seek(start, SeekOrigin.Begin);
                c.CopyTo(fs, size - start);
            }
            string[] sh = c.Line("HASH " + b64).Split(' ');
            // On a hash mismatch the temp file is deleted so the next attempt starts from byte 0,
            // and the server is told with BADHASH.
            if (sh[0] != "HASH" || !string.Equals(sh[1], ServerEngine.FileHash(tmp), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                c.Line("BADHASH " + b64);
                throw new InvalidDataException("下载校验不一致，下个周期重试：" + rel);
            }
            if (keepLocal && File.Exists(full))
            {
                File.Copy(full, SideCopy(full, ".backup_conflict"));
                Logger.Info("本地改动已保留到 .backup_conflict: " + full);
            }
            // File.Replace is used when a target exists, because File.Move fails if the
            // destination is present.
            if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full);
            File.SetLastWriteTimeUtc(full, Util.FromUnix(mt));
            // The mtime is read back after being set, so the record holds whatever precision the
            // file system actually kept.
            state.Set(rel, Util.Unix(File.GetLastWriteTimeUtc(full)), mt);
            lock (n) n.Down++;
        }

        private void Delete(Conn c, string rel, StateDB state, Counts n)
        {
            string r = c.Line("DELETE " + Util.B64(rel));
            // A read-only server counts as refused rather than failed, and the StateDB record
            // stays.
            if (r == "ERROR SERVER_READONLY") { lock (n) n.Refused++; return; }
            if (r != "OK") throw new InvalidOperationException("服务端删除失败：" + rel + " " + r);
            state.Remove(rel);
            lock (n) n.Del++;
        }

        private void Dedup(Conn c, string full, string rel, StateDB state, Counts n)
        {
            FileInfo fi = new FileInfo(full);
            double lm = Util.Unix(fi.LastWriteTimeUtc);
            // Sends the hash, size and mtime first. A "NEED offset" reply asks for the bytes from
            // that offset to the end, followed by a final status line.
            string r = c.Line("DEDUP " + Util.B64(rel) + " " + ServerEngine.FileHash(full) + " " + fi.Length.ToString(CultureInfo.InvariantCulture) + " " + lm.ToString("R", CultureInfo.InvariantCulture));
            if (r.StartsWith("NEED "))
            {
                c.SendFile(full, long.Parse(r.Substring(5), CultureInfo.InvariantCulture), fi.Length);
                r = c.ReadLine();
            }
            if (!Uploaded(r, rel, lm, state, n)) throw new InvalidOperationException("上传失败：" + rel + " " + r);
        }

        /// <summary>
        /// Returns true for any outcome that needs no retry. Only OK and LINK record state, with
        /// the local mtime stored as both the local and the server time.
        /// </summary>
        private bool Uploaded(string reply, string rel, double lm, StateDB state, Counts n)
        {
            if (reply == "ERROR SERVER_READONLY") { lock (n) n.Refused++; return true; }
            if (reply == "ERROR DELETED" || reply == "DEL") { Logger.Info("服务端已删除该路径，不再上传: " + rel); return true; }
            if (reply != "OK" && reply != "LINK") return false;
            state.Set(rel, lm, lm);
            lock (n) n.Up++;
            return true;
        }

        /// <summary>
        /// Protocol: a header line, one metadata line per file, and one answer per file, where any
        /// ERROR aborts. Then the raw bytes of every file answered DATA, in order. Then a summary
        /// line whose third field counts the base64 names that failed, followed by those names and
        /// OK.
        /// </summary>
        private void Batch(Conn c, string localRoot, List<string> rels, StateDB state, Counts n)
        {
            List<string> lines = new List<string>();
            List<FileInfo> files = new List<FileInfo>();
            foreach (string rel in rels)
            {
                FileInfo fi = new FileInfo(Net35.Combine(localRoot, rel));
                files.Add(fi);
                lines.Add(Util.B64(rel) + "|" + ServerEngine.FileHash(fi.FullName) + "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + Util.Unix(fi.LastWriteTimeUtc).ToString("R", CultureInfo.InvariantCulture));
            }
            c.Send("BATCHB " + rels.Count.ToString(CultureInfo.InvariantCulture));
            foreach (string l in lines) c.Send(l);
            string[] answers = new string[rels.Count];
            for (int i = 0; i < rels.Count; i++)
            {
                answers[i] = c.ReadLine();
                if (answers[i].StartsWith("ERROR")) throw new InvalidOperationException("批量上传被拒绝：" + answers[i]);
            }
            // Bytes are sent in list order with no separators, so the server must split them using
            // the declared sizes.
            for (int i = 0; i < rels.Count; i++) if (answers[i] == "DATA") c.SendFile(files[i].FullName, 0, files[i].Length);
            string[] okb = c.ReadLine().Split(' ');
            HashSet<string> failed = new HashSet<string>(c.Lines(int.Parse(okb[2], CultureInfo.InvariantCulture)), StringComparer.Ordinal);
            for (int i = 0; i < rels.Count; i++)
            {
                string b64 = lines[i].Substring(0, lines[i].IndexOf('|'));
                // Any answer other than DEL counts as OK unless its name appears in the failed
                // list.
                string reply = answers[i] == "DEL" ? "DEL" : failed.Contains(b64) ? "FAILED" : "OK";
                if (!Uploaded(reply, rels[i], Util.Unix(files[i].LastWriteTimeUtc), state, n)) { lock (n) n.Failed++; }
            }
        }

        // 一条已鉴权的连接：按行收发命令，原始字节收发文件
        private class Conn : IDisposable
        {
            private TcpClient client;
            private NetworkStream net;
            private BufferedStream input;

            /// <summary>
            /// Handshake: read "NONCE x", send "AUTH machine hmac(secret, x|machine) version", then
            /// expect "OK AUTH n" where n is at least the minimum compatible version. Any failure
            /// disposes the socket before rethrowing.
            /// </summary>
            public static Conn Open(string ip, int port, string secret)
            {
                Conn c = new Conn();
                try
                {
                    c.client = new TcpClient();
                    try { c.client.Connect(ip, port); }
                    catch (SocketException e) { throw new IOException("无法连接服务器 " + ip + ":" + port + "（" + e.Message + "）"); }
                    c.net = c.client.GetStream();
                    // Reads and writes that stall for 60 seconds throw, which ends the current
                    // cycle or job.
                    c.net.ReadTimeout = 60000;
                    c.net.WriteTimeout = 60000;
                    // Only reads are buffered; writes go straight to the network stream.
                    c.input = new BufferedStream(c.net, BufferSize);
                    string nonce = c.ReadLine();
                    if (!nonce.StartsWith("NONCE ")) throw new IOException("服务器响应异常：" + nonce);
                    string machine = Environment.MachineName;
                    c.Send("AUTH " + machine + " " + Util.Hmac(secret, nonce.Substring(6) + "|" + machine) + " " + Util.PROTOCOL_VERSION);
                    string ok = c.ReadLine();
                    int v;
                    if (!ok.StartsWith("OK AUTH ") || !int.TryParse(ok.Substring(8), out v) || v < Util.MIN_COMPAT_PROTOCOL)
                        throw new IOException(ok == "ERROR AUTH_FAILED" ? "密钥错误，服务器拒绝认证" : "服务器认证失败：" + ok);
                    return c;
                }
                catch { c.Dispose(); throw; }
            }

            public void Send(string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); net.Write(b, 0, b.Length); }

            /// <summary>
            /// Collects bytes up to LF and decodes them only then, so multi-byte UTF-8 characters
            /// are never split. A trailing CR is trimmed, and end of stream throws.
            /// </summary>
            public string ReadLine()
            {
                MemoryStream ms = new MemoryStream();
                while (true)
                {
                    int b = input.ReadByte();
                    if (b < 0) throw new IOException("连接已关闭");
                    if (b == 10) break;
                    ms.WriteByte((byte)b);
                }
                return Encoding.UTF8.GetString(ms.ToArray()).TrimEnd('\r');
            }

            public string Line(string cmd) { Send(cmd); return ReadLine(); }

            public void Expect(string cmd, string answer)
            {
                string r = Line(cmd);
                if (r != answer) throw new InvalidOperationException(cmd.Split(' ')[0] + " 失败：" + r);
            }

            // 计数行 + 内容行 + OK
            public List<string> Call(string cmd)
            {
                string head = Line(cmd);
                int count;
                // The count line must be plain digits (NumberStyles.None); anything else is
                // reported with the command's name.
                if (!int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out count)) throw new InvalidOperationException(cmd.Split(' ')[0] + " 失败：" + head);
                return Lines(count);
            }

            /// <summary>
            /// Reads exactly count lines and then requires a terminating OK.
            /// </summary>
            public List<string> Lines(int count)
            {
                List<string> r = new List<string>();
                for (int i = 0; i < count; i++) r.Add(ReadLine());
                string end = ReadLine();
                if (end != "OK") throw new IOException("服务器响应异常：" + end);
                return r;
            }

            /// <summary>
            /// Reads through the same buffered stream as ReadLine, so bytes already buffered past
            /// the header line are not lost.
            /// </summary>
            public void CopyTo(Stream dest, long count)
            {
                byte[] buf = new byte[BufferSize];
                while (count > 0)
                {
                    int r = input.Read(buf, 0, (int)Math.Min(buf.Length, count));
                    if (r <= 0) throw new IOException("文件传输中断");
                    dest.Write(buf, 0, r);
                    count -= r;
                }
            }

            // 发送文件从 offset 起的 size-offset 字节；文件中途变短时补零，长度始终与声明一致
            public void SendFile(string path, long offset, long size)
            {
                byte[] buf = new byte[BufferSize];
                long remain = size - offset;
                // FileShare.ReadWrite allows reading files that other programs still have open for
                // writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    while (remain > 0)
                    {
                        int want = (int)Math.Min(buf.Length, remain);
                        int r = fs.Read(buf, 0, want);
                        // When the file is shorter than declared, the missing bytes are sent as
                        // zeros.
                        if (r <= 0) { Array.Clear(buf, 0, want); r = want; }
                        net.Write(buf, 0, r);
                        remain -= r;
                    }
                }
                net.Flush();
            }

            public void Quit() { Send("QUIT"); }

            /// <summary>
            /// Closing the client also closes its network stream, which unblocks any pending read
            /// on another thread.
            /// </summary>
            public void Dispose()
            {
                try { if (client != null) client.Close(); } catch { }
            }
        }
    }
}
