/*
 * Supplies the shared pieces of a backup tool: about-box text resolved from a cached bootstrap
 * JSON next to the executable, an about dialog, load/save of the client and server key=value
 * settings files, and a per-folder record of sync state. AppTitle reads its cache file lazily,
 * once, the first time any of its public properties is read, and serves the stored strings after
 * that. The Config loaders first fill every out value with a default and then override it from
 * matching lines, while the savers write back the same keys with the secret passed through
 * Util.EncryptSecret. StateDB loads its file in the constructor, changes an in-memory dictionary
 * through methods that share one lock, and writes it back only when Save is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ShortcutToolkit.Controls;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// Holds the about-box strings: built-in defaults, replaced field by field with values from the
    /// "about" object of the cache file on first access.
    /// </summary>
    internal static class AppTitle
    {
        private static readonly object SyncRoot = new object();

        public const string DefaultVersion = "1.1";
        public const string DefaultWebsite = "www.privenia.com";
        public const string DefaultContact = "QQ: 10000000";
        public const string ToolName = "备份工具";

        private static string _version, _website, _title, _content, _copyright, _contact;
        /// <summary>
        /// Volatile so that the unlocked first check in ResolveOnce sees the flag written inside
        /// the lock.
        /// </summary>
        private static volatile bool _resolved;

        /// <summary>
        /// Returns the input unchanged when Net35.IsWhite is true for it. Otherwise it returns the
        /// trimmed value with the listed domains rewritten to the default site's domain.
        /// </summary>
        public static string SanitizeDomain(string value)
        {
            if (Net35.IsWhite(value)) return value;
            string v = value.Trim();
            // Values containing either of these two subdomain hosts are returned trimmed, before
            // any rewriting, so they keep their own domain.
            if (v.IndexOf("gj.drareren.com", StringComparison.OrdinalIgnoreCase) >= 0) return v;
            if (v.IndexOf("gj.meldabex.com", StringComparison.OrdinalIgnoreCase) >= 0) return v;
            // Matching is case-insensitive, so a mixed-case spelling is rewritten as well. A value
            // containing none of the listed domains comes back only trimmed.
            v = ReplaceIgnoreCase(v, "www.drareren.com", "www.privenia.com");
            v = ReplaceIgnoreCase(v, "www.meldabex.com", "www.privenia.com");
            v = ReplaceIgnoreCase(v, "drareren.com", "privenia.com");
            v = ReplaceIgnoreCase(v, "meldabex.com", "privenia.com");
            return v;
        }

        /// <summary>
        /// Rescans from the start after every replacement until no match remains. newValue must not
        /// contain oldValue, or the loop never ends.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            while (true)
            {
                int idx = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                input = input.Remove(idx, oldValue.Length).Insert(idx, newValue);
            }
            return input;
        }

        private static string CachePath
        {
            get { return Net35.Combine(Application.StartupPath, "online-bootstrap.json"); }
        }

        /// <summary>
        /// Returns the text from the "about" key through its matching closing brace, or "" when the
        /// key is missing or its braces never balance. For example, {"about":{"a":{"b":1}},"x":2}
        /// gives "about":{"a":{"b":1}}.
        /// </summary>
        private static string ExtractAboutObject(string json)
        {
            Match m = Regex.Match(json, "\"about\"\\s*:\\s*\\{", RegexOptions.Singleline);
            if (!m.Success) return "";
            int depth = 1;
            int start = m.Index + m.Length;
            int i = start;
            // depth starts at 1 for the brace already matched. Each '{' raises it and each '}'
            // lowers it, and the loop stops one character past the brace that brings it to 0.
            // Braces inside string values are counted too.
            for (; i < json.Length && depth > 0; i++)
            {
                if (json[i] == '{') depth++;
                else if (json[i] == '}') depth--;
            }
            if (depth != 0) return "";
            // i is already one past the closing brace, so the substring ends with that brace.
            return json.Substring(m.Index, i - m.Index);
        }

        /// <summary>
        /// This uses double-checked locking. _resolved is set only once every value is in place,
        /// so no other thread reads them unset; a failed read is never retried and the defaults
        /// stay in place.
        /// </summary>
        private static void ResolveOnce()
        {
            if (_resolved) return;
            lock (SyncRoot)
            {
                if (_resolved) return;
                // Defaults that are published when the cache file is absent, unreadable or lacks a
                // field.
                string v = DefaultVersion, w = DefaultWebsite, t = "备份工具 · 快捷工具包", c = "";
                string cr = "赤月网络 www.privenia.com";
                string qq = DefaultContact;
                try
                {
                    if (File.Exists(CachePath))
                    {
                        string json = File.ReadAllText(CachePath, Encoding.UTF8);
                        string about = ExtractAboutObject(json);
                        if (!string.IsNullOrEmpty(about))
                        {
                            // Each pattern captures a non-empty run up to the next double quote,
                            // so an empty string value gives no capture.
                            string title = JsonHelper.Match(about, "\"title\"\\s*:\\s*\"([^\"]+)\"");
                            string version = JsonHelper.Match(about, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                            string content = JsonHelper.Match(about, "\"content\"\\s*:\\s*\"([^\"]+)\"");
                            string copyright = JsonHelper.Match(about, "\"copyright\"\\s*:\\s*\"([^\"]+)\"");
                            string site = JsonHelper.Match(about, "\"website\"\\s*:\\s*\"([^\"]+)\"");
                            string contact = JsonHelper.Match(about, "\"contact\"\\s*:\\s*\"([^\"]+)\"");
                            if (!Net35.IsWhite(title)) t = title;
                            if (!Net35.IsWhite(version))
                            {
                                // Drops a leading v or V and keeps the first two dot-separated
                                // parts. "v2.3.1" gives "2.3", and "5" stays "5".
                                string s = version.Trim().TrimStart('v', 'V');
                                if (s.Length > 0)
                                {
                                    string[] parts = s.Split('.');
                                    v = parts.Length >= 2 ? parts[0] + "." + parts[1] : s;
                                }
                            }
                            if (!Net35.IsWhite(content)) c = content;
                            if (!Net35.IsWhite(copyright))
                            {
                                string sanCopyright = SanitizeDomain(copyright);
                                if (!Net35.IsWhite(sanCopyright)) cr = sanCopyright;
                            }
                            if (!Net35.IsWhite(site))
                            {
                                string sanSite = SanitizeDomain(site);
                                if (!Net35.IsWhite(sanSite)) w = sanSite;
                            }
                            if (!Net35.IsWhite(contact))
                            {
                                string sanContact = SanitizeDomain(contact);
                                if (!Net35.IsWhite(sanContact)) qq = sanContact;
                            }
                        }
                    }
                }
                catch { }
                // Any exception while reading or parsing the cache is swallowed above, so whatever
                // v, w, t, c, cr and qq hold at that point is published and never re-read.
                _version = v;
                _website = w;
                _title = t;
                _content = c;
                _copyright = cr;
                _contact = qq;
                _resolved = true;
            }
        }

        public static string Version { get { ResolveOnce(); return _version; } }
        public static string Website { get { ResolveOnce(); return _website; } }
        public static string Title { get { ResolveOnce(); return _title; } }
        public static string Content { get { ResolveOnce(); return _content; } }
        public static string Copyright { get { ResolveOnce(); return _copyright; } }
        public static string Contact { get { ResolveOnce(); return _contact; } }

        public static string Header(string toolName)
        {
            return toolName + " v" + Version + " 官网:" + Website;
        }
    }

    /// <summary>
    /// Shows the modal about box, mixing fixed text with the contact value resolved by AppTitle.
    /// </summary>
    internal static class AboutDialog
    {
        public static void Show(Form owner, Color accent, string mode)
        {
            // The version shown here comes from the assembly that defines ClientForm, not from
            // AppTitle.Version, so it can differ from the version in Header.
            string version = typeof(ClientForm).Assembly.GetName().Version.ToString();
            string tip = "提供文件备份、目录同步及版本恢复功能，支持客户端与服务端协同运行。\r\n" +
                "1. 本软件仅供合法用途，禁止用于任何违反法律法规的活动。\r\n" +
                "2. 使用本软件即表示您同意自行承担所有风险，开发者不承担\r\n" +
                "   因使用本软件产生的任何直接或间接损失。\r\n" +
                "3. 文件同步功能会覆盖旧文件，请确保重要数据已备份。\r\n" +
                "4. 本软件版权归赤月网络科技有限公司所有。";
            // The title gets " · mode" only when mode is non-empty. The using block disposes the
            // form once ShowDialog returns.
            using (OfficialAboutForm aboutForm = new OfficialAboutForm(
                "备份工具" + (string.IsNullOrEmpty(mode) ? "" : " · " + mode),
                version,
                "赤月网络科技有限公司",
                "https://www.dalmedor.com/",
                AppTitle.Contact,
                tip,
                null))
            {
                aboutForm.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Reads and writes BackupClient.ini and BackupServer.ini in the startup folder as plain
    /// key=value lines.
    /// </summary>
    internal static class Config
    {
        private static string ClientFile
        {
            get { return Net35.Combine(Application.StartupPath, "BackupClient.ini"); }
        }

        /// <summary>
        /// Every out value gets its default before the file is opened, so a missing file, a missing
        /// key or an exception still leaves every output set.
        /// </summary>
        public static void LoadClient(out string ip, out int port, out string secret, out int interval,
            out bool startup, out bool deleteSync, out int concurrency, out List<SyncTask> tasks)
        {
            ip = "127.0.0.1";
            port = 8877;
            secret = "privenia.com";
            interval = 30;
            startup = false;
            deleteSync = false;
            concurrency = 3;
            tasks = new List<SyncTask>();
            try
            {
                if (!File.Exists(ClientFile)) return;
                string[] lines = File.ReadAllLines(ClientFile, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Splitting at the first '=' lets values contain '='. Keys are compared
                    // exactly, with no trimming, so "Port = 1" matches nothing. A later duplicate
                    // key overwrites an earlier one, except Task, which appends.
                    int idx = line.IndexOf('=');
                    if (idx < 0) continue;
                    string key = line.Substring(0, idx);
                    string val = line.Substring(idx + 1);
                    // A non-numeric Port, Interval or Concurrency keeps its default. Startup and
                    // DeleteSync are true only for exactly "1".
                    if (key == "ServerIp") ip = val;
                    else if (key == "Port") { int n; if (int.TryParse(val, out n)) port = n; }
                    else if (key == "Secret")
                    {
                        // 保存时会加密，这里读取前先解密；兼容旧版明文配置。
                        string s = Util.DecryptSecret(val);
                        if (!Net35.IsWhite(s)) secret = s;
                    }
                    else if (key == "Interval") { int n; if (int.TryParse(val, out n)) interval = n; }
                    else if (key == "Startup") startup = (val == "1");
                    else if (key == "DeleteSync") deleteSync = (val == "1");
                    else if (key == "Concurrency") { int n; if (int.TryParse(val, out n)) concurrency = n; }
                    else if (key == "Task")
                    {
                        // A task line needs exactly one '|'. A path containing '|' splits into
                        // more parts and is skipped with a warning.
                        string[] p = val.Split('|');
                        // 加载时校验本机路径与远程路径，忽略非法任务。
                        if (p.Length == 2 && ValidLocal(p[0]) && ValidRemote(p[1]))
                            tasks.Add(new SyncTask(p[0], p[1]));
                        else Logger.Warn("忽略无效同步任务: " + val);
                    }
                }
            }
            catch { }
            // Blank values read from the file for ip or secret are reset here, after parsing, to
            // the same defaults used above.
            if (Net35.IsWhite(ip)) ip = "127.0.0.1";
            if (Net35.IsWhite(secret)) secret = "privenia.com";
        }

        /// <summary>
        /// Accepts only rooted paths that contain the platform separator and are at least 3
        /// characters long. "C:\" passes, while "C:" and "\foo" fail on Windows: "\foo" has no
        /// colon at index 1 and does not start with a double backslash.
        /// </summary>
        private static bool ValidLocal(string p)
        {
            if (Net35.IsWhite(p) || p.Length < 3) return false;
            try
            {
                // 本地路径必须明确带根（盘符/UNC）：ini 是明文可手工改写，
                // 相对路径会因启动目录随启动方式变化而指向不同本地目录。
                if (!Path.IsPathRooted(p) || p.IndexOf(Path.DirectorySeparatorChar) < 0) return false;
            }
            catch { return false; }
            // A colon at index 1 means a drive-letter path.
            if (p.IndexOf(':') == 1) return true;                     // C:\xxx
            return p.StartsWith("\\\\") || (Path.DirectorySeparatorChar == '/' && p[0] == '/'); // \\server\share；Mono: /home/xxx
        }

        private static bool ValidRemote(string p)
        {
            if (Net35.IsWhite(p)) return false;
            // "<ROOT>" is accepted as a special value before the character checks reject it.
            if (p == "<ROOT>") return true;
            // Any other remote path must be a single name with no separators or colon that does
            // not start with '.'. "docs" passes, while "a/b", "C:x" and ".hidden" fail.
            if (p.IndexOf('\\') >= 0 || p.IndexOf('/') >= 0 || p.IndexOf(':') >= 0) return false;
            if (p.StartsWith(".")) return false;
            return true;
        }

        /// <summary>
        /// Rewrites the whole file in LoadClient's key order. Unlike the loaders, nothing here
        /// catches write errors, so they reach the caller.
        /// </summary>
        public static void SaveClient(string ip, int port, string secret, int interval, bool startup, bool deleteSync, int concurrency, List<SyncTask> tasks)
        {
            StringBuilder sb = new StringBuilder();
            // Secret 写入前加密；读取时先解密。
            sb.Append("ServerIp=" + ip + "\r\nPort=" + port + "\r\nSecret=" + Util.EncryptSecret(secret) + "\r\nInterval=" + interval + "\r\nStartup=" + (startup ? "1" : "0") + "\r\nDeleteSync=" + (deleteSync ? "1" : "0") + "\r\nConcurrency=" + concurrency + "\r\n");
            // Each task becomes LocalPath|RemotePath on its own line, the form LoadClient splits
            // and validates.
            foreach (SyncTask t in tasks) sb.Append("Task=" + t.LocalPath + "|" + t.RemotePath + "\r\n");
            File.WriteAllText(ClientFile, sb.ToString(), Encoding.UTF8);
        }

        private static string ServerFile
        {
            get { return Net35.Combine(Application.StartupPath, "BackupServer.ini"); }
        }

        /// <summary>
        /// Same parsing rules as LoadClient. OneWay stays true unless its value is exactly "0",
        /// while AllowClientPush is true only for "1". Folder is taken as written, without path
        /// checks.
        /// </summary>
        public static void LoadServer(out string folder, out int port, out string secret, out bool startup, out bool oneWay, out bool allowPush)
        {
            folder = "D:\\ServerSync";
            port = 8877;
            secret = "privenia.com";
            startup = false;
            oneWay = true;
            allowPush = false;
            try
            {
                if (!File.Exists(ServerFile)) return;
                string[] lines = File.ReadAllLines(ServerFile, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    int idx = line.IndexOf('=');
                    if (idx < 0) continue;
                    string key = line.Substring(0, idx);
                    string val = line.Substring(idx + 1);
                    if (key == "Folder") folder = val;
                    else if (key == "Port") { int n; if (int.TryParse(val, out n)) port = n; }
                    else if (key == "Secret")
                    {
                        // 保存时会加密，这里读取前先解密；兼容旧版明文配置。
                        string s = Util.DecryptSecret(val);
                        if (!Net35.IsWhite(s)) secret = s;
                    }
                    else if (key == "Startup") startup = (val == "1");
                    else if (key == "OneWay") oneWay = (val != "0");
                    else if (key == "AllowClientPush") allowPush = (val == "1");
                }
            }
            catch { }
            if (Net35.IsWhite(secret)) secret = "privenia.com";
        }

        /// <summary>
        /// f, p and s are the folder, port and secret. The whole file is overwritten, and any write
        /// error propagates.
        /// </summary>
        public static void SaveServer(string f, int p, string s, bool startup, bool oneWay, bool allowPush)
        {
            // Secret 写入前加密；读取时先解密。
            File.WriteAllText(ServerFile, "Folder=" + f + "\r\nPort=" + p + "\r\nSecret=" + Util.EncryptSecret(s) + "\r\nStartup=" + (startup ? "1" : "0") + "\r\nOneWay=" + (oneWay ? "1" : "0") + "\r\nAllowClientPush=" + (allowPush ? "1" : "0") + "\r\n", Encoding.UTF8);
        }
    }

    /// <summary>
    /// Keeps, per relative path, a pair of doubles in ".backupstate.dat" inside the given local
    /// folder, guarded by one lock for concurrent callers.
    /// </summary>
    internal class StateDB
    {
        private string path;
        /// <summary>
        /// Keys compare case-insensitively, so "A.txt" and "a.txt" share one entry.
        /// </summary>
        private Dictionary<string, Tuple<double, double>> states = new Dictionary<string, Tuple<double, double>>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        public StateDB(string localPath)
        {
            path = Net35.Combine(localPath, ".backupstate.dat");
            try
            {
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] p = lines[i].Split('|');
                    // Lines are rel|value|value with invariant-culture numbers. A later duplicate
                    // overwrites an earlier one, and a number that fails to parse ends loading,
                    // keeping only the lines read before it.
                    if (p.Length >= 3) states[p[0]] = Tuple.Create(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns null when the path has no entry.
        /// </summary>
        public Tuple<double, double> Get(string rel)
        {
            lock (sync) { return states.ContainsKey(rel) ? states[rel] : null; }
        }
        public void Set(string rel, double lm, double rm)
        {
            lock (sync) { states[rel] = Tuple.Create(lm, rm); }
        }
        public void Remove(string rel)
        {
            lock (sync) { states.Remove(rel); }
        }
        /// <summary>
        /// Matches the prefix case-insensitively as plain text, so "sub" also removes "subway.txt".
        /// Pass "sub\" to limit it to that folder.
        /// </summary>
        public void RemovePrefix(string prefix)
        {
            lock (sync)
            {
                // Keys are copied first because the dictionary cannot be changed while it is being
                // enumerated.
                List<string> keys = new List<string>(states.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) states.Remove(keys[i]);
                }
            }
        }
        public List<string> Keys()
        {
            // Returns a copy, so callers can iterate it while other threads change the state.
            lock (sync) { return new List<string>(states.Keys); }
        }
        public bool Contains(string rel)
        {
            lock (sync) { return states.ContainsKey(rel); }
        }
        public bool Save()
        {
            // 序列化、临时文件写入和原子替换全部放在一把锁内，避免
            // 并发保存时互相覆盖或删除对方的临时文件。
            lock (sync)
            {
                string tmp = path + ".tmp";
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, Tuple<double, double>> kv in states)
                    {
                        // The "R" round-trip format lets the constructor parse back exactly the
                        // same doubles.
                        sb.Append(kv.Key).Append('|').Append(kv.Value.Item1.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(kv.Value.Item2.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                    }
                    File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                    // An existing file is swapped with File.Replace and no backup copy. On first
                    // save the temp file is moved into place.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return true;
                }
                catch (Exception ex)
                {
                    // The in-memory state is kept after a failure. The leftover temp file is
                    // deleted, and false tells the caller nothing was persisted.
                    Logger.Warn("同步状态保存失败，下次同步将重新判定: " + ex.Message);
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return false;
                }
            }
        }
    }
}
