/*
 * Runs a TCP file-synchronisation server over one root directory, in which each top-level folder
 * is a task and the root itself can serve as one whole-tree task. Listen starts one thread per
 * connection running Handle, which checks a nonce/HMAC handshake and then answers
 * newline-terminated commands on the same stream. Incoming content is checked against the
 * per-connection write policy and the deletion history, then stored under its SHA-256 name in
 * .objects and copied into the task tree while a per-path lock is held. A per-task in-memory index
 * with a version number and a change log answers LIST, LISTV and VER. Deletions are kept as
 * per-task tombstone files plus a root-level deletion record file, and TOMBS/TOMBS2 report them; a
 * directory watcher and a patrol thread rescan tasks so vanished files become tombstones. Start
 * must run before connections are served, and Stop clears the shared running flag that every loop
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 服务端引擎：运行期间持续接受客户端的文件操作请求。
    // 支持 UPLOAD（单文件推送）、DEDUP/BATCHB（去重与批量推送）与 DELETE（服务端删除）。
    class ServerEngine
    {
        /// <summary>
        /// Chunk size for every copy between the socket and a file; each read asks for at most this
        /// many bytes or the bytes still owed, whichever is smaller.
        /// </summary>
        private const int BufferSize = 131072;
        // 单条命令行的最大字节数（足以容纳最长路径的 Base64 编码）
        private const int MaxLineLength = 1048576;
        private readonly string root;
        private readonly string secret;
        private readonly int port;
        private readonly Action<string> status;
        /// <summary>
        /// Volatile because the listener, the patrol thread and every connection thread read it in
        /// their loops while Start and Stop write it from another thread; each loop ends once it
        /// sees false.
        /// </summary>
        private volatile bool running;
        private TcpListener listener;
        private Thread listenThread;

        // --- 同步策略 ---
        // 单向更新（默认开启）：只有这台主服务端的数据会同步到各副端，
        //   客户端不允许回传、删除服务端文件（拒绝 UPLOAD/DEDUP/BATCHB/DELETE）。
        //   副端之间不再互相覆盖，杜绝"一台机器的旧状态刷新整个团队"的连带问题。
        // 允许客户端同步到服务端（默认关闭）：开启后客户端可以把本地改动推送回服务端；
        //   客户端只有在「同步到服务端」模式（主动推送）下才会执行回传。
        private volatile bool oneWay = true;
        /// <summary>
        /// Read once per command by Handle, so a change made through this setter affects open
        /// connections at their next write command or POLICY reply without reconnecting.
        /// </summary>
        public bool OneWay
        {
            get { return oneWay; }
            set { oneWay = value; Logger.Info("同步策略变更：单向更新 = " + (value ? "开启（客户端不能改动服务端）" : "关闭（双向覆盖）")); }
        }
        /// <summary>
        /// Only matters while oneWay is true; WriteAllowed ignores it once one-way mode is off.
        /// </summary>
        private volatile bool allowClientPush = false;
        public bool AllowClientPush
        {
            get { return allowClientPush; }
            set { allowClientPush = value; Logger.Info("同步策略变更：允许客户端同步到服务端 = " + (value ? "开启" : "关闭")); }
        }
        // 当前连接是否允许写服务端：单向更新下只允许「策略开启 + 客户端处于推送模式」的那条连接
        private bool WriteAllowed(bool pushMode)
        {
            // With oneWay off every connection may write. With oneWay on, a connection may write
            // only when allowClientPush is on and it has sent "PUSH 1". Example: oneWay=true,
            // allowClientPush=true, pushMode=false gives false, so UPLOAD, DEDUP, BATCHB and
            // DELETE are refused.
            return !oneWay || (allowClientPush && pushMode);
        }

        // --- 热文件路径锁：同一 task+相对路径 的 上传/删除 串行化 ---
        private readonly object pathLockGate = new object();
        /// <summary>
        /// One lock object per task and path, compared case-insensitively. Entries are created on
        /// demand and never removed, so every caller asking for the same key receives the same
        /// object for the life of the engine.
        /// </summary>
        private readonly Dictionary<string, object> pathLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Builds the key as task + "|" + rel with forward slashes turned into backslashes. For
        /// example, task "C:\data\Docs" with rel "a/b.txt" or "A\B.TXT" both resolve to the lock
        /// for "C:\data\Docs|a\b.txt". pathLockGate only guards the dictionary lookup; callers hold
        /// the returned object for the actual file work.
        /// </summary>
        private object GetPathLock(string task, string rel)
        {
            string key = task + "|" + (rel ?? "").Replace('/', '\\');
            lock (pathLockGate)
            {
                object o;
                if (!pathLocks.TryGetValue(key, out o)) { o = new object(); pathLocks[key] = o; }
                return o;
            }
        }

        // --- 索引代数 + 变更增量日志 ---
        // 每个上传/删除造成的索引变更分配一个新的 indexVer，
        // 并追加 (indexVer, rel, size, mtime, deleted) 记录。
        // LISTV <known> 时：客户端 known==当前 indexVer → UNCHANGED（0字节）；
        // known>0、日志未截断且日志覆盖 known 之后的全部记录 → DELTA（只回传变化记录）；
        // 否则（首次、日志被截断或服务端重启）→ 回退 FULL 全量。
        private readonly object indexLock = new object();
        // 变更日志：(version, rel, size, mtime, deleted)；rel 相对于 task 根
        private readonly Dictionary<string, List<Tuple<long, string, long, double, bool>>> changeLog = new Dictionary<string, List<Tuple<long, string, long, double, bool>>>();
        /// <summary>
        /// When a task's log grows past this count, LogChange drops the oldest records and marks
        /// the log truncated, which makes later LISTV requests fall back to FULL.
        /// </summary>
        private const int ChangeLogLimit = 50000;
        /// <summary>
        /// Set to true by LogChange on overflow and by GetList when a rescan finds changes. It is
        /// cleared only when LISTV sends a FULL listing.
        /// </summary>
        private readonly Dictionary<string, bool> changeLogTruncated = new Dictionary<string, bool>();
        /// <summary>
        /// Returns 0 for a task that has never been bumped; a null task shares the "" entry.
        /// </summary>
        private long IndexVersion(string task) { lock (indexLock) { long v; return indexVer.TryGetValue(task ?? "", out v) ? v : 0L; } }
        /// <summary>
        /// The first bump for a task starts from verBase, so its first version is verBase + 1
        /// rather than 1.
        /// </summary>
        private void BumpIndexVer(string task) { lock (indexLock) { long v; if (!indexVer.TryGetValue(task ?? "", out v)) v = verBase; indexVer[task ?? ""] = v + 1; } }
        /// <summary>
        /// Assigns the record a fresh version and appends it in the same indexLock section, so
        /// versions in the list strictly increase in list order. Example: current version 500 gives
        /// a record at 501. If the list then holds 50001 records, the oldest one is removed and the
        /// task is flagged truncated.
        /// </summary>
        private void LogChange(string task, string rel, long size, double mt, bool deleted)
        {
            lock (indexLock)
            {
                string key = task ?? "";
                long v; if (!indexVer.TryGetValue(key, out v)) v = verBase; v += 1; indexVer[key] = v;
                List<Tuple<long, string, long, double, bool>> log;
                if (!changeLog.TryGetValue(key, out log)) { log = new List<Tuple<long, string, long, double, bool>>(); changeLog[key] = log; }
                log.Add(new Tuple<long, string, long, double, bool>(v, rel, size, mt, deleted));
                if (log.Count > ChangeLogLimit) { log.RemoveRange(0, log.Count - ChangeLogLimit); changeLogTruncated[key] = true; }
            }
        }
        // 文件索引（内存缓存）：task → (rel → (size, mtime))
        private readonly Dictionary<string, Dictionary<string, Tuple<long, double>>> fileIndex = new Dictionary<string, Dictionary<string, Tuple<long, double>>>();
        /// <summary>
        /// Time of each task's last full scan; GetList rescans once this is more than
        /// IndexRefreshSeconds old.
        /// </summary>
        private readonly Dictionary<string, DateTime> indexTime = new Dictionary<string, DateTime>();
        private const double IndexRefreshSeconds = 300;
        // 索引代数：索引内容发生变化时自增，客户端 LISTV 带上它来增量拉取（见上方变更日志逻辑）
        private readonly Dictionary<string, long> indexVer = new Dictionary<string, long>();
        // 本次运行的代数起点（启动时刻）：重启后的代数高于上次运行的任何代数，客户端手里的旧代数不会被误判为 UNCHANGED
        private readonly long verBase = DateTime.UtcNow.Ticks;

        // --- 服务端统一排除规则文件：<唯一根目录>\.backup_exclude.txt ---
        // 所有客户端每个周期自动拉取并叠加到本地规则之上，新规则无需逐台配置。
        private const string RulesFile = ".backup_exclude.txt";
        // 统一规则文件缓存（按修改时间失效）
        private DateTime rulesTime = DateTime.MinValue;
        /// <summary>
        /// Parsed rule lines reused by GetRules for as long as the file's last write time equals
        /// rulesTime.
        /// </summary>
        private string[] rulesCache;

        // --- 删除墓碑：每个任务目录下 .backup_tombs.dat ---
        // 一端删除记入本地墓碑（30天），下次对端连接时拉取该墓碑并执行删除。
        // 同时服务端自身发生文件消失时也记入墓碑、广播给所有客户端跟随删除。
        // 兼容格式（跨版本不变）："相对路径|Unix时间"；目录记录以 "D:" 前缀标识。
        private const string TombsFile = ".backup_tombs.dat";
        /// <summary>
        /// LoadTombs, GetTombMap and the USE check ignore entries older than this many days
        /// (TombDays * 86400 seconds).
        /// </summary>
        private const int TombDays = 30;
        /// <summary>
        /// Serialises every load-modify-save cycle on tombstone files, so two threads cannot each
        /// load the same file and overwrite the other's entry.
        /// </summary>
        private readonly object tombLock = new object();
        // 服务端自消失检测的单轮熔断阈值：超过此数量视为异常大范围消失（如目标文件夹被移动/改名），
        // 不自动广播删除，改为记入「待确认删除」清单，等使用者人工确认后才发送。
        private const int TombDiffLimit = 2000;

        // --- 删除记录（服务端端视角）：<唯一根目录>\.backup_deletions.dat ---
        // 追加式完整记录所有删除事件，管理界面可直接查看与撤销。
        // 格式："时间|类型|任务名\相对路径"（类型：F=文件 D=目录）。
        private const string DeletionsFile = ".backup_deletions.dat";

        // --- 待确认删除清单：<唯一根目录>\.backup_pending.dat ---
        // 巡检检测到的大范围消失（超过阈值）暂存于此，不写墓碑、不广播客户端。
        // 需在服务端管理界面查看并确认后，才写墓碑并广播客户端跟随删除。
        private const string PendingDeletionsFile = ".backup_pending.dat";
        /// <summary>
        /// Taken around the append in QueuePendingDeletion so that concurrent queued lines are
        /// written one at a time.
        /// </summary>
        private readonly object pendingDelLock = new object();
        // 记录一条待确认删除（rel 相对于任务根目录；非整端任务时附带任务名）
        private void QueuePendingDeletion(string task, string rel)
        {
            try
            {
                // The task name is stored as its own field, giving "time|F|taskName|rel"; it is
                // empty for the whole-tree task. Deletion records instead join the task and path
                // as "task\rel".
                string taskName = (IsWholeTree(task) || string.IsNullOrEmpty(task)) ? "" : Path.GetFileName(task.TrimEnd('\\', '/'));
                string rec = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|F|" + taskName + "|" + rel;
                lock (pendingDelLock) Net35.AppendAllLines(Net35.Combine(root, PendingDeletionsFile), new string[] { rec });
            }
            catch (Exception e) { Logger.Warn("暂存待确认删除失败: " + rel + " " + e.Message); }
        }
        // 读取所有待确认删除：返回 时间|taskName|relPath
        public List<string[]> LoadPendingDeletions()
        {
            List<string[]> result = new List<string[]>();
            try
            {
                string path = Net35.Combine(root, PendingDeletionsFile);
                if (!File.Exists(path)) return result;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split('|');
                    // Keeps time, task name and path, and drops the F type field. The path is
                    // rejoined from field 3 onward so a '|' inside it survives. Lines with fewer
                    // than four fields are skipped, and a read error returns whatever was gathered
                    // before it.
                    if (f.Length >= 4) result.Add(new string[] { f[0], f[2], Net35.Join("|", f, 3, f.Length - 3) });
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Re-reads and parses the whole pending file on every access.
        /// </summary>
        public int PendingDeletionCount { get { return LoadPendingDeletions().Count; } }
        // 确认待删除：将待确认批次写入墓碑并清空清单
        public int ConfirmPendingDeletions()
        {
            // Each entry becomes a real tombstone through AddTomb, which also appends a deletion
            // record, so the next TOMBS/TOMBS2 call reports it to clients. An empty task name maps
            // to the root as the whole-tree task.
            int done = 0;
            foreach (string[] p in LoadPendingDeletions())
            {
                try
                {
                    // A task folder name is resolved through TaskRoot; a name that no longer
                    // passes Safe yields null and the entry is logged and skipped.
                    string task = string.IsNullOrEmpty(p[1]) ? Path.GetFullPath(root) : TaskRoot(p[1]);
                    if (task == null) { Logger.Warn("待确认删除：任务目录不存在，已跳过: " + p[1]); continue; }
                    AddTomb(task, p[2]);
                    done++;
                }
                catch (Exception e) { Logger.Warn("确认待删除失败: " + p[2] + " " + e.Message); }
            }
            // The pending file is removed after the loop whatever happened to each entry.
            ClearPendingDeletions();
            Logger.Info("已确认待删除批次 " + done + " 条（将广播所有客户端跟随删除）");
            return done;
        }
        public void ClearPendingDeletions()
        {
            try { string path = Net35.Combine(root, PendingDeletionsFile); if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Logger.Warn("清空待确认删除失败: " + e.Message); }
        }
        private readonly object deletionLock = new object();
        /// <summary>
        /// Appends one line "time|type|path", where type is D for a "D:"-prefixed entry and F
        /// otherwise, and the path is "taskName\rel" for a task folder or just rel for the whole
        /// tree. Example: task "C:\data\Docs" with rel "D:old" gives "&lt;local
        /// time&gt;|D|Docs\old". The time is local wall-clock text, which GetTombMap and
        /// DeletionBlocks parse back with DateTime.TryParse.
        /// </summary>
        private void LogDeletion(string rel, string task)
        {
            try
            {
                // A null path writes nothing; any I/O error is swallowed, so a tombstone can exist
                // without its record.
                if (rel == null) return;
                bool isDir = rel.StartsWith("D:");
                string p = isDir ? rel.Substring(2) : rel;
                string taskName = (string.IsNullOrEmpty(task) || IsWholeTree(task)) ? "" : Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                string rec = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + (isDir ? "D" : "F") + "|" + taskName + p;
                lock (deletionLock) Net35.AppendAllLines(Net35.Combine(root, DeletionsFile), new string[] { rec });
            }
            catch { }
        }
        /// <summary>
        /// Returns the raw '|'-split fields of every line with at least three fields, in file
        /// order. UndoDeletionAt counts records in the same order. A path containing '|' comes back
        /// split over extra fields.
        /// </summary>
        public List<string[]> LoadDeletions()
        {
            List<string[]> result = new List<string[]>();
            try
            {
                string path = Net35.Combine(root, DeletionsFile);
                if (!File.Exists(path)) return result;
                lock (deletionLock)
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] f = line.Split('|');
                        if (f.Length >= 3) result.Add(f);
                    }
                }
            }
            catch { }
            return result;
        }

        // 一次性迁移：旧版每个任务目录各自一份墓碑文件 .backup_tombs.dat，
        // 且删除历史由墓碑文件顺带承担；迁移到唯一目录的 DeletionsFile 中。
        private void MigrateLegacyTombs()
        {
            // Runs at every Start but does work only while the root-level deletion file is
            // missing. It converts each top-level task's tombstone lines "rel|unixTime" into
            // "time|type|task\rel" records.
            try
            {
                lock (deletionLock)
                {
                    string dst = Net35.Combine(root, DeletionsFile);
                    if (File.Exists(dst)) return;
                    List<string> migrated = new List<string>();
                    foreach (string taskPath in Directory.GetDirectories(root))
                    {
                        // Folders whose names start with '.' (such as .objects) are internal and
                        // hold no legacy tombstones.
                        if (Path.GetFileName(taskPath).StartsWith(".")) continue;
                        string legacy = Net35.Combine(taskPath, TombsFile);
                        if (!File.Exists(legacy)) continue;
                        string taskName = Path.GetFileName(taskPath) + "\\";
                        foreach (string line in File.ReadAllLines(legacy))
                        {
                            // Splits at the last '|' because only the trailing field is the time,
                            // so a path may itself contain '|'.
                            int idx = line.LastIndexOf('|');
                            if (idx <= 0) continue;
                            string p = line.Substring(0, idx);
                            double t;
                            if (!double.TryParse(line.Substring(idx + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t)) continue;
                            DateTime when = Util.FromUnix(t);
                            bool isDir = p.StartsWith("D:");
                            string rel = isDir ? p.Substring(2) : p;
                            if (string.IsNullOrEmpty(rel)) continue;
                            migrated.Add(when.ToString("yyyy-MM-dd HH:mm:ss") + "|" + (isDir ? "D" : "F") + "|" + taskName + rel);
                        }
                    }
                    // Nothing is written when no lines migrate, so the same scan repeats at the
                    // next start.
                    if (migrated.Count > 0) Net35.WriteAllLines(dst, migrated);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only stores settings. No socket, thread or watcher exists until Start is called.
        /// </summary>
        public ServerEngine(string r, int p, string key, Action<string> s, bool oneWayOn = true, bool allowPush = false)
        {
            root = r; port = p; secret = key; status = s; oneWay = oneWayOn; allowClientPush = allowPush;
            Logger.Info("服务端同步策略：单向更新=" + (oneWayOn ? "开" : "关") + "，允许客户端回传=" + (allowPush ? "开" : "关"));
        }

        /// <summary>
        /// Each entry is matched both as the exact extension and as a name suffix, so
        /// "a.backup_srv" and "x.log" are both skipped.
        /// </summary>
        private static readonly string[] Excluded = { ".tmp", ".temp", ".bak", ".log", ".cache", ".backuptmp", ".backup_tmp", ".backup_srv", ".backupstate", ".backup_trash" };

        // 配置文件（备份工具自身的配置）永久排除出同步，永不跨机覆盖
        // 注意：不能用 ".backup_srv" 这类开头带点的名字 —— Skip() 会把开头为 '.' 的文件视为隐藏文件整体跳过，
        // 导致下载方根本读不到该配置，身份隔离始终失效。只能比对文件名本身。
        private static readonly string[] OwnConfigFiles = { "BackupClient.ini", "BackupServer.ini" };

        /// <summary>
        /// Checks run from the cheapest-to-explain rule outward: first the server-wide rule hook,
        /// then any name starting with '.', the Office lock prefix "~$", the tool's own
        /// configuration files, and finally the extension and suffix list. Example:
        /// "report.docx.tmp" has extension ".tmp" and is skipped; "~$report.docx" is skipped by its
        /// prefix.
        /// </summary>
        internal static bool Skip(string path)
        {
            // 统一排除规则：管理页「排除」维护的条目按文件路径匹配（覆盖目录与整任务名两种语义）
            if (SyncEngine.ServerRuleHit(path))
                return true;
            // Only the final name is tested here; Scan separately rejects files under any folder
            // whose name starts with '.'.
            string name = Path.GetFileName(path);
            if (name.StartsWith(".")) return true;
            if (name.StartsWith("~$")) return true; // Office 临时文件
            for (int i = 0; i < OwnConfigFiles.Length; i++) if (string.Equals(name, OwnConfigFiles[i], StringComparison.OrdinalIgnoreCase)) return true;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            for (int i = 0; i < Excluded.Length; i++)
                if (ext == Excluded[i] || name.EndsWith(Excluded[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Normalises a client-supplied relative path. Forward slashes become backslashes and
        /// leading separators are stripped, so "/a/b" becomes "a\b". It returns null for NUL
        /// characters, rooted paths such as "C:\x", ".", and any ".." segment at the start, middle
        /// or end. Example: "a/../b" becomes "a\..\b" and is rejected.
        /// </summary>
        private static string Safe(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0) return null;
            string s = path.Replace('/', '\\').TrimStart('\\');
            try { if (Path.IsPathRooted(s)) return null; } catch { return null; }
            if (s == "." || s.StartsWith("..") || s.Contains("\\..\\") || s.EndsWith("\\..")) return null;
            return s;
        }

        // 任务目录的标准绝对路径（"<ROOT>" 表示根目录本身）；调用前必须已通过鉴权。
        private string TaskRoot(string task)
        {
            // "<ROOT>" is the whole-tree sentinel and maps to the root's full path. Any other name
            // is passed through Safe, combined with the root and made absolute, so the returned
            // string can be used directly as the task key in fileIndex, indexVer and the other
            // per-task maps.
            if (task == "<ROOT>") return Path.GetFullPath(root);
            string t = Safe(task);
            if (t == null) return null;
            string full = Path.GetFullPath(Net35.Combine(root, t));
            string rootFull = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The root prefix ends in a separator, so a sibling such as "<root>2" is not accepted
            // as inside the root.
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
            return full;
        }

        /// <summary>
        /// Encodes one reply as UTF-8 with a trailing "\n" and writes it in a single call.
        /// </summary>
        private static void Send(NetworkStream s, string t) { byte[] b = Encoding.UTF8.GetBytes(t + "\n"); s.Write(b, 0, b.Length); }

        /// <summary>
        /// Reads one byte at a time so it never consumes bytes past the newline; the raw file body
        /// that can follow a command stays in the stream for the transfer code. Each byte becomes
        /// one char, so only ASCII lines come back unchanged, and paths travel Base64-encoded for
        /// that reason. A trailing '\r' is removed so CRLF senders also work. End of stream or a
        /// line of MaxLineLength bytes throws IOException, which ends the connection.
        /// </summary>
        private static string Read(NetworkStream s)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) throw new IOException("连接已关闭");
                if (b == 10) break;
                if (sb.Length >= MaxLineLength) throw new IOException("命令行过长");
                sb.Append((char)b);
            }
            return sb.ToString().TrimEnd('\r');
        }

        /// <summary>
        /// Creates the folder if it is missing, then lists every file beneath it as
        /// "Base64(rel)|size|mtime". Here rel is relative to the folder, and mtime is Unix seconds
        /// written with the "R" format so the double parses back exactly.
        /// </summary>
        private string[] Scan(string folder)
        {
            List<string> list = new List<string>();
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            foreach (string f in files)
            {
                // Works because GetFiles returns paths that begin with the folder string as
                // passed. Example: folder "C:\data\T" and file "C:\data\T\a\b.txt" give rel
                // "a\b.txt".
                string rel0 = f.Substring(folder.Length).TrimStart('\\', '/').Replace(Path.DirectorySeparatorChar, '\\');
                // Besides Skip, a path is dropped when any segment starts with '.', so
                // ".objects\...", "a\.git\x" and the .backup_trash folders never enter the index.
                if (Skip(f) || rel0.StartsWith(".") || rel0.IndexOf("\\.") >= 0) continue;
                FileInfo fi = new FileInfo(f);
                double mt = (fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                list.Add(Util.B64(rel0) + "|" + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + mt.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            return list.ToArray();
        }

        // 拉取/刷新统一规则文件（不存在时写入带注释的默认模板，方便一眼看到格式）
        private string[] GetRules()
        {
            // When the rules file is missing, a commented template is written and an empty list is
            // returned. Later calls parse non-blank, non-'#' lines and cache them until the file's
            // write time changes. Any error returns an empty list.
            try
            {
                string path = Net35.Combine(root, RulesFile);
                if (!File.Exists(path))
                {
                    try { File.WriteAllText(path, "# 服务端统一排除规则（所有客户端每周期自动拉取，叠加在各自本地规则之上）\r\n# 一行一条：# 开头为注释\r\n# 写法示例：\r\n#   .tmp          排除该后缀的文件\r\n#   \\Cache\\       路径里含该片段就排除\r\n#   Cache         目录名等于它就排除\r\n", Encoding.UTF8); } catch { }
                    return new string[0];
                }
                DateTime mt = File.GetLastWriteTimeUtc(path);
                if (rulesCache != null && mt == rulesTime) return rulesCache;
                List<string> rules = new List<string>();
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    rules.Add(t);
                }
                rulesCache = rules.ToArray();
                rulesTime = mt;
                Logger.Info("服务端排除规则已加载 " + rulesCache.Length + " 条（" + path + "）");
                return rulesCache;
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Normal callers get the cached listing while it is fresh; PatrolOnce uses the forcing
        /// overload.
        /// </summary>
        private string[] GetList(string task) { return GetList(task, false); }
        /// <summary>
        /// Holds indexLock for the whole call, including the disk scan, so uploads that update the
        /// index wait until the scan ends. On a rescan it also compares the new index with the
        /// previous one to bump the version and to find vanished files for TombScan. Otherwise it
        /// rebuilds the same line format from memory.
        /// </summary>
        private string[] GetList(string task, bool force)
        {
            Dictionary<string, Tuple<long, double>> cur;
            lock (indexLock)
            {
                cur = null;
                DateTime when = DateTime.MinValue;
                // A rescan happens when forced, when the task has no index yet, or when the last
                // scan is more than 300 seconds old. For example, a scan 301 seconds ago triggers
                // a new one.
                bool need = force || !fileIndex.TryGetValue(task, out cur) || !indexTime.TryGetValue(task, out when) || (DateTime.Now - when).TotalSeconds > IndexRefreshSeconds;
                if (need)
                {
                    Dictionary<string, Tuple<long, double>> before = null; fileIndex.TryGetValue(task, out before);
                    string[] entries = Scan(task);
                    cur = new Dictionary<string, Tuple<long, double>>();
                    for (int i = 0; i < entries.Length; i++)
                    {
                        // Lines that do not split into exactly three fields or whose numbers fail
                        // to parse are left out of the in-memory index but still appear in the
                        // returned entries.
                        string[] f = entries[i].Split('|');
                        if (f.Length == 3)
                        {
                            string rel = Util.UnB64(f[0]);
                            long size; double mt;
                            if (long.TryParse(f[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out size)
                                && double.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mt))
                                cur[rel] = new Tuple<long, double>(size, mt);
                        }
                    }
                    fileIndex[task] = cur; indexTime[task] = DateTime.Now;
                    // 索引实际变化时自增代数，并把增量日志标记为已截断（客户端下次 LISTV 回退全量）
                    // 消失的文件由 TombScan 记入墓碑广播
                    bool changed = before == null || before.Count != cur.Count;
                    // An equal count is not enough. Each current entry must also exist in the old
                    // index with the same size and an mtime within 0.001 s, so a rename keeps the
                    // count but is still caught as a missing key.
                    if (!changed) foreach (KeyValuePair<string, Tuple<long, double>> kv in cur) { Tuple<long, double> o; if (!before.TryGetValue(kv.Key, out o) || o.Item1 != kv.Value.Item1 || Math.Abs(o.Item2 - kv.Value.Item2) > 0.001) { changed = true; break; } }
                    // A changed scan invalidates the change log because the scan's differences
                    // were never logged record by record; a client's next LISTV with a known
                    // version therefore gets FULL.
                    if (changed) { BumpIndexVer(task); lock (indexLock) { changeLogTruncated[task ?? ""] = true; } }
                    // The first scan of a task has no earlier index, so it never produces
                    // tombstones.
                    if (before != null && before.Count > 0) TombScan(task, before, cur); // 一次扫描复用：前后索引已就绪
                    // Returns the raw Scan lines, which share the "Base64|size|mtime" format with
                    // the cached branch.
                    return entries;
                }
                else
                {
                    List<string> e = new List<string>();
                    if (cur != null) foreach (KeyValuePair<string, Tuple<long, double>> kv in cur)
                        e.Add(Util.B64(kv.Key) + "|" + kv.Value.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + kv.Value.Item2.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    return e.ToArray();
                }
            }
        }
        // 客户端/自身变更落盘后同步刷新内存索引（避免等下一轮全量扫描）
        // 同时把实际变更（新增 或 修改）记入增量日志，LISTV 增量拉取依赖它
        private void UpdateIndex(string task, string rel, long size, double mt)
        {
            // Applies only to a task that is already indexed; for other tasks the next GetList
            // scan picks the file up instead. A log record, and so a version bump, is made only
            // for a new path or a different size or mtime. Re-publishing identical content
            // therefore leaves the version alone.
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> idx;
                if (fileIndex.TryGetValue(task, out idx))
                {
                    Tuple<long, double> old;
                    bool changed = !idx.TryGetValue(rel, out old) || old.Item1 != size || Math.Abs(old.Item2 - mt) > 0.001;
                    idx[rel] = new Tuple<long, double>(size, mt);
                    if (changed) LogChange(task, rel, size, mt, false);
                }
            }
        }
        /// <summary>
        /// Logs a deleted record with size 0 and mtime 0 only when the path really was in the
        /// index, so removing an unknown path does not bump the version.
        /// </summary>
        private void RemoveIndex(string task, string rel)
        {
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> idx;
                if (fileIndex.TryGetValue(task, out idx) && idx.Remove(rel)) LogChange(task, rel, 0, 0, true);
            }
        }

        // --- 客户端同步活跃度跟踪 ---
        // 每台客户端在「该任务端」完成一个周期时，上报（本机器名，任务名, 周期标记时间戳）。
        // 查询任何尚未上报过「覆盖该删除」任务周期的其他客户端
        // —— 即尚未跟上删除步骤的客户端，用于提示使用者。
        // 标记时间戳为 0 表示刚建立连接（尚未完成周期），不影响状态。
        private readonly object seqLock = new object();
        /// <summary>
        /// Key "machine|taskName", value the latest cycle timestamp that client reported for that
        /// task; the task name is empty for whole-tree sessions and for connections that have not
        /// sent USE.
        /// </summary>
        private readonly Dictionary<string, double> clientSeqs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // 记录一台客户端完成同步周期的时间。整端模式记任务名为 ""。
        private void RegisterClientSeq(string machine, string task, double ts)
        {
            // Anonymous calls are ignored. Example: machine "PC1" with task "C:\data\Docs" stores
            // under "PC1|Docs". The zero timestamp sent at login only creates a key, so it never
            // overwrites a real cycle time.
            if (string.IsNullOrEmpty(machine)) return;
            string tn = (string.IsNullOrEmpty(task) || IsWholeTree(task)) ? "" : Path.GetFileName(task.TrimEnd('\\', '/'));
            lock (seqLock)
            {
                string key = machine + "|" + tn;
                if (ts <= 0 && clientSeqs.ContainsKey(key)) return; // 保持该客户端的「已有效周期」时间不被刷走
                clientSeqs[key] = ts;
            }
        }

        // 返回尚未跟上「relPath 被删除」的客户端名列表
        public List<string> ClientsBehindDeletion(string relPath, double ts)
        {
            // The first segment of relPath is taken as the task name, so "Docs\a.txt" checks
            // against "Docs", and a path without a backslash checks only whole-store entries.
            // Every known machine is listed as behind unless one of its keys matches.
            List<string> behind = new List<string>();
            try
            {
                string rel = (relPath ?? "").Replace('/', '\\').TrimStart('\\');
                int k = rel.IndexOf('\\');
                string taskName = k > 0 ? rel.Substring(0, k) : "";
                HashSet<string> machines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> recent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                lock (seqLock)
                {
                    foreach (KeyValuePair<string, double> kv in clientSeqs)
                    {
                        int p = kv.Key.LastIndexOf('|');
                        string m = p > 0 ? kv.Key.Substring(0, p) : kv.Key;
                        string tn = p > 0 ? kv.Key.Substring(p + 1) : "";
                        machines.Add(m);
                        // A machine counts as caught up when its last cycle for that task, or for
                        // the whole store (""), which covers every deletion, is at most 2 s before
                        // the deletion time. For example, a cycle at 998 is still accepted for a
                        // deletion at 1000.
                        if ((tn.Length == 0 || string.Equals(tn, taskName, StringComparison.OrdinalIgnoreCase)) && kv.Value + 2 >= ts) recent.Add(m);
                    }
                }
                foreach (string m in machines) if (!recent.Contains(m)) behind.Add(m); // 未在删除之后的已有效周期 = 尚未跟上
            }
            catch { }
            return behind;
        }

        /// <summary>
        /// Counts distinct machine names across all task keys; every authenticated connection adds
        /// one through Auth.
        /// </summary>
        public int KnownClientCount
        {
            get
            {
                lock (seqLock)
                {
                    HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string key in clientSeqs.Keys) { int p = key.LastIndexOf('|'); s.Add(p > 0 ? key.Substring(0, p) : key); }
                    return s.Count;
                }
            }
        }

        /// <summary>
        /// Handshake: the server sends "NONCE n", and the client answers "AUTH machine hmac
        /// version". The reply is split into at most four parts, so the version field takes the
        /// rest of the line. The version must parse as an integer of at least 2. The HMAC is
        /// computed with the shared secret over "nonce|machine" and compared in constant time. Any
        /// failure replies "ERROR AUTH_FAILED" and Handle drops the connection.
        /// </summary>
        private bool Auth(NetworkStream s, out string machine)
        {
            machine = null;
            string nonce = Util.Nonce();
            Send(s, "NONCE " + nonce);
            string[] r = Read(s).Split(new char[] { ' ' }, 4); // AUTH <机器名> <hmac> <版本>
            if (r.Length < 4 || r[0] != "AUTH") { Send(s, "ERROR AUTH_FAILED"); return false; }
            int cv;
            if (!int.TryParse(r[3], out cv) || cv < 2) { Send(s, "ERROR AUTH_FAILED"); return false; } // 协议版本低于 2 的旧客户端一律拒连
            string hmac = Util.Hmac(secret, nonce + "|" + r[1]);
            if (!Util.ConstEqual(hmac, r[2])) { Send(s, "ERROR AUTH_FAILED"); return false; }
            Send(s, "OK AUTH 2");
            machine = r[1];
            RegisterClientSeq(r[1], null, 0); // 建立连接即登记：新客户端也能在删除提示中被看到（时间 0 不影响周期状态）
            return true;
        }

        // 读取文件整体内容哈希（64 个小写十六进制）；文件不存在或读取失败返回 null
        internal static string FileHash(string path)
        {
            // Hashes the whole file while sharing read and write access, so a file held open by
            // another program can still be hashed. Any exception, including a missing file,
            // returns null.
            try { using (SHA256 sha = SHA256.Create()) using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return Util.Hex(sha.ComputeHash(fs)); }
            catch { return null; }
        }
        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case; ObjectsPath lowercases the
        /// hash, so both cases name the same object file.
        /// </summary>
        private static bool IsValidHash(string h) { if (h == null || h.Length != 64) return false; foreach (char c in h) { bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); if (!ok) return false; } return true; }
        /// <summary>
        /// Objects live under root\.objects, named by lowercase hash. The leading dot keeps the
        /// store out of Scan, DIRS, PatrolOnce and ListEntries.
        /// </summary>
        private string ObjectsPath(string hash) { return Net35.Combine(root, ".objects", hash.ToLowerInvariant()); }
        /// <summary>
        /// Incoming bytes for an object collect here until the hash is verified and the file is
        /// renamed to the object name.
        /// </summary>
        private string PartFile(string hash) { return ObjectsPath(hash) + ".part"; }
        /// <summary>
        /// Lets ResumeOffset continue a .part only if it was started for the same hash and size.
        /// </summary>
        private string PartMetaFile(string hash) { return ObjectsPath(hash) + ".part.meta"; } // "hash|size"，断点续传校验用
        // .ok 校验标记：对象校验通过后写入
        private string ObjectOkFile(string hash) { return ObjectsPath(hash) + ".ok"; }
        // 同内容对象（按 hash）的发布/恢复串行化，避免并发安装导致互相清理 .part
        private readonly object objLock = new object();
        /// <summary>
        /// One lock per hash string, never removed. DedupUpload and BATCHB hold it while checking,
        /// receiving, verifying and renaming an object.
        /// </summary>
        private readonly Dictionary<string, object> objLocks = new Dictionary<string, object>();
        /// <summary>
        /// Same pattern as GetPathLock: objLock guards only the dictionary, and the returned object
        /// serialises work on one hash.
        /// </summary>
        private object GetObjLock(string hash)
        {
            lock (objLock) { object o; if (!objLocks.TryGetValue(hash, out o)) { o = new object(); objLocks[hash] = o; } return o; }
        }
        // 已安装对象校验：完整重算 SHA-256，通过后写 .ok 标记；
        // 不一致时等待片刻重试一次，避免文件正被其它进程写入时误删
        private bool ObjectIntact(string hash)
        {
            // Recomputes the full SHA-256 instead of trusting size or the .ok marker, and writes
            // .ok when it matches. A mismatch is retried once after 50 ms in case another writer
            // was mid-write. A second mismatch deletes the object together with its .part and
            // .part.meta, so the caller asks the client for the bytes again.
            string path = ObjectsPath(hash);
            string ok = ObjectOkFile(hash);
            if (!File.Exists(path)) return false;
            if (string.Equals(FileHash(path), hash, StringComparison.OrdinalIgnoreCase)) { try { File.WriteAllText(ok, "ok"); } catch { } return true; }
            Thread.Sleep(50);
            if (string.Equals(FileHash(path), hash, StringComparison.OrdinalIgnoreCase)) { try { File.WriteAllText(ok, "ok"); } catch { } return true; }
            Logger.Warn("内容对象损坏，已删除并等待重新接收: " + hash);
            try { File.Delete(path); } catch { }
            try { if (File.Exists(PartFile(hash))) File.Delete(PartFile(hash)); } catch { }
            try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
            return false;
        }

        // 计算 .part 可续传偏移：元数据缺失或与本次哈希/大小不符时清空，返回 0 让客户端从头发送
        private long ResumeOffset(string hash, long size)
        {
            // Example: meta "h|1000" with a 400-byte part and size 1000 gives 400, and the client
            // sends the last 600 bytes. A part without meta is deleted, and a meta with a
            // different hash or size deletes both, giving 0. Any I/O error also gives 0 without
            // cleanup.
            string partPath = PartFile(hash), metaPath = PartMetaFile(hash);
            try
            {
                if (!File.Exists(partPath) || !File.Exists(metaPath)) { if (File.Exists(partPath)) File.Delete(partPath); return 0; }
                string[] m = File.ReadAllText(metaPath).Split('|');
                long msz;
                if (m.Length != 2 || !string.Equals(m[0], hash, StringComparison.OrdinalIgnoreCase) || !long.TryParse(m[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out msz) || msz != size)
                { File.Delete(partPath); File.Delete(metaPath); return 0; } // 校验不符 → 从头再收
                long exist = new FileInfo(partPath).Length; // 磁盘上已有的真实字节
                // 已有字节超过期望大小（不可能的状态）则清空重收
                if (exist > size) { File.Delete(partPath); File.Delete(metaPath); return 0; }
                return exist;
            }
            catch { return 0; }
        }

        // 从对象库复制到目标路径：先复制到临时名再原子替换，避免并发处理同一文件时互相删成残缺文件
        private bool LinkObject(string src, string target)
        {
            // Copies the object to target.backup_publish and then swaps it in with File.Replace,
            // or moves it when the target is new. Readers therefore see either the old file or the
            // complete new one. The copy refuses to overwrite, which is why any leftover temp is
            // deleted first. Any failure removes the temp and returns false.
            string dir = Path.GetDirectoryName(target);
            string tmp = target + ".backup_publish";
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); if (File.Exists(tmp)) File.Delete(tmp); File.Copy(src, tmp, false); if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target); return true; }
            catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return false; }
        }
        // 去重接收：先查内容对象库，命中则 LINK 零字节；未命中则收到 .part 后内容寻址存储
        private void DedupUpload(NetworkStream s, string task, string rel, string hash, long size, double mt, bool reAdd)
        {
            // Protocol: a cache hit replies "LINK" and no bytes follow. A miss replies "NEED
            // offset", reads exactly size - offset bytes into the part file, verifies the hash,
            // renames the part to the object, copies it to the target and replies "OK". Everything
            // after hash validation runs under the hash's lock, so two connections cannot build or
            // repair the same object at once.
            if (!IsValidHash(hash)) { Send(s, "ERROR BAD_HASH"); return; }
            string objDir = Net35.Combine(root, ".objects");
            string objPath = ObjectsPath(hash);
            string target = Net35.Combine(task, rel);
            try { if (!Directory.Exists(objDir)) Directory.CreateDirectory(objDir); } catch { Send(s, "ERROR IO"); return; }
            lock (GetObjLock(hash))
            {
            // A hit needs the object present, of the announced size and passing a full re-hash; a
            // damaged object is deleted inside ObjectIntact and the code falls through to
            // receiving.
            if (File.Exists(objPath) && new FileInfo(objPath).Length == size && ObjectIntact(hash))
            {
                if (!LinkObject(objPath, target)) { Send(s, "ERROR IO"); return; }
                File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                UpdateIndex(task, rel, size, mt); // 命中路径没有收到文件，必须在这里刷新索引与增量代数
                if (reAdd) ReleaseDeletion(task, rel);
                Logger.Info("去重命中（秒传）: " + rel + " (" + size + "B)");
                Send(s, "LINK"); return;
            }
            string part = PartFile(hash);
            // Example: size 1000 and a valid 400-byte part give "NEED 400", and remain becomes
            // 600.
            long offset = ResumeOffset(hash, size);
            try { File.WriteAllText(PartMetaFile(hash), hash + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
            Send(s, "NEED " + offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
            long remain = size - offset;
            try
            {
                // Appending keeps the bytes already on disk when resuming; otherwise Create
                // truncates any stale part.
                FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;
                using (FileStream fs = new FileStream(part, mode, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[BufferSize];
                    while (remain > 0)
                    {
                        int want = (int)Math.Min(buf.Length, remain);
                        int r = s.Read(buf, 0, want);
                        // The client closing early throws IOException; the catch below deletes the
                        // part and rethrows, and Handle then ends the connection.
                        if (r <= 0) throw new IOException("文件传输中断");
                        fs.Write(buf, 0, r);
                        remain -= r;
                    }
                }
                // 对象命名即内容哈希：收完必须核对，避免客户端发送期间的读写抢占把脏字节写进内容对象库
                string real = FileHash(part);
                if (!string.Equals(real, hash, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error("接收内容校验失败，已丢弃（客户端文件可能正在被写入或连接异常）: " + rel + " 期望=" + hash + " 实际=" + (real ?? "null"));
                    try { if (File.Exists(part)) File.Delete(part); } catch { }
                    try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
                    Send(s, "ERROR HASH_MISMATCH"); return;
                }
                // The verified part replaces any existing object of that name, since equal hashes
                // mean equal content.
                if (File.Exists(objPath)) File.Delete(objPath);
                File.Move(part, objPath);
                try { File.WriteAllText(ObjectOkFile(hash), "ok"); } catch { } // 校验完成 → 标记已通过
                try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
                if (!LinkObject(objPath, target)) { Send(s, "ERROR IO"); return; }
                File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                UpdateIndex(task, rel, size, mt);
                // reAdd means the path fell under a deletion record older than this content, so
                // the record and tombstones are released only after the new file is in place.
                if (reAdd) ReleaseDeletion(task, rel);
                Logger.Info("服务端接收文件(去重): " + rel + " (" + size + "B)");
                Send(s, "OK");
            }
            catch { try { if (File.Exists(part)) File.Delete(part); } catch { } throw; }
            } // lock(GetObjLock(hash))
        }

        /// <summary>
        /// Receives into target.backup_srv and then atomically replaces or creates the target.
        /// Resuming needs offset &gt; 0 and an existing temp file exactly offset bytes long;
        /// otherwise the temp is deleted and writing starts from zero. Handle applies the same test
        /// before sending READY, so both sides agree on the start. length is the number of bytes
        /// still to read, and any failure deletes the temp and rethrows.
        /// </summary>
        private void Receive(NetworkStream s, string target, long offset, long length)
        {
            string dir = Path.GetDirectoryName(target);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = target + ".backup_srv";
            try
            {
                if (offset <= 0 || !File.Exists(tmp) || new FileInfo(tmp).Length != offset) { offset = 0; if (File.Exists(tmp)) File.Delete(tmp); }
                FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;
                using (FileStream fs = new FileStream(tmp, mode, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[BufferSize];
                    long remain = length;
                    while (remain > 0)
                    {
                        int want = (int)Math.Min(buf.Length, remain);
                        int r = s.Read(buf, 0, want);
                        if (r <= 0) throw new IOException("文件传输中断");
                        fs.Write(buf, 0, r);
                        remain -= r;
                    }
                }
                if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target); // 原子替换
            }
            catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } throw; }
        }

        /// <summary>
        /// Streams from offset to the current end of the file and flushes. The length the client
        /// expects was sent beforehand in the FILE line.
        /// </summary>
        private void SendFile(NetworkStream s, string path, long offset)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[BufferSize];
                int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0) s.Write(buf, 0, r);
                s.Flush();
            }
        }

        // --- 删除墓碑 ---

        private Dictionary<string, double> LoadTombs(string task)
        {
            // Parses "rel|unixTime" lines into a case-insensitive map, splitting at the last '|'.
            // Entries older than 30 days (2,592,000 seconds) are dropped, so a tombstone 31 days
            // old disappears at the next load and is gone from disk after the next save. Any error
            // returns what was read so far.
            Dictionary<string, double> tombs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = Net35.Combine(task, TombsFile);
                if (!File.Exists(path)) return tombs;
                double now = Util.Unix(DateTime.UtcNow);
                foreach (string raw in File.ReadAllLines(path))
                {
                    int sep = raw.LastIndexOf('|');
                    if (sep <= 0) continue;
                    string rel = raw.Substring(0, sep);
                    double t;
                    if (!double.TryParse(raw.Substring(sep + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t)) continue;
                    if (now - t > TombDays * 86400.0) continue; // 超过 30 天的墓碑自动丢弃
                    tombs[rel] = t;
                }
            }
            catch { }
            return tombs;
        }

        // 原子持久化墓碑（写 .tmp 再替换）；返回是否成功，失败时调用方必须向对端报错
        private bool SaveTombs(string task, Dictionary<string, double> tombs)
        {
            // An empty map deletes the tombstone file instead of writing an empty one. Otherwise
            // every entry is written to a temp file, which then replaces the real file.
            string path = Net35.Combine(task, TombsFile);
            string tmp = path + ".tmp";
            try
            {
                if (tombs.Count == 0) { if (File.Exists(path)) File.Delete(path); return true; }
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, double> kv in tombs) lines.Add(kv.Key + "|" + kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                Net35.WriteAllLines(tmp, lines);
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("墓碑保存失败: " + task, e);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Stamps the entry with the current UTC Unix time, replacing any older time for the same
        /// key. The human-readable deletion record is appended only after the save succeeds.
        /// </summary>
        private bool AddTomb(string task, string rel)
        {
            lock (tombLock)
            {
                Dictionary<string, double> tombs = LoadTombs(task);
                tombs[rel] = Util.Unix(DateTime.UtcNow);
                if (!SaveTombs(task, tombs)) return false;
                LogDeletion(rel, task); // 对人可读的审计记录
                return true;
            }
        }

        /// <summary>
        /// Example: rel "a\b\c.txt" removes "a\b\c.txt", "D:a\b", "D:a" and finally "D:". The loop
        /// stops when ParentOf("a") returns an empty string. The file is rewritten only if at least
        /// one entry was removed.
        /// </summary>
        private void ClearTomb(string task, string rel)
        {
            lock (tombLock)
            {
                Dictionary<string, double> tombs = LoadTombs(task);
                bool removed = tombs.Remove(rel);
                // Re-adding a path also drops "D:" tombstones of every ancestor directory, the
                // task's own "D:" among them. Otherwise clients would keep deleting the parent
                // folder.
                for (string p = ParentOf(rel); !string.IsNullOrEmpty(p); p = ParentOf(p))
                    if (tombs.Remove("D:" + p)) removed = true;
                if (tombs.Remove("D:")) removed = true;
                if (removed) SaveTombs(task, tombs);
            }
        }

        // 服务端删除失败时撤回 AddTomb 刚写下的这一条墓碑与删除记录（文件仍在，不能让客户端跟随删除）
        private void UndoTomb(string task, string tomb)
        {
            // Removes only the one tombstone key AddTomb just wrote; other tombstones in the file
            // are left untouched.
            lock (tombLock)
            {
                Dictionary<string, double> tombs = LoadTombs(task);
                if (tombs.Remove(tomb)) SaveTombs(task, tombs);
            }
            try
            {
                // The record AddTomb appended ends in "|type|taskName\rel"; the last such line is
                // removed.
                bool isDir = tomb.StartsWith("D:");
                string taskName = IsWholeTree(task) || string.IsNullOrEmpty(task) ? "" : Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                string tail = "|" + (isDir ? "D" : "F") + "|" + taskName + (isDir ? tomb.Substring(2) : tomb);
                lock (deletionLock)
                {
                    string logPath = Net35.Combine(root, DeletionsFile);
                    List<string> lines = new List<string>(File.ReadAllLines(logPath));
                    int last = lines.FindLastIndex(l => l.EndsWith(tail, StringComparison.OrdinalIgnoreCase));
                    if (last >= 0) { lines.RemoveAt(last); Net35.WriteAllLines(logPath, lines); }
                }
            }
            catch (Exception ex) { Logger.Warn("撤回删除记录失败: " + tomb + " " + ex.Message); }
        }

        // 路径被重新添加后调用：解除该路径相关的墓碑与删除记录，
        // 否则管理界面仍显示陈旧记录，且后续上传会被删除记录拒收。
        private void ReleaseDeletion(string task, string rel)
        {
            // Clears tombstones first; record cleanup then runs even if ClearTomb throws.
            try { ClearTomb(task, rel); } catch { }
            try
            {
                // 解除删除记录文件（DeletionsFile）中对应该路径及其下的条目
                lock (deletionLock)
                {
                    string logPath = Net35.Combine(root, DeletionsFile);
                    if (!File.Exists(logPath)) return;
                    string taskName = IsWholeTree(task) || string.IsNullOrEmpty(task) ? "" : Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                    string full = (taskName + rel).TrimEnd('\\', '/');
                    List<string> lines = new List<string>(File.ReadAllLines(logPath));
                    int removed = lines.RemoveAll(l => {
                        string[] f = l.Split('|');
                        if (f.Length < 3) return false;
                        string r = Net35.Join("|", f, 2, f.Length - 2).TrimEnd('\\', '/');
                        // This removes the record for the exact path, every record beneath it and
                        // the folder records of its ancestors, which GetTombMap would otherwise
                        // send again. Matching is case-insensitive and ignores trailing slashes.
                        return string.Equals(r, full, StringComparison.OrdinalIgnoreCase) || r.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)
                            || (f[1] == "D" && full.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase));
                    });
                    if (removed > 0) { Net35.WriteAllLines(logPath, lines); Logger.Info("已解除删除记录 " + removed + " 条（该路径重新添加）: " + full); }
                }
            }
            catch (Exception ex) { Logger.Warn("解除删除记录失败: " + rel + " " + ex.Message); }
        }

        // 判断 task 是否即根目录本身（整端模式）
        private bool IsWholeTree(string task)
        {
            // Compares the task string, trailing separators trimmed, with the root's full path,
            // ignoring case. Task strings from TaskRoot are full paths, so "<ROOT>" sessions match
            // and task folders do not.
            try
            {
                string tt = (task ?? "").TrimEnd('\\', '/');
                string rr = Path.GetFullPath(root).TrimEnd('\\', '/');
                return string.Equals(tt, rr, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 返回待客户端执行删除的条目（"D:"前缀=目录）；包含 30 天内有效的墓碑与服务端删除记录
        private List<string> GetTombs(string task)
        {
            // Only the keys are sent, for the older TOMBS command; TOMBS2 uses GetTombMap directly
            // and also sends the times.
            List<string> result = new List<string>(GetTombMap(task).Keys);
            return result;
        }

        /// <summary>
        /// Merges the task's tombstone file with unexpired deletion records in scope, keeping the
        /// later time for each key. Example for task "C:\data\Docs": record "t|F|Docs\a.txt" adds
        /// "a.txt", "t|D|Docs\" adds "D:" (the whole task), and "t|F|Other\x" is skipped. For the
        /// whole tree the key is the full record path such as "Docs\a.txt".
        /// </summary>
        private Dictionary<string, double> GetTombMap(string task)
        {
            // 过期墓碑不返回；本周期（任何一端）产生的删除会被 TombScan 写入并在下一轮返回。
            // 注意：删除记录（DeletionsFile）是唯一目录的全局历史，必须按任务范围筛选，
            // 否则一个任务的删除历史会在其它任务的巡检中被返回。
            lock (tombLock)
            {
                Dictionary<string, double> map = LoadTombs(task);
                try
                {
                    bool whole = IsWholeTree(task);
                    string taskName = Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                    double now = Util.Unix(DateTime.UtcNow);
                    foreach (string[] f in LoadDeletions())
                    {
                        DateTime t;
                        if (f.Length < 3 || !DateTime.TryParse(f[0], out t)) continue;
                        double when = Util.Unix(t);
                        if (now - when > TombDays * 86400.0) continue;
                        string recTask = f[2];
                        string relUnder;
                        if (whole) relUnder = recTask; // 整端任务：全量记录都属于本任务
                        else
                        {
                            if (!recTask.StartsWith(taskName, StringComparison.OrdinalIgnoreCase)) continue; // 其它任务目录的记录，跳过
                            relUnder = recTask.Substring(taskName.Length);
                        }
                        string mk = f[1] == "D" ? "D:" + relUnder : relUnder;
                        // An empty key arises only from a file record whose path equals the task
                        // prefix, so it is dropped.
                        if (string.IsNullOrEmpty(mk)) continue;
                        double exist;
                        if (!map.TryGetValue(mk, out exist) || when > exist) map[mk] = when;
                    }
                }
                catch { }
                return map;
            }
        }

        // 消失检测：上一轮索引有、本轮没有的条目记入墓碑并广播客户端跟随删除。
        // 整个目录消失时只记最上层的目录墓碑；散落文件超过阈值时暂存为待确认删除。
        private void TombScan(string task, Dictionary<string, Tuple<long, double>> old, Dictionary<string, Tuple<long, double>> cur)
        {
            // Example: the old index holds a\1.txt, a\2.txt, b\3.txt and c.txt, and the new one
            // holds only b\3.txt. Then gone is {a\1.txt, a\2.txt, c.txt} and liveDirs is {b}. For
            // a\1.txt and a\2.txt the first non-live folder is "a", so goneDirs and topDirs are
            // {a} and both files are covered. c.txt has no folder, so it stays loose. The result
            // is tombstones "D:a" and "c.txt", all under tombLock.
            lock (tombLock)
            {
                Dictionary<string, double> tombs = LoadTombs(task);
                double now = Util.Unix(DateTime.UtcNow);
                List<string> gone = new List<string>();
                foreach (KeyValuePair<string, Tuple<long, double>> kv in old)
                    if (!cur.ContainsKey(kv.Key)) gone.Add(kv.Key);
                if (gone.Count == 0) return;
                // 仍有文件的目录
                HashSet<string> liveDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string k in cur.Keys)
                    for (string d = ParentOf(k); !string.IsNullOrEmpty(d); d = ParentOf(d)) liveDirs.Add(d);
                // 每个消失文件最近的一级已整体消失的目录
                HashSet<string> goneDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string k in gone)
                    for (string d = ParentOf(k); !string.IsNullOrEmpty(d); d = ParentOf(d))
                        if (!liveDirs.Contains(d)) { goneDirs.Add(d); break; }
                // 只保留不被其它消失目录包含的目录
                HashSet<string> topDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string d in goneDirs)
                {
                    bool nested = false;
                    foreach (string o in goneDirs)
                        if (o != d && d.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase)) { nested = true; break; }
                    if (!nested) topDirs.Add(d);
                }
                HashSet<string> covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string d in topDirs)
                    foreach (string k in gone)
                        if (k.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) covered.Add(k);
                List<string> loose = new List<string>();
                foreach (string k in gone) if (!covered.Contains(k)) loose.Add(k);
                // More than 2000 loose files is treated as abnormal. These files go to the pending
                // list instead of tombstones, while folder tombstones are still written.
                bool overLimit = loose.Count > TombDiffLimit;
                int fileCount = 0;
                if (!overLimit) foreach (string k in loose) { tombs[k] = now; fileCount++; }
                else foreach (string k in loose) QueuePendingDeletion(task, k);
                int dirCount = topDirs.Count;
                foreach (string d in topDirs) tombs["D:" + d] = now;
                // Returns without saving when there is nothing to record, for example when every
                // loose file was queued and no folder vanished.
                if (dirCount == 0 && fileCount == 0) return;
                // Deletion records are appended only after the tombstones are saved, so a failed
                // save leaves both unchanged.
                if (!SaveTombs(task, tombs)) return;
                if (!overLimit) foreach (string k in loose) LogDeletion(k, task);
                foreach (string d in topDirs) LogDeletion("D:" + d, task);
                Logger.Info("服务端消失检测: " + dirCount + " 个目录 + " + fileCount + " 个文件记入墓碑（将广播所有客户端跟随删除）");
                if (overLimit)
                    Logger.Warn("另有 " + loose.Count + " 个散落文件一次消失，超过阈值 " + TombDiffLimit + "，已暂存为「待确认删除批次」(.backup_pending.dat)；在服务端确认后才会广播客户端跟随删除，确认前不会误删。");
            }
        }

        // 相对路径（'\\' 分隔）的上一级目录；Windows 上即 Path.GetDirectoryName
        private static string ParentOf(string rel)
        {
            // Example: "a\b\c" gives "a\b", and "a" gives "". Separators are converted so the
            // result always uses backslashes.
            string d = Path.GetDirectoryName(rel.Replace('\\', Path.DirectorySeparatorChar));
            return d == null ? null : d.Replace(Path.DirectorySeparatorChar, '\\');
        }

        // 删除到同目录下的 .backup_trash（文件名追加时间戳），不直接删除
        private bool MoveFileToTrash(string path, out string dest)
        {
            // Moves the file into a .backup_trash folder beside it, adding a millisecond timestamp
            // to the name, so "C:\data\T\a.txt" becomes ".backup_trash\a.txt.<stamp>". A file that
            // is already gone counts as success, with dest left null. The trash folder's leading
            // dot keeps it out of Scan.
            dest = null;
            try
            {
                if (!File.Exists(path)) return true;
                string trash = Net35.Combine(Path.GetDirectoryName(path), ".backup_trash");
                if (!Directory.Exists(trash)) Directory.CreateDirectory(trash);
                string name = Path.GetFileName(path) + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                dest = Net35.Combine(trash, name);
                File.Move(path, dest);
                Logger.Info("服务端删除到回收站: " + path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("服务端删除失败: " + path, e);
                return false;
            }
        }
        /// <summary>
        /// Wraps MoveFileToTrash for callers that do not need the destination path.
        /// </summary>
        private bool DeleteToTrash(string path)
        {
            string moved;
            return MoveFileToTrash(path, out moved);
        }
        /// <summary>
        /// Same trash scheme for a whole folder, with a timestamp at one-second resolution. A
        /// missing folder counts as success, and only a failed create or move returns false.
        /// </summary>
        private bool DeleteToTrashDir(string path)
        {
            try
            {
                string trash = Net35.Combine(Path.GetDirectoryName(path), ".backup_trash");
                if (!Directory.Exists(trash)) Directory.CreateDirectory(trash);
                string name = Path.GetFileName(path.TrimEnd('\\', '/')) + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
                string dest = Net35.Combine(trash, name);
                if (Directory.Exists(path)) Directory.Move(path, dest);
                Logger.Info("服务端目录删除到回收站: " + path);
                return true;
            }
            catch (Exception e) { Logger.Error("服务端目录删除失败: " + path, e); return false; }
        }

        // 单个客户端连接：鉴权后循环处理命令，直到 QUIT、断开或服务停止
        private void Handle(TcpClient client)
        {
            // Per-connection state is the task chosen by USE (a full path, null until then) and
            // pushMode from PUSH. Sixty-second read and write timeouts make an idle or stalled
            // client throw IOException, which ends the connection without an error log. The loop
            // re-checks running after each command, so Stop takes effect at the next command.
            try
            {
                using (client)
                using (NetworkStream s = client.GetStream())
                {
                    s.ReadTimeout = 60000;
                    s.WriteTimeout = 60000;
                    string machine;
                    if (!Auth(s, out machine)) return;
                    string task = null;
                    bool pushMode = false;
                    while (running)
                    {
                        string cmd = Read(s);
                        if (cmd == "POLICY")
                        {
                            // Reply "POLICY a b", where a is one-way mode and b is client push,
                            // each 1 or 0, so the client can decide whether to try writing.
                            Send(s, "POLICY " + (oneWay ? "1" : "0") + " " + (allowClientPush ? "1" : "0"));
                        }
                        else if (cmd == "PUSH 1") { pushMode = true; Send(s, "OK"); }
                        else if (cmd == "PUSH 0") { pushMode = false; Send(s, "OK"); }
                        else if (cmd.StartsWith("USE "))
                        {
                            // The task name is Base64 and resolved through TaskRoot, with "<ROOT>"
                            // selecting the whole tree. A Base64 or path error leaves task null,
                            // so every task command replies TASK_REQUIRED until a valid USE.
                            try { task = TaskRoot(Util.UnB64(cmd.Substring(4))); }
                            catch (Exception e) { Logger.Error("USE TaskRoot 异常", e); task = null; }
                            if (task == null) { Send(s, "ERROR INVALID_TASK"); continue; }
                            if (!Directory.Exists(task))
                            {
                                // 整个任务目录 30 天内被删除过：不重建
                                bool deleted = false;
                                string taskName = Path.GetFileName(task.TrimEnd('\\', '/'));
                                double now = Util.Unix(DateTime.UtcNow);
                                try
                                {
                                    foreach (string[] f in LoadDeletions())
                                    {
                                        DateTime t;
                                        // Matches only folder records whose path, minus trailing
                                        // backslashes, is the task name itself. DeleteEntry writes
                                        // such a record as "Docs\", which trims to "Docs".
                                        if (f.Length >= 3 && DateTime.TryParse(f[0], out t) && now - Util.Unix(t) <= TombDays * 86400.0
                                            && f[1] == "D" && string.Equals(f[2].TrimEnd('\\'), taskName, StringComparison.OrdinalIgnoreCase))
                                        { deleted = true; break; }
                                    }
                                }
                                catch { }
                                // A deleted task folder is not recreated, but USE still replies OK
                                // and later commands run against the missing folder.
                                if (!deleted) Directory.CreateDirectory(task);
                            }
                            Send(s, "OK");
                        }
                        else if (cmd.StartsWith("HASH "))
                        {
                            // Replies with the SHA-256 of the current file so a client can compare
                            // content. A bad path, a missing file or a read error all reply
                            // NOT_FOUND.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null;
                            try { rel = Safe(Util.UnB64(cmd.Substring(5))); } catch { }
                            string full = rel == null ? null : Net35.Combine(task, rel);
                            string hash = full != null && File.Exists(full) ? FileHash(full) : null;
                            Send(s, hash == null ? "ERROR NOT_FOUND" : "HASH " + hash);
                        }
                        else if (cmd.StartsWith("CHECK "))
                        {
                            // Reports the length of the partial upload temp file, 0 when there is
                            // none, so the client can pick the offset for its next UPLOAD.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null;
                            try { rel = Safe(Util.UnB64(cmd.Substring(6))); } catch { }
                            string part = rel == null ? null : Net35.Combine(task, rel) + ".backup_srv";
                            long have = part != null && File.Exists(part) ? new FileInfo(part).Length : 0;
                            Send(s, "SIZE " + have.ToString(CultureInfo.InvariantCulture));
                        }
                        else if (cmd == "DIRS")
                        {
                            // Reply: count line, one Base64 folder name per line, then OK. Folders
                            // starting with '.' are hidden. This command needs no USE.
                            try
                            {
                                string[] dirs = new string[0];
                                if (Directory.Exists(root)) dirs = Directory.GetDirectories(root);
                                List<string> names = new List<string>();
                                foreach (string dir in dirs)
                                {
                                    string name = Path.GetFileName(dir);
                                    if (!name.StartsWith(".")) names.Add(name);
                                }
                                Send(s, names.Count.ToString());
                                foreach (string name in names) Send(s, Util.B64(name));
                                Send(s, "OK");
                            }
                            catch { Send(s, "ERROR"); }
                        }
                        else if (cmd == "LIST")
                        {
                            // Reply: count line, one "Base64|size|mtime" line per file, then OK,
                            // served from the index if it was scanned within 300 seconds.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string[] entries = GetList(task);
                            Send(s, entries.Length.ToString());
                            foreach (string entry in entries) Send(s, entry);
                            Send(s, "OK");
                        }
                        else if (cmd.StartsWith("DEDUP "))
                        {
                            // Format "DEDUP <b64 rel> <hash> <size> <mtime>". Validation, the
                            // policy check and the deletion check all reply before any body is
                            // sent, so continuing to the next command leaves the stream aligned.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string[] f = cmd.Split(' ');
                            string rel = null;
                            long size = -1;
                            double mt = 0;
                            string hash = null;
                            try
                            {
                                if (f.Length == 5)
                                {
                                    rel = Safe(Util.UnB64(f[1]));
                                    hash = f[2];
                                    size = long.Parse(f[3], CultureInfo.InvariantCulture);
                                    mt = double.Parse(f[4], CultureInfo.InvariantCulture);
                                }
                            }
                            catch { }
                            if (rel == null || size < 0 || !IsValidHash(hash)) { Send(s, "ERROR INVALID_PATH"); continue; }
                            if (!WriteAllowed(pushMode))
                            {
                                Logger.Warn("单向更新：拒绝客户端上传（未开启「允许客户端同步」或非主动推送）: " + rel);
                                Send(s, "ERROR SERVER_READONLY");
                                continue;
                            }
                            // The per-path lock covers the deletion check and the publish
                            // together, so a concurrent DELETE or upload of the same path cannot
                            // slip in between.
                            lock (GetPathLock(task, rel))
                            {
                                bool reAdd;
                                // Content no newer than a matching deletion (within 2 seconds) is
                                // refused; newer content is accepted and reAdd reports that a
                                // deletion matched.
                                if (DeletionBlocks(task, rel, mt, out reAdd))
                                {
                                    Logger.Warn("拒绝接收已删除路径的上传（内容不比删除记录新，判定为复活残留）: " + rel);
                                    Send(s, "ERROR DELETED");
                                    continue;
                                }
                                // IOException is rethrown to Handle's outer catch so a broken
                                // transfer ends the connection.
                                try { DedupUpload(s, task, rel, hash, size, mt, reAdd); }
                                catch (IOException) { throw; }
                                catch (Exception e) { Logger.Error("去重接收异常: " + rel, e); Send(s, "ERROR"); return; } // 未读完的文件字节不能当命令读
                            }
                        }
                        else if (cmd.StartsWith("UPLOAD "))
                        {
                            // Format "UPLOAD <b64 rel> <offset> <size> <mtime>"; the offset is the
                            // client's resume point and must lie between 0 and size.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string[] f = cmd.Split(' ');
                            string rel = null;
                            long offset = 0;
                            long size = -1;
                            double mt = 0;
                            try
                            {
                                if (f.Length == 5)
                                {
                                    rel = Safe(Util.UnB64(f[1]));
                                    offset = long.Parse(f[2], CultureInfo.InvariantCulture);
                                    size = long.Parse(f[3], CultureInfo.InvariantCulture);
                                    mt = double.Parse(f[4], CultureInfo.InvariantCulture);
                                }
                            }
                            catch { }
                            if (rel == null || size < 0 || offset < 0 || offset > size) { Send(s, "ERROR INVALID_PATH"); continue; }
                            if (!WriteAllowed(pushMode))
                            {
                                Logger.Warn("单向更新：拒绝客户端上传（未开启「允许客户端同步」或非主动推送）: " + rel);
                                Send(s, "ERROR SERVER_READONLY");
                                continue;
                            }
                            lock (GetPathLock(task, rel))
                            {
                                bool reAdd;
                                if (DeletionBlocks(task, rel, mt, out reAdd))
                                {
                                    Logger.Warn("拒绝接收已删除路径的上传（内容不比删除记录新，判定为复活残留）: " + rel);
                                    Send(s, "ERROR DELETED");
                                    continue;
                                }
                                string tmp = Net35.Combine(task, rel) + ".backup_srv";
                                // Example: offset 400 with a 400-byte temp gives "READY 400" and
                                // the client sends size - 400 bytes. A missing or different-length
                                // temp gives "READY 0" and the whole body.
                                long start = offset > 0 && File.Exists(tmp) && new FileInfo(tmp).Length == offset ? offset : 0;
                                Send(s, "READY " + start.ToString(CultureInfo.InvariantCulture));
                                string target = Net35.Combine(task, rel);
                                try
                                {
                                    Receive(s, target, start, size - start);
                                    // The mtime is set after the replace so the index entry
                                    // written next matches the file on disk.
                                    File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                                    UpdateIndex(task, rel, size, mt);
                                    if (reAdd) ReleaseDeletion(task, rel);
                                    Logger.Info("服务端接收文件: " + rel + " (" + size + "B)");
                                    Send(s, "OK");
                                }
                                // The body may still be in the stream, where it would be read as
                                // commands, so the connection ends here.
                                catch { Send(s, "ERROR IO"); return; }
                            }
                        }
                        else if (cmd.StartsWith("BADHASH "))
                        {
                            // Only logs the client's report; the server file is kept and the
                            // client is told to retry in a later cycle.
                            Logger.Warn("收到下载校验不一致报告，保留服务端文件并等待下个周期重试");
                            Send(s, "ERROR RETRY");
                        }
                        else if (cmd.StartsWith("DOWNLOAD "))
                        {
                            // Format "DOWNLOAD <b64 rel> [offset]"; reply "FILE <length> <start>
                            // <mtime>" followed by the raw bytes from start. It is not gated by
                            // the write policy, so one-way clients can always read.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string[] f = cmd.Split(' ');
                            string rel = null;
                            long offset = 0;
                            try
                            {
                                rel = Safe(Util.UnB64(f[1]));
                                if (f.Length >= 3) offset = long.Parse(f[2], CultureInfo.InvariantCulture);
                            }
                            catch { }
                            string full = rel == null ? null : Net35.Combine(task, rel);
                            if (full == null || !File.Exists(full)) { Send(s, "ERROR NOT_FOUND"); continue; }
                            FileInfo fi = new FileInfo(full);
                            double mt = (fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            // An offset past the end is clamped to the length. For example, offset
                            // 5000 on a 3000-byte file gives start 3000 and no body bytes.
                            long start = Math.Min(offset, fi.Length);
                            Send(s, "FILE " + fi.Length.ToString(CultureInfo.InvariantCulture) + " " + start.ToString(CultureInfo.InvariantCulture) + " " + mt.ToString("R", CultureInfo.InvariantCulture));
                            SendFile(s, full, start);
                            Logger.Info("服务端发送文件: " + rel + " (offset=" + start + ")");
                        }
                        else if (cmd.StartsWith("DELETE "))
                        {
                            // Format "DELETE <b64 rel>". The path is removed by moving it to
                            // trash, never deleted outright.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null;
                            try { rel = Safe(Util.UnB64(cmd.Substring(7))); } catch { }
                            string full = rel == null ? null : Net35.Combine(task, rel);
                            if (full == null) { Send(s, "ERROR INVALID_PATH"); continue; }
                            if (!WriteAllowed(pushMode))
                            {
                                Logger.Warn("单向更新：拒绝客户端删除服务端文件: " + rel);
                                Send(s, "ERROR SERVER_READONLY");
                                continue;
                            }
                            lock (GetPathLock(task, rel))
                            {
                                // The tombstone type is chosen before removal. An existing file
                                // gets a plain tombstone; anything else, including a path that
                                // exists nowhere, gets a "D:" folder tombstone.
                                string tomb = File.Exists(full) ? rel : "D:" + rel;
                                // The tombstone is written before the file or folder is moved. If
                                // the move then fails, the tombstone and its deletion record are
                                // taken back so the two stay consistent.
                                if (!AddTomb(task, tomb)) { Send(s, "ERROR TOMBSTONE_IO"); continue; }
                                if (File.Exists(full))
                                {
                                    string moved;
                                    if (!MoveFileToTrash(full, out moved)) { UndoTomb(task, tomb); Send(s, "ERROR IO"); continue; }
                                    RemoveIndex(task, rel);
                                    Send(s, "OK");
                                }
                                else if (Directory.Exists(full))
                                {
                                    if (!DeleteToTrashDir(full)) { UndoTomb(task, tomb); Send(s, "ERROR IO"); continue; }
                                    RemoveIndexDir(task, rel);
                                    Send(s, "OK");
                                }
                                else
                                {
                                    // Nothing exists on disk, so the tombstone stays and only a
                                    // leftover index entry is removed.
                                    RemoveIndex(task, rel);
                                    Send(s, "OK");
                                }
                            }
                        }
                        else if (cmd == "TOMBS")
                        {
                            // Reply: count line, one Base64 key per line (a "D:" prefix marks a
                            // folder), then OK.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            List<string> tombs = GetTombs(task);
                            Send(s, tombs.Count.ToString());
                            foreach (string t in tombs) Send(s, Util.B64(t));
                            Send(s, "OK");
                        }
                        else if (cmd.StartsWith("BATCHB "))
                        {
                            // Exchange: "BATCHB n", then n lines "b64rel|hash|size|mtime". The
                            // server answers LINK, DATA or DEL for each item in order. The client
                            // then sends the bodies of the DATA items in the same order. The
                            // server finishes with "OKB done failed", the failed paths in Base64,
                            // and OK.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            int count = 0;
                            try { count = int.Parse(cmd.Substring(7), CultureInfo.InvariantCulture); } catch { }
                            // A batch must hold between 1 and 400 items.
                            if (count <= 0 || count > 400) { Send(s, "ERROR BAD_BATCH"); continue; }
                            List<string> rels = new List<string>();
                            List<string> hashes = new List<string>();
                            List<long> sizes = new List<long>();
                            List<double> mtimes = new List<double>();
                            bool bad = false;
                            for (int i = 0; i < count; i++)
                            {
                                string[] f = Read(s).Split('|');
                                if (f.Length != 4) { bad = true; break; }
                                string rel = null;
                                try { rel = Safe(Util.UnB64(f[0])); } catch { }
                                long size;
                                double mt;
                                long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out size);
                                double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out mt);
                                // Each item must have a safe path, a valid hash and a size no
                                // larger than the per-item cap; the first invalid line marks the
                                // whole batch bad.
                                if (rel == null || !IsValidHash(f[1]) || size < 0 || size > 8388608) { bad = true; break; }
                                rels.Add(rel);
                                hashes.Add(f[1].ToLowerInvariant());
                                sizes.Add(size);
                                mtimes.Add(mt);
                            }
                            if (bad) { Send(s, "ERROR BAD_BATCH"); continue; }
                            // The policy check comes after the item lines are read so they are not
                            // left in the stream.
                            if (!WriteAllowed(pushMode))
                            {
                                Logger.Warn("单向更新：拒绝客户端批量上传 " + count + " 个文件（未开启「允许客户端同步」或非主动推送）");
                                // Every item is answered DEL, so the client sends no bodies, and
                                // all items are reported failed. Example with 3 items: DEL ×3,
                                // "OKB 0 3", three paths, OK.
                                for (int i = 0; i < count; i++) Send(s, "DEL");
                                Send(s, "OKB 0 " + count.ToString(CultureInfo.InvariantCulture));
                                foreach (string rel in rels) Send(s, Util.B64(rel));
                                Send(s, "OK");
                                continue;
                            }
                            try
                            {
                                string objDir = Net35.Combine(root, ".objects");
                                if (!Directory.Exists(objDir)) Directory.CreateDirectory(objDir);
                            }
                            catch { Send(s, "ERROR IO"); continue; }
                            // 每项处理方式：0=LINK（对象已在库） 1=DATA（需接收） 2=DEL（已删除，拒收）
                            int[] action = new int[count];
                            // 新内容重新加入已删除路径时，发布后解除其删除（同 UPLOAD/DEDUP 的 reAdd）
                            bool[] reAdd = new bool[count];
                            // Phase one decides each item's action and sends the answers. Deletion
                            // checks hold the path lock only for the check, and reAdd[i] is kept
                            // for after publishing.
                            for (int i = 0; i < count; i++)
                            {
                                bool blocked;
                                lock (GetPathLock(task, rels[i]))
                                {
                                    blocked = DeletionBlocks(task, rels[i], mtimes[i], out reAdd[i]);
                                }
                                if (blocked) { action[i] = 2; Send(s, "DEL"); }
                                else
                                {
                                    // A LINK answer needs the object present, of the right size
                                    // and passing a full re-hash, the same test DedupUpload uses.
                                    string obj = ObjectsPath(hashes[i]);
                                    bool have;
                                    // The check may delete a damaged object, so it runs under the
                                    // object's lock like every other writer of it.
                                    lock (GetObjLock(hashes[i])) have = File.Exists(obj) && new FileInfo(obj).Length == sizes[i] && ObjectIntact(hashes[i]);
                                    action[i] = have ? 0 : 1;
                                    Send(s, have ? "LINK" : "DATA");
                                }
                            }
                            int done = 0;
                            List<string> failed = new List<string>();
                            byte[] buf = new byte[BufferSize];
                            // Phase two reads the DATA bodies in exactly the order their answers
                            // were sent. LINK and DEL items are skipped here because they have no
                            // body on the wire.
                            for (int i = 0; i < count; i++)
                            {
                                if (action[i] != 1) continue;
                                string hash = hashes[i];
                                string part = PartFile(hash);
                                string obj = ObjectsPath(hash);
                                bool received = false;
                                try
                                {
                                    lock (GetObjLock(hash))
                                    {
                                        // Always created fresh because batch items are never
                                        // resumed. The meta file is written for the same hash/size
                                        // pairing ResumeOffset checks.
                                        File.WriteAllText(PartMetaFile(hash), hash + "|" + sizes[i].ToString(CultureInfo.InvariantCulture));
                                        using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            long remain = sizes[i];
                                            while (remain > 0)
                                            {
                                                int want = (int)Math.Min(buf.Length, remain);
                                                int r = s.Read(buf, 0, want);
                                                if (r <= 0) throw new IOException("批量传输中断");
                                                fs.Write(buf, 0, r);
                                                remain -= r;
                                            }
                                        }
                                        // From here on the body has been fully read, so later
                                        // failures such as a hash mismatch or a failed copy mark
                                        // only this item as failed and the loop continues.
                                        received = true;
                                        if (!string.Equals(FileHash(part), hash, StringComparison.OrdinalIgnoreCase))
                                        {
                                            try { File.Delete(part); } catch { }
                                            failed.Add(rels[i]);
                                            continue;
                                        }
                                        if (File.Exists(obj)) File.Delete(obj);
                                        File.Move(part, obj);
                                        try { File.WriteAllText(ObjectOkFile(hash), "ok"); } catch { }
                                    }
                                    // The object lock is released before publishing, and the copy
                                    // into the tree runs under the path lock like every other
                                    // writer of that path.
                                    string target = Net35.Combine(task, rels[i]);
                                    lock (GetPathLock(task, rels[i]))
                                    {
                                        if (!LinkObject(obj, target)) { failed.Add(rels[i]); continue; }
                                        File.SetLastWriteTimeUtc(target, Util.FromUnix(mtimes[i]));
                                        UpdateIndex(task, rels[i], sizes[i], mtimes[i]);
                                        if (reAdd[i]) ReleaseDeletion(task, rels[i]);
                                    }
                                    done++;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("批量接收失败: " + rels[i], e);
                                    failed.Add(rels[i]);
                                    // An item whose body was not read whole would shift every
                                    // later body, so the connection ends here.
                                    if (!received) return;
                                }
                            }
                            // Phase three publishes the LINK items and adds the DEL items to the
                            // failed list. It runs after all bodies are consumed, so nothing is
                            // left unread in the stream.
                            for (int i = 0; i < count; i++)
                            {
                                if (action[i] == 2) failed.Add(rels[i]);
                                else if (action[i] == 0)
                                {
                                    try
                                    {
                                        string target = Net35.Combine(task, rels[i]);
                                        lock (GetPathLock(task, rels[i]))
                                        {
                                            if (!LinkObject(ObjectsPath(hashes[i]), target)) { failed.Add(rels[i]); continue; }
                                            File.SetLastWriteTimeUtc(target, Util.FromUnix(mtimes[i]));
                                            UpdateIndex(task, rels[i], sizes[i], mtimes[i]);
                                            if (reAdd[i]) ReleaseDeletion(task, rels[i]);
                                        }
                                        done++;
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("批量硬链接失败: " + rels[i], e);
                                        failed.Add(rels[i]);
                                    }
                                }
                            }
                            // done counts published items; failed lists refused, mismatched and
                            // unpublished paths, so done + failed equals the batch size whenever
                            // no exception ended the connection.
                            Send(s, "OKB " + done.ToString(CultureInfo.InvariantCulture) + " " + failed.Count.ToString(CultureInfo.InvariantCulture));
                            foreach (string rel in failed) Send(s, Util.B64(rel));
                            Send(s, "OK");
                            Logger.Info("批量接收完成: 成功 " + done + " / 未成功 " + failed.Count + "（本批 " + count + " 个）");
                        }
                        else if (cmd == "RULES")
                        {
                            // Reply: count line, one rule per line, then OK; needs no USE.
                            string[] rules = GetRules();
                            Send(s, rules.Length.ToString(CultureInfo.InvariantCulture));
                            foreach (string rule in rules) Send(s, rule);
                            Send(s, "OK");
                        }
                        else if (cmd.StartsWith("LISTV "))
                        {
                            // Format "LISTV <known>", where known is the version the client last
                            // saw. The reply is "UNCHANGED v", "DELTA v n" with n change lines, or
                            // "FULL v n" with n listing lines, each list followed by OK.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            long known = -1;
                            try { known = long.Parse(cmd.Substring(6).Trim(), CultureInfo.InvariantCulture); } catch { }
                            long ver;
                            List<Tuple<long, string, long, double, bool>> log;
                            lock (indexLock)
                            {
                                indexVer.TryGetValue(task, out ver);
                                changeLog.TryGetValue(task, out log);
                            }
                            // known stays -1 when it fails to parse, and 0 is the version of a
                            // task not scanned yet, so neither yields UNCHANGED.
                            if (known > 0 && known == ver)
                            {
                                Send(s, "UNCHANGED " + ver.ToString(CultureInfo.InvariantCulture));
                                continue;
                            }
                            List<Tuple<long, string, long, double, bool>> delta = null;
                            lock (indexLock)
                            {
                                bool truncated = changeLogTruncated.ContainsKey(task) && changeLogTruncated[task];
                                // A delta is possible only when the log has not been truncated and
                                // its first record is no later than known + 1, meaning no record
                                // after known has been dropped. Example: known 500 with a log of
                                // 501–503 gives "DELTA 503 3"; a log starting at 505 gives FULL.
                                if (known > 0 && log != null && log.Count > 0 && !truncated && log[0].Item1 <= known + 1)
                                {
                                    delta = new List<Tuple<long, string, long, double, bool>>();
                                    foreach (Tuple<long, string, long, double, bool> rec in log)
                                        if (rec.Item1 > known) delta.Add(rec);
                                }
                            }
                            if (delta != null)
                            {
                                Send(s, "DELTA " + ver.ToString(CultureInfo.InvariantCulture) + " " + delta.Count.ToString(CultureInfo.InvariantCulture));
                                // Change lines are "F:" for an added or changed file and "D:" for
                                // a removed one, then Base64 path, size and mtime; removals carry
                                // 0 and 0.
                                foreach (Tuple<long, string, long, double, bool> rec in delta)
                                    Send(s, (rec.Item5 ? "D:" : "F:") + Util.B64(rec.Item2) + "|" + rec.Item3.ToString(CultureInfo.InvariantCulture) + "|" + rec.Item4.ToString("R", CultureInfo.InvariantCulture));
                                Send(s, "OK");
                            }
                            else
                            {
                                string[] entries;
                                lock (indexLock)
                                {
                                    // The listing, the log clear and the version are taken under
                                    // one lock, so no upload can fall between them. After a full
                                    // listing the log is emptied and the truncation flag cleared.
                                    // Later LISTV calls that quote this version can then get
                                    // deltas from the records appended after it.
                                    entries = GetList(task);
                                    // GetList re-takes indexLock, which the same thread already
                                    // holds, and it may rescan and bump the version before it is
                                    // read below.
                                    if (changeLog.ContainsKey(task)) changeLog[task].Clear();
                                    changeLogTruncated[task] = false;
                                    indexVer.TryGetValue(task, out ver);
                                }
                                Send(s, "FULL " + ver.ToString(CultureInfo.InvariantCulture) + " " + entries.Length.ToString(CultureInfo.InvariantCulture));
                                foreach (string entry in entries) Send(s, entry);
                                Send(s, "OK");
                            }
                        }
                        else if (cmd == "VER")
                        {
                            // Reports the current index version without any listing, 0 for a task
                            // never scanned.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            Send(s, "VER " + IndexVersion(task).ToString(CultureInfo.InvariantCulture));
                        }
                        else if (cmd.StartsWith("SEQ "))
                        {
                            // Format "SEQ <timestamp>". A value that fails to parse becomes 0,
                            // which cannot overwrite a real cycle time; before USE the cycle
                            // counts for the whole store.
                            double ts = 0;
                            try { ts = double.Parse(cmd.Substring(4), CultureInfo.InvariantCulture); } catch { }
                            RegisterClientSeq(machine, task, ts);
                            Send(s, "OK");
                        }
                        else if (cmd.StartsWith("TOMBS2 "))
                        {
                            // Format "TOMBS2 <since>". Only keys with a time strictly greater than
                            // since are sent, each as "Base64(key)|time"; a value that fails to
                            // parse sends everything.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            double since = 0;
                            try { since = double.Parse(cmd.Substring(7), CultureInfo.InvariantCulture); } catch { }
                            Dictionary<string, double> map = GetTombMap(task);
                            List<KeyValuePair<string, double>> newer = new List<KeyValuePair<string, double>>();
                            foreach (KeyValuePair<string, double> kv in map)
                                if (kv.Value > since) newer.Add(kv);
                            Send(s, newer.Count.ToString());
                            foreach (KeyValuePair<string, double> kv in newer)
                                Send(s, Util.B64(kv.Key) + "|" + kv.Value.ToString("R", CultureInfo.InvariantCulture));
                            Send(s, "OK");
                        }
                        else if (cmd == "QUIT")
                        {
                            // Leaving the loop disposes the stream and client through the using
                            // blocks.
                            break;
                        }
                        else
                        {
                            // Unknown commands are answered and the connection stays open.
                            Send(s, "ERROR UNKNOWN");
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Logger.Error("服务端处理异常", e); }
        }

        private void Listen()
        {
            try
            {
                // Listens on every local interface at the configured port.
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                status("服务运行中，监听端口 " + port);
                Logger.Info("服务端启动，端口 " + port + "，根目录 " + root);
                while (running)
                {
                    try
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        // Each connection gets its own background thread, so open clients do not
                        // keep the process alive after the main thread ends.
                        new Thread(() => Handle(c)) { IsBackground = true }.Start();
                    }
                    catch (SocketException)
                    {
                        // Stop calls listener.Stop, which makes AcceptTcpClient throw. With
                        // running already false the loop ends quietly; while still running the
                        // error propagates and is reported as a start failure.
                        if (running) throw;
                    }
                }
            }
            catch (Exception e)
            {
                status("启动失败：" + e.Message);
                Logger.Error("服务端启动失败", e);
            }
            finally
            {
                try { if (listener != null) listener.Stop(); } catch { }
            }
        }

        // 服务端上刚被删除的路径在 recentDeletions 中停留 RecentDeleteSeconds 秒，
        // 期间客户端对该路径（及其下）不比删除新的上传一律拒收，防止旧状态把删除复活。
        private const int RecentDeleteSeconds = 120;
        /// <summary>
        /// Guards recentDeletions, which the patrol thread writes and upload handlers read inside
        /// DeletionBlocks.
        /// </summary>
        private readonly object recentLock = new object();
        /// <summary>
        /// Full path to the Unix time at which a watcher-reported deletion was confirmed;
        /// DeletionBlocks refuses older uploads under these paths.
        /// </summary>
        private readonly Dictionary<string, double> recentDeletions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // 目录监听收到的删除事件：完整路径 → 事件时间；稳定 1.5 秒后确认
        private readonly object pendLock = new object();
        /// <summary>
        /// Full path to the event time of a watcher Deleted event, waiting for
        /// ProcessPendingDeletes to confirm that the path is still gone.
        /// </summary>
        private readonly Dictionary<string, double> pendingDelete = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // ------------------ 删除巡检 ------------------
        // 删除广播必须及时：监听主力发现消失，定时巡检（兜底）每 PatrolIntervalSeconds 秒做一轮。
        private const int PatrolIntervalSeconds = 120;
        /// <summary>
        /// Null when the root did not exist at start or setup failed; the patrol loop then works on
        /// its timer alone.
        /// </summary>
        private System.IO.FileSystemWatcher srvWatcher;
        /// <summary>
        /// Set from watcher threads and cleared by the patrol loop; volatile so the patrol thread
        /// sees each set.
        /// </summary>
        private volatile bool rescanPending = false;
        private Thread patrolThread;
        /// <summary>
        /// Watches only file and folder names, and handles only Deleted, Renamed and Error, so
        /// content edits and new files do not wake the patrol. The internal buffer is enlarged, and
        /// an Error event such as a buffer overflow still forces a rescan.
        /// </summary>
        private void SetupWatcher()
        {
            try
            {
                if (!System.IO.Directory.Exists(root)) return;
                srvWatcher = new FileSystemWatcher(root);
                srvWatcher.IncludeSubdirectories = true;
                srvWatcher.InternalBufferSize = 65536;
                srvWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
                srvWatcher.Deleted += OnSrvDeleted;
                srvWatcher.Renamed += OnSrvRenamed;
                srvWatcher.Error += OnSrvError;
                srvWatcher.EnableRaisingEvents = true;
                Logger.Info("服务端目录监听已启动（手动删除将被快速发现并广播给所有客户端）");
            }
            catch (Exception e) { Logger.Warn("服务端目录监听启动失败，降级为定时巡检: " + e.Message); }
        }
        /// <summary>
        /// Runs on a watcher thread. It always requests a rescan, and records a deletion candidate
        /// only for paths the sync would carry.
        /// </summary>
        private void OnSrvDeleted(object sender, FileSystemEventArgs e)
        {
            rescanPending = true;
            try
            {
                if (IsSyncablePath(e.FullPath))
                {
                    string fp = Path.GetFullPath(e.FullPath);
                    lock (pendLock) pendingDelete[fp] = Util.Unix(DateTime.UtcNow);
                }
            }
            catch { }
        }
        /// <summary>
        /// Renames and watcher errors only request a rescan; TombScan then finds whatever vanished.
        /// </summary>
        private void OnSrvRenamed(object sender, RenamedEventArgs e) { rescanPending = true; }
        private void OnSrvError(object sender, ErrorEventArgs e) { rescanPending = true; }
        /// <summary>
        /// Excludes hidden and Office lock names, anything Skip rejects, and paths inside .objects,
        /// .backup_trash or .backup_conflict. The test runs on a lowercased copy, so it ignores
        /// case. Example: "C:\data\T\.backup_trash\a.txt.123" returns false.
        /// </summary>
        private static bool IsSyncablePath(string full)
        {
            try
            {
                if (string.IsNullOrEmpty(full)) return false;
                string name = Path.GetFileName(full);
                if (name.StartsWith(".") || name.StartsWith("~$")) return false;
                if (Skip(full)) return false;
                string low = full.Replace(Path.DirectorySeparatorChar, '\\').ToLowerInvariant();
                if (low.IndexOf("\\.objects\\", StringComparison.Ordinal) >= 0) return false;
                if (low.IndexOf("\\.backup_trash\\", StringComparison.Ordinal) >= 0) return false;
                if (low.IndexOf("\\.backup_conflict\\", StringComparison.Ordinal) >= 0) return false;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Events at least 1.5 seconds old are taken out of pendingDelete. Paths that exist again,
        /// as when a program deletes and recreates a file while saving, are dropped. The rest enter
        /// recentDeletions stamped with the processing time. Entries older than 120 seconds are
        /// then removed. Example: confirmed at t=102, it blocks uploads until t=222.
        /// </summary>
        private void ProcessPendingDeletes()
        {
            try
            {
                double now = Util.Unix(DateTime.UtcNow);
                List<KeyValuePair<string, double>> due = new List<KeyValuePair<string, double>>();
                lock (pendLock)
                {
                    foreach (KeyValuePair<string, double> kv in pendingDelete)
                        if (now - kv.Value >= 1.5) due.Add(kv);
                    foreach (KeyValuePair<string, double> kv in due)
                        pendingDelete.Remove(kv.Key);
                }
                foreach (KeyValuePair<string, double> kv in due)
                {
                    try
                    {
                        if (System.IO.File.Exists(kv.Key) || System.IO.Directory.Exists(kv.Key)) continue; // 已恢复
                    }
                    catch { continue; }
                    lock (recentLock)
                        recentDeletions[kv.Key] = now;
                    Logger.Info("检测到删除（权威删除意图，期间拒绝客户端回传）: " + kv.Key);
                }
                lock (recentLock)
                {
                    List<string> stale = new List<string>();
                    foreach (KeyValuePair<string, double> kv in recentDeletions)
                        if (now - kv.Value > RecentDeleteSeconds) stale.Add(kv.Key);
                    foreach (string k in stale) recentDeletions.Remove(k);
                }
            }
            catch { }
        }
        /// <summary>
        /// After a watcher event it waits about 2 seconds in 100 ms steps to let a burst settle,
        /// confirms pending deletions, and runs one patrol. Otherwise it sleeps up to 120
        /// one-second steps, confirming deletions each second and breaking early on a new event,
        /// then patrols. The 100 ms and 1 s steps let Stop end the loop quickly.
        /// </summary>
        private void PatrolLoop()
        {
            while (running)
            {
                try
                {
                    if (rescanPending)
                    {
                        for (int i = 0; i < 20 && running; i++) System.Threading.Thread.Sleep(100);
                        ProcessPendingDeletes();
                        rescanPending = false;
                        if (running) { try { PatrolOnce(); } catch { } }
                        continue;
                    }
                    for (int i = 0; i < PatrolIntervalSeconds && running; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        ProcessPendingDeletes();
                        if (rescanPending) break;
                    }
                    if (!running) break;
                    rescanPending = false;
                    PatrolOnce();
                }
                catch { }
            }
        }
        /// <summary>
        /// Forces a rescan of every non-dot top-level folder, which also runs TombScan for each.
        /// The whole-tree index is rescanned only if some client has already used it, so its
        /// version keeps advancing.
        /// </summary>
        private void PatrolOnce()
        {
            try
            {
                if (!Directory.Exists(root)) return;
                string[] taskDirs = Directory.GetDirectories(root);
                foreach (string t in taskDirs)
                {
                    if (!running) return;
                    if (!Path.GetFileName(t).StartsWith(".")) GetList(t, true); // 以点开头的内部目录不参与巡检
                }
                // 整端索引有客户端用过时也一并刷新，否则其版本不再变化，整端客户端收不到新增与修改
                string whole = TaskRoot("<ROOT>");
                lock (indexLock) if (running && fileIndex.ContainsKey(whole)) GetList(whole, true);
            }
            catch { }
        }

        // 定位第 index 条有效记录（编号与 LoadDeletions 中有效行序一致），撤销该记录并移除对应墓碑
        public bool UndoDeletionAt(int index)
        {
            // index counts only lines with at least three fields, matching the order LoadDeletions
            // returns. The record is removed under deletionLock, and then its tombstone is removed
            // under tombLock.
            try
            {
                string[] f;
                lock (deletionLock)
                {
                    string path = Net35.Combine(root, DeletionsFile);
                    if (!File.Exists(path)) return false;
                    List<string> lines = new List<string>(File.ReadAllLines(path));
                    int eff = 0, target = -1;
                    for (int i = 0; i < lines.Count; i++) { if (lines[i].Split('|').Length >= 3) { if (eff == index) { target = i; break; } eff++; } }
                    if (target < 0) return false;
                    f = lines[target].Split('|');
                    lines.RemoveAt(target);
                    Net35.WriteAllLines(path, lines);
                }
                // 仅移除撤销条目对应的这一条墓碑，不动整体墓碑
                try
                {
                    // Rejoins fields from index 2 so a path containing '|' is restored. Example:
                    // "Docs\a\b.txt" maps to task Docs with key "a\b.txt"; "Docs\" maps to key "",
                    // which removes the whole-task "D:" tombstone; a path without a backslash is
                    // treated as a whole-tree key.
                    string relKey = f.Length > 3 ? Net35.Join("|", f, 2, f.Length - 2) : f[2];
                    int bs = relKey.IndexOf('\\');
                    string defTask = bs > 0 ? TaskRoot(relKey.Substring(0, bs)) : Path.GetFullPath(root);
                    string key = bs > 0 ? relKey.Substring(bs + 1).TrimEnd('\\', '/') : relKey.TrimEnd('\\', '/');
                    if (defTask != null)
                    {
                        lock (tombLock)
                        {
                            Dictionary<string, double> tombs = LoadTombs(defTask);
                            bool removed = tombs.Remove(key);
                            if (tombs.Remove("D:" + key)) removed = true;
                            if (removed) SaveTombs(defTask, tombs);
                        }
                    }
                }
                catch { }
                Logger.Info("撤销删除记录: " + (f.Length >= 3 ? f[2] : ""));
                return true;
            }
            catch { return false; }
        }

        // 删除目录时一并摘除其下的索引项
        private void RemoveIndexDir(string task, string rel)
        {
            // An empty rel removes every entry of the task. Otherwise the match is by prefix rel +
            // "\", so rel "a" removes "a\x.txt" but not "ab.txt". Each removed entry gets its own
            // deleted record in the change log.
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> idx;
                if (fileIndex.TryGetValue(task, out idx))
                {
                    string pfx = string.IsNullOrEmpty(rel) ? "" : rel + "\\";
                    List<string> stale = new List<string>();
                    foreach (string k in idx.Keys) if (string.IsNullOrEmpty(pfx) || k.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)) stale.Add(k);
                    foreach (string k in stale) { idx.Remove(k); LogChange(task, k, 0, 0, true); }
                    return;
                }
            }
        }

        /// <summary>
        /// A second call while running does nothing. running is set before any thread starts so
        /// their loops do not exit at once, and the legacy migration runs before the first
        /// connection so records are in place. Watcher setup failures are tolerated because the
        /// patrol thread still rescans on its timer.
        /// </summary>
        public void Start()
        {
            if (running) return;
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            running = true;
            try { MigrateLegacyTombs(); } catch (Exception ex) { Logger.Error("迁移旧墓碑失败", ex); }
            listenThread = new Thread(Listen) { IsBackground = true };
            listenThread.Start();
            try { SetupWatcher(); } catch { }
            patrolThread = new Thread(PatrolLoop) { IsBackground = true };
            patrolThread.Start();
            Logger.Info("删除巡检已启动（监听即时触发 + 每 " + PatrolIntervalSeconds + " 秒兜底，用于发现手动删除并广播客户端）");
        }

        // 判定 rel(相对 task 根的路径) 是否落在某条删除记录作用范围内，且该内容比删除更陈旧 → 拒绝复活
        // 依据：删除记录的时间；上传内容的 mtime 不晚于删除时间（容差 2 秒）即拒绝
        private bool DeletionBlocks(string task, string rel, double contentMtime, out bool matched)
        {
            // Checks every deletion record in scope regardless of age, then the watcher's recent
            // deletions. A match sets matched, and the upload is refused if its mtime is no later
            // than the deletion time plus 2 seconds. Example: a deletion at 1000 blocks mtime
            // 1001.5 but lets mtime 1003 through with matched true, so the caller later releases
            // the deletion. Any exception lets the upload through.
            matched = false;
            try
            {
                bool whole = IsWholeTree(task);
                string taskName = Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                foreach (string[] f in LoadDeletions())
                {
                    DateTime t;
                    if (f.Length < 3 || !DateTime.TryParse(f[0], out t)) continue;
                    double rm = Util.Unix(t);
                    string rtask = f[2]; // 记录的任务上下文
                    string relUnder;
                    if (whole) relUnder = rtask;
                    else
                    {
                        if (!rtask.StartsWith(taskName, StringComparison.OrdinalIgnoreCase)) continue;
                        relUnder = rtask.Substring(taskName.Length);
                    }
                    if (f[1] == "D")
                    {
                        // 目录记录覆盖其下整棵树（relUnder 为空即整个任务）
                        string p = (relUnder ?? "").TrimEnd('\\', '/');
                        // A folder record covers the folder itself and everything beneath it, and
                        // an empty folder path covers the whole task.
                        if (!(string.IsNullOrEmpty(p) || string.Equals(rel, p, StringComparison.OrdinalIgnoreCase) || rel.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))) continue;
                        matched = true;
                        if (contentMtime <= rm + 2) return true;
                    }
                    else
                    {
                        if (!string.Equals(rel, relUnder, StringComparison.OrdinalIgnoreCase)) continue;
                        matched = true;
                        if (contentMtime <= rm + 2) return true;
                    }
                }
                // 服务端刚发生的删除（recentDeletions）同样拦截
                string usr = Net35.Combine(task, rel);
                lock (recentLock)
                {
                    foreach (KeyValuePair<string, double> kv in recentDeletions)
                    {
                        if (string.Equals(usr, kv.Key, StringComparison.OrdinalIgnoreCase) || usr.StartsWith(kv.Key + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            if (contentMtime <= kv.Value + 2) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Exposes the configured root string unchanged.
        /// </summary>
        public string RootPath { get { return root; } }
        public bool IsRunning { get { return running; } }

        // 管理界面：列出 rel 下的目录与文件（D:/F: 前缀，跳过以点开头的内部条目）
        public List<string> ListEntries(string rel)
        {
            // rel is relative to the root, as the management view uses it. An unsafe rel falls
            // back to the root listing. Folders come first as "D:path" and then files as "F:path",
            // and names starting with '.' are hidden.
            List<string> r = new List<string>();
            try
            {
                string dir = string.IsNullOrEmpty(rel) ? root : Net35.Combine(root, Safe(rel) ?? "");
                if (!Directory.Exists(dir)) return r;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    string n = Path.GetFileName(d);
                    if (!n.StartsWith(".")) r.Add("D:" + (string.IsNullOrEmpty(rel) ? n : rel + "\\" + n));
                }
                foreach (string f in Directory.GetFiles(dir))
                {
                    string n = Path.GetFileName(f);
                    if (!n.StartsWith(".")) r.Add("F:" + (string.IsNullOrEmpty(rel) ? n : rel + "\\" + n));
                }
            }
            catch { }
            return r;
        }
        /// <summary>
        /// The first path segment names the task and the rest is the path inside it. Example:
        /// "Docs\a\b.txt" gives task folder root\Docs and inner path "a\b.txt". Unlike DELETE, the
        /// move happens before the tombstone is written, and a missing path changes nothing.
        /// </summary>
        public void DeleteEntry(string rel, bool isDir)
        {
            string p = Safe(rel);
            if (p == null) return;
            string task = p.IndexOf('\\') < 0 ? p : p.Substring(0, p.IndexOf('\\'));
            string tr = TaskRoot(task);
            if (tr == null) return;
            string relIn = p.IndexOf('\\') < 0 ? "" : p.Substring(p.IndexOf('\\') + 1);
            string abs = relIn.Length == 0 ? tr : Net35.Combine(tr, relIn);
            // 整个任务目录：移入回收站并记目录墓碑
            // A move that fails throws, so no tombstone is written and the dialog counts no deletion.
            // The task's own tombstone file has gone with the folder, so the task is recorded as
            // deleted in the root's deletion records alone, which GetTombMap and USE read.
            if (relIn.Length == 0) { if (Directory.Exists(abs)) { if (!DeleteToTrashDir(abs)) throw new IOException("移入回收站失败: " + p); RemoveIndexDir(tr, ""); LogDeletion("D:", tr); Logger.Info("删除管理界面删除整个任务目录: " + task); } return; }
            if (isDir) { if (Directory.Exists(abs)) { if (!DeleteToTrashDir(abs)) throw new IOException("移入回收站失败: " + p); RemoveIndexDir(tr, relIn); AddTomb(tr, "D:" + relIn); Logger.Info("删除管理界面删除目录: " + p); } return; }
            if (File.Exists(abs)) { if (!DeleteToTrash(abs)) throw new IOException("移入回收站失败: " + p); RemoveIndex(tr, relIn); AddTomb(tr, relIn); Logger.Info("删除管理界面删除文件: " + p); }
        }
        // 管理界面手工补记（真正的"补漏"）：只写入删除墓碑 + 删除记录，不碰文件系统
        // 相对路径，正斜杠或反斜杠均可；仅填任务名/第一层路径或留空 = 任务目录级别；任务旁文件请写成 task\文件名。
        // 客户端会在下一轮收到墓碑并删除本地文件；误补请到撤销菜单恢复。
        public void AddManualDeletion(string rel, bool isDir)
        {
            // Writes a tombstone and record without touching any file, so clients delete their
            // copies at their next tombstone pull. Example: "Docs" with isDir gives the whole-task
            // "D:" tombstone, and "Docs/a.txt" as a file gives "a.txt". A file entry naming only a
            // task is refused because it has no inner path.
            string p = Safe(rel);
            if (p == null) return;
            string task = p.IndexOf('\\') < 0 ? p : p.Substring(0, p.IndexOf('\\'));
            string tr = TaskRoot(task);
            if (tr == null) return;
            string relIn = p.IndexOf('\\') < 0 ? "" : p.Substring(p.IndexOf('\\') + 1);
            if (string.IsNullOrEmpty(relIn) && !isDir) { Logger.Warn("手动补记拒绝操作：文件补记必须填写任务目录内的相对路径。"); return; }
            AddTomb(tr, string.IsNullOrEmpty(relIn) ? "D:" : (isDir ? "D:" + relIn : relIn));
            Logger.Info("手动补记删除: " + (string.IsNullOrEmpty(relIn) ? "整个任务目录 " : (isDir ? "目录 " : "文件 ")) + p);
        }

        /// <summary>
        /// Clears running first so the accept, patrol and command loops stop at their next check.
        /// It then disposes the watcher and stops the listener, which unblocks AcceptTcpClient.
        /// Threads are not joined, and a connection blocked in Read ends only when its client sends
        /// or its timeout expires.
        /// </summary>
        public void Stop()
        {
            running = false;
            try { if (srvWatcher != null) { srvWatcher.EnableRaisingEvents = false; srvWatcher.Dispose(); srvWatcher = null; } } catch { }
            try { if (listener != null) listener.Stop(); } catch { }
            status("服务已停止");
            Logger.Info("服务端已停止");
        }
    }
}
