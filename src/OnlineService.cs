/*
 * Fetches an online bootstrap document at startup, then handles the tool's self-update and its
 * banner advertising. Load reads an optional manifest_url override, requests the bootstrap JSON,
 * and pulls ads, contacts and this tool's latest-version record out of it with regex matches into
 * an OnlineData. Load also sets the shared BaseUrl that ResolveAbsolute later uses to complete
 * relative download paths. CheckUpdate decides from that data whether to prompt. ApplyUpdate
 * downloads and SHA-256-checks the new exe on a worker thread behind a modal progress form, then
 * hands the file swap to a generated PowerShell script and exits the process. LoadImageAsync fills
 * a PictureBox from a server, local, embedded or drawn banner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Services;
using ShortcutToolkit.Controls;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// Static holder whose only mutable shared state is BaseUrl; every other member works from its
    /// arguments, constants or files in the program directory.
    /// </summary>
    internal static class OnlineService
    {
        /// <summary>
        /// Left empty until Load finds "/api/" in the bootstrap URL; ResolveAbsolute leaves
        /// relative download paths unchanged while it is empty.
        /// </summary>
        internal static string BaseUrl = "";
        /// <summary>
        /// Sent as the tool query parameter and matched case-insensitively against each
        /// tools[].slug; the update script also writes it into tool-version.json.
        /// </summary>
        private const string ToolSlug = "official.sync-backup";
        /// <summary>
        /// Sent as app_version and in the User-Agent. It is also the version LocalVersion falls
        /// back to when the assembly reports none.
        /// </summary>
        private const string Version = "1.1";
        private const string DefaultWebsite = "https://www.vendor.example";

        /// <summary>
        /// Returns a new list on every call, so a caller that adds to or edits the result never
        /// changes the defaults seen later.
        /// </summary>
        public static List<ContactInfo> DefaultContacts()
        {
            return new List<ContactInfo>
            {
                new ContactInfo { Type = "website", Label = "官方网站", Value = "www.vendor.example", LinkUrl = DefaultWebsite },
                new ContactInfo { Type = "qq", Label = "官方QQ", Value = "100001", LinkUrl = "https://qm.qq.com/q/100001" }
            };
        }

        /// <summary>
        /// Banner text and link that Load uses when no ad in the response qualifies for the text
        /// slot.
        /// </summary>
        public static string DefaultAdText = "赤月网络科技有限公司";
        public static string DefaultAdLink = DefaultWebsite;


        /// <summary>
        /// online-services.json beside the exe; Load reads only its manifest_url field from it.
        /// </summary>
        private static string ConfigPath { get { return Net35.Combine(Application.StartupPath, "online-services.json"); } }

        /// <summary>
        /// Every failure, whether network, file or parse, is logged as a warning and swallowed. A
        /// failed call therefore returns an OnlineData with null strings, no Update and an empty
        /// Contacts list, not the default banner or contacts.
        /// </summary>
        public static OnlineData Load()
        {
            var data = new OnlineData();
            try
            {
                string url = "https://www.vendor.example/api/v1/bootstrap";
                if (File.Exists(ConfigPath))
                {
                    string config = File.ReadAllText(ConfigPath, Encoding.UTF8);
                    // The pattern captures up to the next double quote, so a value containing an
                    // escaped quote is cut short at it.
                    string configured = JsonHelper.Match(config, "\"manifest_url\"\\s*:\\s*\"([^\"]+)\"");
                    if (!string.IsNullOrEmpty(configured)) url = configured;
                }
                url = Mir13Endpoints.NormalizeUpdateUrl(url);
                var root = url.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
                // Everything before the first "/api/" becomes BaseUrl, e.g. ".../api/v1/bootstrap"
                // keeps only the scheme and host part. A match at index 0, or no match, leaves
                // BaseUrl empty.
                BaseUrl = root > 0 ? url.Substring(0, root) : "";
                // Appends with "&" when the configured URL already has a query string, so a
                // manifest_url like "...?channel=x" stays valid.
                string separator = url.IndexOf('?') >= 0 ? "&" : "?";
                string requestUrl = url + separator + "tool=" + ToolSlug + "&platform=windows&app_version=" + Version;
                // Uses the default TimeoutWebClient timeout, so a slow server makes startup give
                // up quickly and fall into the catch below.
                using (var client = new TimeoutWebClient())
                {
                    client.Headers.Add("User-Agent", "CalvotoBackup/" + Version);
                    client.Encoding = Encoding.UTF8;
                    string json = client.DownloadString(requestUrl);
                    // Keeps a copy of the raw response beside the exe; a failed write is ignored
                    // so it cannot stop parsing.
                    try { File.WriteAllText(Net35.Combine(Application.StartupPath, "online-bootstrap.json"), json, Encoding.UTF8); } catch { }
                    // Each slot takes the first qualifying ad only; later matches are ignored
                    // because of the null checks below.
                    AdInfo textItem = null, imageItem = null;
                    foreach (string ad in JsonHelper.MatchArray(json, "ads"))
                    {
                        var item = new AdInfo
                        {
                            Title = JsonHelper.Match(ad, "\"title\"\\s*:\\s*\"([^\"]+)\""),
                            Summary = JsonHelper.Match(ad, "\"summary\"\\s*:\\s*\"([^\"]+)\""),
                            ImageUrl = JsonHelper.Match(ad, "\"image_url\"\\s*:\\s*\"([^\"]+)\""),
                            LinkUrl = JsonHelper.Match(ad, "\"link_url\"\\s*:\\s*\"([^\"]+)\""),
                            Placement = JsonHelper.Match(ad, "\"placement\"\\s*:\\s*\"([^\"]+)\"")
                        };
                        // An ad with placement "both" can fill the text slot and the image slot at
                        // once.
                        if (textItem == null && item.HasText && (item.Placement == "ticker" || item.Placement == "marquee" || item.Placement == "both"))
                            textItem = item;
                        if (imageItem == null && item.HasImage && (item.Placement == "banner" || item.Placement == "both" || item.Placement == "center"))
                            imageItem = item;
                    }

                    if (textItem != null)
                    {
                        // Without a summary only the title is shown; otherwise e.g. title "A" and
                        // summary "B" give "A：B" with a full-width colon.
                        data.BannerText = Net35.IsWhite(textItem.Summary) ? textItem.Title : textItem.Title + "：" + textItem.Summary;
                        data.BannerLink = Net35.IsWhite(textItem.LinkUrl) ? DefaultWebsite : textItem.LinkUrl;
                    }
                    else
                    {
                        data.BannerText = DefaultAdText;
                        data.BannerLink = DefaultAdLink;
                    }
                    if (imageItem != null)
                    {
                        data.ImageAdUrl = imageItem.ImageUrl;
                        // An image ad with no link falls back to DefaultWebsite, the same rule the
                        // text banner uses.
                        data.ImageAdLink = Net35.IsWhite(imageItem.LinkUrl) ? DefaultWebsite : imageItem.LinkUrl;
                    }
                    // Contacts are added in response order with no filtering, so entries whose
                    // fields did not match keep whatever values JsonHelper.Match returned.
                    foreach (string contactJson in JsonHelper.MatchArray(json, "contacts"))
                    {
                        var contact = new ContactInfo
                        {
                            Type = JsonHelper.Match(contactJson, "\"type\"\\s*:\\s*\"([^\"]+)\""),
                            Label = JsonHelper.Match(contactJson, "\"label\"\\s*:\\s*\"([^\"]+)\""),
                            Value = JsonHelper.Match(contactJson, "\"value\"\\s*:\\s*\"([^\"]+)\""),
                            LinkUrl = JsonHelper.Match(contactJson, "\"link_url\"\\s*:\\s*\"([^\"]+)\""),
                            QrcodeUrl = JsonHelper.Match(contactJson, "\"qrcode_url\"\\s*:\\s*\"([^\"]+)\"")
                        };
                        data.Contacts.Add(contact);
                    }
                    // Only an empty contacts array, or a response without one, swaps in the
                    // built-in defaults.
                    if (data.Contacts.Count == 0) data.Contacts = DefaultContacts();
                    foreach (string toolJson in JsonHelper.MatchArray(json, "tools"))
                    {
                        string slug = JsonHelper.Match(toolJson, "\"slug\"\\s*:\\s*\"([^\"]+)\"");
                        // Only the entry for this tool's slug is considered; the loop stops at the
                        // first match whether or not it carries a version.
                        if (!string.Equals(slug, ToolSlug, StringComparison.OrdinalIgnoreCase)) continue;
                        // Each latest_version field is found with "\{[^}]*", so the field must
                        // appear before any closing brace inside that object; one placed after a
                        // nested object will not match.
                        string remoteVersion = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"version\"\\s*:\\s*\"([^\"]+)\"");
                        if (string.IsNullOrEmpty(remoteVersion)) break;
                        data.Update = new ToolUpdate
                        {
                            Version = remoteVersion,
                            DownloadUrl = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"download_api_url\"\\s*:\\s*\"([^\"]+)\""),
                            UpdateMode = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"update_mode\"\\s*:\\s*\"([^\"]+)\""),
                            ReleaseNotes = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"release_notes\"\\s*:\\s*\"([^\"]+)\""),
                            Sha256 = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"sha256\"\\s*:\\s*\"([^\"]+)\""),
                            FallbackUrl = JsonHelper.Match(toolJson, "\"latest_version\"\\s*:\\s*\\{[^}]*\"direct_url\"\\s*:\\s*\"([^\"]+)\"")
                        };
                        break;
                    }
                    // With a SHA-256 from the server, a notice is raised whenever the running
                    // exe's hash differs, even for a lower version number. Without a hash it falls
                    // back to a numeric version comparison against LocalVersion.
                    if (data.Update != null && (!Net35.IsWhite(data.Update.Sha256)
                        ? !IsSelfLatest(data.Update)
                        : CompareVersion(data.Update.Version, LocalVersion()) > 0))
                        data.VersionNotice = "发现新版本 " + data.Update.Version + "。";
                    if (data.Update != null)
                    {
                        // Records both hashes shortened to 16 characters, so startup decisions can
                        // be traced in update-check.log.
                        UpdateLog("启动检查：云端版本=" + data.Update.Version + " 云端SHA=" + Shorten(data.Update.Sha256)
                            + " 本地SHA=" + Shorten(Sha256Of(Application.ExecutablePath))
                            + " 需要更新=" + (!Net35.IsWhite(data.VersionNotice)));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("启动时获取在线版本失败：" + ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Compares up to four dot-separated parts after trimming a leading v. For "v1.10" against
        /// "1.9", part 0 is equal and part 1 gives 10 &gt; 9, so the result is positive. Missing or
        /// non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.2-beta" equals "1.0".
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            string[] aa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] bb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < 4; i++)
            {
                int ai = 0, bi = 0;
                if (i < aa.Length) int.TryParse(aa[i], out ai);
                if (i < bb.Length) int.TryParse(bb[i], out bi);
                if (ai != bi) return ai.CompareTo(bi);
            }
            return 0;
        }


        // 比对用的本地版本号：优先读 tool-version.json（更新后由脚本写入），
        // 这样 exe 替换失败时也不会反复提示升级。
        private static string LocalVersion()
        {
            try
            {
                string vf = Net35.Combine(Application.StartupPath, "tool-version.json");
                if (File.Exists(vf))
                {
                    string v = JsonHelper.Match(File.ReadAllText(vf, Encoding.UTF8), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    if (!Net35.IsWhite(v)) return v;
                }
            }
            catch { }
            // Reached when the version file is absent, unreadable or has no usable version;
            // GetEntryAssembly can be null when hosted, hence the fallback.
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version == null ? Version : assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Returns true only when a hash is given and the running exe hashes to the same value,
        /// compared case-insensitively. Any missing file, read error or null hash gives false,
        /// which callers treat as "update available".
        /// </summary>
        private static bool IsSelfLatest(ToolUpdate update)
        {
            if (update == null || Net35.IsWhite(update.Sha256)) return false;
            try
            {
                string current = Application.ExecutablePath;
                if (string.IsNullOrEmpty(current) || !File.Exists(current)) return false;
                string currentHash = Sha256Of(current);
                return !Net35.IsWhite(currentHash)
                    && string.Equals(currentHash, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns PowerShell text that ApplyUpdate splices into its script. It defines
        /// Show-UpdateWindow, Set-UpdateStatus and Close-UpdateWindow around one shared
        /// $script:__uf form. If the WinForms assemblies cannot load, all three quietly do nothing,
        /// so the file swap proceeds without a window. The form is non-modal and is refreshed only
        /// through DoEvents calls.
        /// </summary>
        private static string BuildUpdateUiScript()
        {
            return Net35.Join(Environment.NewLine,
            "# ── 安装进度窗口：旧进程已退出、文件即将替换时显示，安装完成后自动关闭 ──",
            "$script:__uf = $null",
            "$script:__uiReady = $false",
            "try {",
            "    Add-Type -AssemblyName System.Windows.Forms -ErrorAction Stop",
            "    Add-Type -AssemblyName System.Drawing -ErrorAction Stop",
            "    [System.Windows.Forms.Application]::EnableVisualStyles()",
            "    $script:__uiReady = $true",
            "} catch { $script:__uiReady = $false }",
            "# 字体回退：老系统（Server 2008 等）可能没装微软雅黑，逐级降级，缺失时绝不抛异常",
            "function Get-UiFont($size, $bold) {",
            "    $style = if ($bold) { [System.Drawing.FontStyle]::Bold } else { [System.Drawing.FontStyle]::Regular }",
            "    foreach ($n in @('Microsoft YaHei', 'Microsoft YaHei UI', 'SimHei', 'SimSun')) {",
            "        try {",
            "            $t = New-Object System.Drawing.Font($n, $size, $style)",
            "            if ($t.Name -eq $n) { return $t }",
            "            $t.Dispose()",
            "        } catch { }",
            "    }",
            "    return (New-Object System.Drawing.Font([System.Windows.Forms.Control]::DefaultFont.Name, $size, $style))",
            "}",
            "function Show-UpdateWindow {",
            "    if (-not $script:__uiReady) { return }",
            "    try {",
            "        $f = New-Object System.Windows.Forms.Form",
            "        $f.Text = '软件更新'",
            "        $f.ClientSize = (New-Object System.Drawing.Size(500, 200))",
            "        $f.StartPosition = [System.Windows.Forms.FormStartPosition]::CenterScreen",
            "        $f.FormBorderStyle = [System.Windows.Forms.FormBorderStyle]::FixedDialog",
            "        $f.MaximizeBox = $false",
            "        $f.MinimizeBox = $false",
            "        $f.ShowInTaskbar = $true",
            "        $f.TopMost = $true",
            "        $f.BackColor = [System.Drawing.Color]::White",
            "        $t = New-Object System.Windows.Forms.Label",
            "        $t.Text = '正在安装更新'",
            "        $t.Font = (Get-UiFont 18 $true)",
            "        $t.ForeColor = [System.Drawing.Color]::FromArgb(31, 31, 31)",
            "        $t.AutoSize = $false",
            "        $t.Size = (New-Object System.Drawing.Size(460, 36))",
            "        $t.Location = (New-Object System.Drawing.Point(20, 24))",
            "        $t.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($t)",
            "        $s = New-Object System.Windows.Forms.Label",
            "        $s.Text = '更新即将完成，应用将自动重启，请稍候...'",
            "        $s.Font = (Get-UiFont 10 $false)",
            "        $s.ForeColor = [System.Drawing.Color]::Gray",
            "        $s.AutoSize = $false",
            "        $s.Size = (New-Object System.Drawing.Size(460, 22))",
            "        $s.Location = (New-Object System.Drawing.Point(20, 66))",
            "        $s.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($s)",
            "        $b = New-Object System.Windows.Forms.ProgressBar",
            "        $b.Style = [System.Windows.Forms.ProgressBarStyle]::Marquee",
            "        $b.MarqueeAnimationSpeed = 30",
            "        $b.Size = (New-Object System.Drawing.Size(460, 16))",
            "        $b.Location = (New-Object System.Drawing.Point(20, 106))",
            "        $f.Controls.Add($b)",
            "        $st = New-Object System.Windows.Forms.Label",
            "        $st.Name = 'StatusLabel'",
            "        $st.Text = '正在安装...'",
            "        $st.Font = (Get-UiFont 9 $false)",
            "        $st.ForeColor = [System.Drawing.Color]::Gray",
            "        $st.AutoSize = $false",
            "        $st.Size = (New-Object System.Drawing.Size(460, 22))",
            "        $st.Location = (New-Object System.Drawing.Point(20, 136))",
            "        $st.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($st)",
            "        $script:__uf = $f",
            "        $f.Show()",
            "        [System.Windows.Forms.Application]::DoEvents()",
            "    } catch { $script:__uf = $null }",
            "}",
            "function Set-UpdateStatus($text) {",
            "    try {",
            "        if ($script:__uf -and -not $script:__uf.IsDisposed) {",
            "            $found = $script:__uf.Controls.Find('StatusLabel', $true)",
            "            if ($found -and $found.Count -gt 0) { $found[0].Text = $text }",
            "            [System.Windows.Forms.Application]::DoEvents()",
            "        }",
            "    } catch { }",
            "}",
            "function Close-UpdateWindow {",
            "    try { if ($script:__uf -and -not $script:__uf.IsDisposed) { $script:__uf.Close(); $script:__uf.Dispose() } } catch { }",
            "    $script:__uf = $null",
            "}");
        }

        // 更新失败的版本，24 小时内不重复打扰；手动「检查更新」仍然提示。
        private static bool RecentlyFailed(string version)
        {
            // A version mismatch, an unparseable timestamp or any read error all count as "not
            // recently failed", so the prompt shows again.
            try
            {
                string f = Net35.Combine(Application.StartupPath, "update-failed.json");
                if (!File.Exists(f)) return false;
                string json = File.ReadAllText(f, Encoding.UTF8);
                string v = JsonHelper.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                string at = JsonHelper.Match(json, "\"at\"\\s*:\\s*\"([^\"]+)\"");
                if (!string.Equals(v, version, StringComparison.OrdinalIgnoreCase)) return false;
                DateTime when;
                if (!DateTime.TryParse(at, out when)) return false;
                return (DateTime.Now - when).TotalHours < 24;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the version and the local time in a format that RecentlyFailed reads back with
        /// DateTime.TryParse; write errors are swallowed.
        /// </summary>
        private static void MarkFailed(string version)
        {
            try
            {
                File.WriteAllText(Net35.Combine(Application.StartupPath, "update-failed.json"),
                    "{ \"version\": \"" + version + "\", \"at\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\" }", Encoding.UTF8);
            }
            catch { }
        }

        private static readonly object UpdateLogLock = new object();

        /// <summary>
        /// Appends one timestamped line to update-check.log under a lock, since download workers
        /// and the UI thread both log. When the file exceeds 204800 bytes it is deleted first, so
        /// the log restarts instead of growing. The message is then also passed to Logger.Info;
        /// failures in either step are ignored.
        /// </summary>
        public static void UpdateLog(string message)
        {
            try
            {
                lock (UpdateLogLock)
                {
                    string path = Net35.Combine(Application.StartupPath, "update-check.log");
                    try { if (File.Exists(path) && new FileInfo(path).Length > 200 * 1024) File.Delete(path); } catch { }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
            try { Logger.Info("[更新] " + message); } catch { }
        }

        /// <summary>
        /// Shortens hashes for messages: a 64-character hex digest becomes its first 16 characters
        /// plus an ellipsis, and a missing value shows as a placeholder.
        /// </summary>
        private static string Shorten(string s)
        {
            if (Net35.IsWhite(s)) return "(空)";
            s = s.Trim();
            return s.Length > 16 ? s.Substring(0, 16) + "…" : s;
        }

        /// <summary>
        /// Exposes LocalVersion, including its tool-version.json preference, to other classes.
        /// </summary>
        public static string LocalVersionText()
        {
            return LocalVersion();
        }

        /// <summary>
        /// Automatic path: stays silent when there is no data or nothing newer, and honours the
        /// 24-hour failure suppression.
        /// </summary>
        public static void CheckUpdate(Form owner, OnlineData data, string restartArg)
        {
            CheckUpdate(owner, data, restartArg, false);
        }

        // 手动检查：总是实时拉云端版本，不受启动时/跳过状态影响，无论如何都给反馈
        public static void CheckUpdateManual(Form owner, OnlineData data)
        {
            // Load does not throw on network errors, so fresh is usually non-null. Only a fresh
            // result that actually found an update record replaces the data passed in.
            OnlineData fresh = null;
            try { fresh = Load(); } catch { }
            CheckUpdate(owner, fresh != null && fresh.Update != null ? fresh : data, "", true);
        }

        /// <summary>
        /// Uses the same up-to-date rule as Load's notice check: hash equality when a SHA-256 is
        /// present, otherwise a version comparison. It then prompts, and on a failed ApplyUpdate
        /// records the version so automatic checks skip it for 24 hours.
        /// </summary>
        private static void CheckUpdate(Form owner, OnlineData data, string restartArg, bool manual)
        {
            try
            {
                if (data == null || data.Update == null)
                {
                    if (manual)
                        MessageBox.Show(owner, "暂时读不到云端版本信息（可能断网或被安全软件拦截）。\n详细记录见程序目录的 update-check.log。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                bool upToDate = !Net35.IsWhite(data.Update.Sha256)
                    ? IsSelfLatest(data.Update)
                    : CompareVersion(data.Update.Version, LocalVersion()) <= 0;
                if (upToDate)
                {
                    UpdateLog("检查更新：已是最新（云端 " + data.Update.Version + "）");
                    if (manual)
                        MessageBox.Show(owner, "当前已是最新版本：" + data.Update.Version, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!manual && RecentlyFailed(data.Update.Version))
                {
                    UpdateLog("跳过提示：版本 " + data.Update.Version + " 24 小时内自动更新失败过，避免反复打扰（可点「检查更新」重试）");
                    return;
                }
                bool wantUpdate;
                // The mandatory flag changes only the dialog's title and the flag passed to
                // UpdatePromptForm; the result handling below treats both the same.
                using (var prompt = new UpdatePromptForm(data.Update.Version, data.Update.ReleaseNotes, data.Update.IsMandatory,
                    data.Update.IsMandatory ? "重要更新提示" : "备份工具更新"))
                {
                    DialogResult result = prompt.ShowDialog(owner);
                    // No means skip this version and Yes means install. Any other result, such as
                    // closing the dialog, is treated as "not now" below.
                    if (result == DialogResult.No) { UpdateLog("用户跳过该版本：" + data.Update.Version); return; }
                    wantUpdate = result == DialogResult.Yes;
                }
                if (!wantUpdate) { UpdateLog("用户选择暂不更新：" + data.Update.Version); return; }
                // When the update succeeds the process has already exited inside ApplyUpdate, so
                // only the false return reaches MarkFailed.
                if (!ApplyUpdate(owner, data.Update, restartArg))
                    MarkFailed(data.Update.Version);
            }
            catch (Exception ex)
            {
                UpdateLog("检查更新异常：" + ex.GetType().Name + "：" + ex.Message);
                Logger.Warn("启动更新检查失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Downloads the new exe into update-temp, then writes and starts a PowerShell script that
        /// waits for this process to end, renames the running exe to .backup and copies the new one
        /// in. The script then records the version in tool-version.json, restarts the program with
        /// restartArg, and on any error restores the backup. On success this method calls
        /// Environment.Exit, so it returns only on failure.
        /// </summary>
        private static bool ApplyUpdate(Form owner, ToolUpdate update, string restartArg)
        {
            string current = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(current) ?? Application.StartupPath;
            string workDir = Net35.Combine(dir, "update-temp");
            string newExe = "";
            try
            {
                Directory.CreateDirectory(workDir);
                // The download goes beside, not over, the running exe, because Windows keeps a
                // running exe's file locked.
                newExe = Net35.Combine(workDir, Path.GetFileNameWithoutExtension(current) + ".new.exe");

                var candidates = new List<string>();
                string primary = ResolveAbsolute(update.DownloadUrl);
                string directDownload = ResolveAbsolute(update.FallbackUrl);
                if (!Net35.IsWhite(primary)) candidates.Add(primary);
                // The primary URL is tried first; the direct URL is added only when it differs, so
                // identical URLs are not downloaded twice.
                if (!Net35.IsWhite(directDownload) && !candidates.Contains(directDownload)) candidates.Add(directDownload);
                if (candidates.Count == 0) throw new InvalidOperationException("云端没有提供更新下载地址。");
                // 没有 SHA-256 就无法校验下载到的程序，不予安装
                if (Net35.IsWhite(update.Sha256)) throw new InvalidOperationException("云端没有提供更新包的 SHA-256，无法校验。");

                UpdateLog("开始自动更新 " + update.Version + " 候选地址=" + string.Join(" , ", candidates.ToArray()));
                string sourceUsed = DownloadWithProgress(owner, candidates, newExe, update.Sha256, update.Version);
                UpdateLog("更新包准备就绪，来源地址=" + sourceUsed);

                string backup = current + ".backup";
                string quote = "'";
                // PowerShell single-quoted strings escape a quote by doubling it, which is why
                // every path and value spliced into the script goes through Replace("'", "''").
                string restartArgs = Net35.IsWhite(restartArg) ? "" : " -ArgumentList " + quote + restartArg.Replace("'", "''") + quote;
                string logPath = Net35.Combine(dir, "backup-update.log");
                // The script waits up to 120 × 500 ms (60 s) for the old PID to exit. It retries
                // the rename 30 × 500 ms (15 s) and the restart 3 times, 2 s apart. It deletes the
                // backup and update-temp only after a successful start.
                string script = Net35.Join(Environment.NewLine,
                "$ErrorActionPreference = 'Stop'",
                "$exe = " + quote + current.Replace("'", "''") + quote,
                "$new = " + quote + newExe.Replace("'", "''") + quote,
                "$backup = " + quote + backup.Replace("'", "''") + quote,
                "$oldPid = " + Process.GetCurrentProcess().Id,
                "$log = " + quote + logPath.Replace("'", "''") + quote,
                "function Write-UpdateLog { param([string]$message); try { Add-Content -LiteralPath $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $message) -Encoding UTF8 } catch { } }",
                BuildUpdateUiScript(),
                "$started = $false",
                "try {",
                "    Write-UpdateLog '开始替换更新包'",
                "    for ($i = 0; $i -lt 120; $i++) {",
                "        if (-not (Get-Process -Id $oldPid -ErrorAction SilentlyContinue)) { break }",
                "        Start-Sleep -Milliseconds 500",
                "    }",
                "    if (Get-Process -Id $oldPid -ErrorAction SilentlyContinue) { throw '旧程序仍在运行，无法释放 EXE 文件句柄' }",
                "    Show-UpdateWindow",
                "    # 当前 exe 可能仍被杀软/残留句柄占用，重试 30 次（约 15 秒）后再放弃",
                "    $retries = 0",
                "    while ($retries -lt 30) {",
                "        try {",
                "            if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue }",
                "            Move-Item -LiteralPath $exe -Destination $backup -Force -ErrorAction Stop",
                "            break",
                "        } catch {",
                "            $retries++",
                "            Start-Sleep -Milliseconds 500",
                "        }",
                "    }",
                "    if ($retries -ge 30) { throw '无法备份当前程序，可能仍被占用' }",
                "    Copy-Item -LiteralPath $new -Destination $exe -Force -ErrorAction Stop",
                "    $vf = Join-Path (Split-Path -Parent $exe) 'tool-version.json'",
                "    Set-Content -LiteralPath $vf -Value " + quote + "{ \"slug\": \"official.sync-backup\", \"version\": \"" + (update.Version ?? "").Replace("'", "''") + "\" }" + quote + " -Encoding ASCII -ErrorAction SilentlyContinue",
                "    Write-UpdateLog 'EXE 替换完成，准备重新启动'",
                "    Set-UpdateStatus '正在启动新版本...'",
                "    $started = $false",
                "    for ($i = 1; $i -le 3 -and -not $started; $i++) {",
                "        try { Start-Process -FilePath $exe -WorkingDirectory " + quote + dir.Replace("'", "''") + quote + restartArgs + " -ErrorAction Stop; $started = $true }",
                "        catch { Write-UpdateLog ('启动重试 ' + $i + '：' + $_.Exception.Message); Start-Sleep -Seconds 2 }",
                "    }",
                "    if (-not $started) { throw '更新后的程序启动失败' }",
                "    Close-UpdateWindow",
                "    Start-Sleep -Seconds 2",
                "    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue",
                "    Remove-Item -LiteralPath " + quote + workDir.Replace("'", "''") + quote + " -Recurse -Force -ErrorAction SilentlyContinue",
                "    Write-UpdateLog '更新完成'",
                "}",
                "catch {",
                "    Write-UpdateLog ('更新失败：' + $_.Exception.Message)",
                "    Close-UpdateWindow",
                "    try {",
                "        if (Test-Path -LiteralPath $backup) {",
                "            if (Test-Path -LiteralPath $exe) { Remove-Item -LiteralPath $exe -Force -ErrorAction SilentlyContinue }",
                "            Move-Item -LiteralPath $backup -Destination $exe -Force -ErrorAction Stop",
                "            Write-UpdateLog '已回滚旧版本'",
                "        }",
                "    } catch { Write-UpdateLog ('回滚失败：' + $_.Exception.Message) }",
                "}");

                string scriptPath = Net35.Combine(workDir, "apply-update.ps1");
                // Written with a byte order mark so Windows PowerShell reads the Chinese text in
                // the script as UTF-8 rather than the ANSI code page.
                File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false
                });
                UpdateLog("已启动替换脚本，本进程即将退出：" + scriptPath);
                // Exiting here releases the exe so the waiting script can move it; the script
                // reads this process's PID from $oldPid to know when.
                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                UpdateLog("自动更新失败：" + ex.GetType().Name + "：" + ex.Message);
                // If the verified file is already on disk, the user is pointed to it for a manual
                // swap; otherwise only the reason is shown.
                if (!string.IsNullOrEmpty(newExe) && File.Exists(newExe))
                {
                    MessageBox.Show(owner, "自动更新没成功，已为你打开下载目录，可关闭工具后手动替换。\n\n原因：" + ex.Message, "手动更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try { Process.Start("explorer.exe", "/select,\"" + newExe + "\""); } catch { }
                }
                else
                {
                    MessageBox.Show(owner, "更新包下载失败，当前工具可继续使用（同一版本 24 小时内不再重复提示，也可点「检查更新」重试）。\n\n原因：" + ex.Message, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }
        }

        // 带进度条的下载窗口（下载在后台线程，UI 线程跑模态窗口，零依赖）
        private static string DownloadWithProgress(Form owner, List<string> urls, string newExe, string expectedSha, string version)
        {
            // Filled by the worker thread and read only after ShowDialog returns, so the UI thread
            // sees the worker's final values.
            string result = null;
            Exception failure = null;
            using (var pf = new UpdateProgressForm(version))
            {
                // The download is queued on Shown, so the form's handle exists before the worker
                // calls BeginInvoke to close it.
                pf.Shown += delegate
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { result = DownloadFromUrls(urls, newExe, expectedSha); }
                        catch (Exception ex) { failure = ex; }
                        try
                        {
                            // Setting DialogResult on the UI thread ends ShowDialog whether the
                            // download succeeded or failed. The exception is stored and rethrown
                            // below on the calling thread.
                            pf.BeginInvoke((Action)delegate
                            {
                                try { pf.DialogResult = DialogResult.OK; } catch { }
                            });
                        }
                        catch { }
                    });
                };
                pf.ShowDialog(owner);
            }
            if (failure != null) throw failure;
            return result;
        }

        // 按候选地址依次尝试，每个 SHA-256 校验，全部失败时以最后一个错误信息抛出
        private static string DownloadFromUrls(List<string> urls, string newExe, string expectedSha)
        {
            // Each URL gets two attempts with a 1.5 s pause between them. Two candidates therefore
            // mean up to four downloads before the last error message is thrown.
            string last = "";
            for (int i = 0; i < urls.Count; i++)
            {
                string url = urls[i];
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        // Clearing any earlier partial or rejected file keeps a stale exe from
                        // being mistaken for this attempt's download.
                        try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
                        UpdateLog("开始下载（地址 " + (i + 1) + "/" + urls.Count + "，第 " + attempt + " 次）：" + url);
                        using (var client = new TimeoutWebClient())
                        {
                            // Raised to 180000 ms (3 minutes) for the whole exe, instead of the
                            // default used for small requests.
                            client.TimeoutMs = 180000;
                            client.Headers.Add("User-Agent", "CalvotoBackup/" + Version);
                            client.DownloadFile(url, newExe);
                        }
                        byte[] head = new byte[2];
                        using (var fs = new FileStream(newExe, FileMode.Open, FileAccess.Read))
                        {
                            // Every Windows executable starts with the bytes "MZ", so an HTML
                            // error page or a blocked-download notice is rejected before hashing.
                            if (fs.Read(head, 0, 2) != 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
                                throw new InvalidDataException("下载到的内容不是可执行程序（地址失效或被安全软件/网关拦截）");
                        }
                        if (!Net35.IsWhite(expectedSha))
                        {
                            string actual = Sha256Of(newExe);
                            if (Net35.IsWhite(actual) || !string.Equals(actual, expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("更新包校验失败：云端记录 SHA-256=" + Shorten(expectedSha) + "，实际下载=" + Shorten(actual));
                        }
                        return url;
                    }
                    catch (Exception ex)
                    {
                        last = ex.Message;
                        UpdateLog("下载失败：" + url + " → " + ex.GetType().Name + "：" + ex.Message);
                        try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
                        if (attempt < 2) Thread.Sleep(1500);
                    }
                }
            }
            throw new InvalidOperationException(Net35.IsWhite(last) ? "所有下载地址都失败了。" : last);
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite | FileShare.Delete so it can hash the exe that is
        /// currently running. It returns an uppercase-or-lowercase hex string as produced by
        /// Util.Hex, or null on any error, and callers compare it case-insensitively.
        /// </summary>
        private static string Sha256Of(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = SHA256.Create())
                    return Util.Hex(sha.ComputeHash(fs));
            }
            catch { return null; }
        }

        /// <summary>
        /// Absolute http(s) URLs pass through unchanged. A relative path is joined to BaseUrl with
        /// exactly one slash, so "dl/x" and "/dl/x" both become BaseUrl + "/dl/x". Without BaseUrl
        /// the relative string is returned as it is.
        /// </summary>
        private static string ResolveAbsolute(string u)
        {
            if (Net35.IsWhite(u)) return "";
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return u;
            if (!string.IsNullOrEmpty(BaseUrl)) return BaseUrl.TrimEnd('/') + (u.StartsWith("/") ? u : "/" + u);
            return u;
        }
        /// <summary>
        /// Draws the last-resort 760×100 banner; the caller owns the returned bitmap and must
        /// dispose it.
        /// </summary>
        public static Image CreateOfflineAdImage()
        {
            var bmp = new Bitmap(760, 100);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(30, 64, 175));
                using (var font = Net35.UIFont(18, FontStyle.Bold))
                using (var small = Net35.UIFont(9))
                using (Brush white = new SolidBrush(Color.White), yellow = new SolidBrush(Color.FromArgb(254, 240, 138)))
                {
                    g.DrawString("赤月网络科技有限公司", font, white, 24, 16);
                    g.DrawString("备份工具 · www.vendor.example", small, yellow, 27, 58);
                }
            }
            return bmp;
        }

        // 优先服务器横幅，其次本地默认横幅/内嵌横幅，最后纯文字横幅，无论如何都有广告
        public static void LoadImageAsync(string url, PictureBox target)
        {
            // Runs on a background thread so banner loading never blocks the UI or keeps the
            // process alive at exit.
            new Thread(delegate()
            {
                Image image = null;
                try
                {
                    if (!Net35.IsWhite(url))
                    {
                        try
                        {
                            using (var client = new TimeoutWebClient())
                            {
                                client.Headers.Add("User-Agent", "CalvotoBackup/" + Version);
                                using (var ms = new MemoryStream(client.DownloadData(url)))
                                using (Image src = Image.FromStream(ms))
                                    image = new Bitmap(src);
                            }
                        }
                        catch { image = null; }
                    }
                    if (image == null)
                    {
                        string local = Net35.Combine(Application.StartupPath, "默认横幅.png");
                        if (File.Exists(local))
                        {
                            // Image.FromFile keeps the file locked while the image lives, so the
                            // copy lets the file be released at once.
                            try { using (Image src = Image.FromFile(local)) image = new Bitmap(src); }
                            catch { image = null; }
                        }
                    }
                    if (image == null)
                    {
                        try
                        {
                            using (Stream stream = OpenEmbeddedBanner())
                            {
                                if (stream != null)
                                {
                                    using (Image src = Image.FromStream(stream))
                                        image = new Bitmap(src);
                                }
                            }
                        }
                        catch { image = null; }
                    }
                    if (image == null) image = CreateOfflineAdImage();
                }
                catch
                {
                    if (image == null) image = CreateOfflineAdImage();
                }
                // Copied into a separate variable so the delegate below captures the final image,
                // not the changing loop variable.
                Image final = image;
                if (target != null && !target.IsDisposed)
                {
                    try
                    {
                        target.BeginInvoke((Action)delegate
                        {
                            // The previous image is disposed on the UI thread before the swap. If
                            // the assignment fails, the new image is disposed instead so it is not
                            // leaked.
                            try { if (target.Image != null) target.Image.Dispose(); target.Image = final; target.Visible = true; }
                            catch { try { final.Dispose(); } catch { } }
                        });
                    }
                    catch { try { final.Dispose(); } catch { } }
                }
                else
                {
                    try { final.Dispose(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends in either banner file name. The
        /// caller disposes the stream, and null means none was found.
        /// </summary>
        private static Stream OpenEmbeddedBanner()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith(".DefaultBanner.png", StringComparison.OrdinalIgnoreCase) ||
                        name.EndsWith(".默认横幅.png", StringComparison.OrdinalIgnoreCase))
                        return asm.GetManifestResourceStream(name);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Filled by Load from the matched tool entry; Load assigns every field, so a field whose
        /// pattern did not match holds whatever JsonHelper.Match returned rather than these initial
        /// values.
        /// </summary>
        public class ToolUpdate
        {
            public string Version = "";
            public string DownloadUrl = "";
            public string ReleaseNotes = "";
            public string UpdateMode = "normal";
            /// <summary>
            /// True only for an update_mode of "mandatory" in any letter case.
            /// </summary>
            public bool IsMandatory { get { return string.Equals(UpdateMode, "mandatory", StringComparison.OrdinalIgnoreCase); } }
            public string Sha256 = "";
            public string FallbackUrl = "";
        }

        /// <summary>
        /// Result of Load. Contacts starts as an empty list so callers can enumerate it even after
        /// a failed Load, while the string fields stay null unless the response supplied them.
        /// </summary>
        public class OnlineData
        {
            public string BannerText;
            public string BannerLink;
            public string ImageAdUrl;
            public string ImageAdLink;
            public string VersionNotice;
            public ToolUpdate Update;
            public List<ContactInfo> Contacts = new List<ContactInfo>();
        }

        // 所有 WebClient 请求统一加超时：默认 3 秒，大包（整份 exe）单独设长。
        private class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// Milliseconds, applied per request in GetWebRequest, so a change must be made before
            /// the download call starts.
            /// </summary>
            public int TimeoutMs = 3000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest r = base.GetWebRequest(address);
                if (r != null)
                {
                    r.Timeout = TimeoutMs;
                    HttpWebRequest h = r as HttpWebRequest;
                    // ReadWriteTimeout covers stalls while the response body is read, which
                    // Timeout alone does not limit for HttpWebRequest.
                    if (h != null) h.ReadWriteTimeout = TimeoutMs;
                }
                return r;
            }
        }
    }
}
