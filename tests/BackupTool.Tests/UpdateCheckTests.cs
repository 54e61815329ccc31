/*
 * Runs a local HttpListener that serves a bootstrap JSON and points OnlineService at it through
 * config files written beside the test executable. The test reassigns the served answer between
 * calls to OnlineService.Load. It checks that VersionNotice appears when the served version
 * differs from the local one or the served hash differs from the running file. It is absent when
 * the versions match with no hash, or when the hash matches.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Builds a one-tool bootstrap by plain concatenation, so version and sha are inserted
        /// unescaped; an empty sha yields "sha256":"".
        /// </summary>
        static string Bootstrap(string version, string sha)
        {
            return "{\"tools\":[{\"slug\":\"official.sync-backup\",\"latest_version\":{\"version\":\"" + version +
                "\",\"download_api_url\":\"/api/v1/download/BackupTool.exe\",\"sha256\":\"" + sha +
                "\",\"update_mode\":\"normal\",\"release_notes\":\"notes\",\"direct_url\":\"\"}}],\"ads\":[],\"contacts\":[]}";
        }

        [Fact]
        public void LoadDecidesFromTheServedVersionAndTheRunningFilesHash()
        {
            int port = Harness.FreePort();
            // Shared with the listener thread, which reads it on each request, so reassigning it
            // changes what the next Load receives.
            string answer = "";
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        // Once Stop runs, GetContext throws; the empty catch absorbs it and
                        // IsListening ends the loop.
                        HttpListenerContext ctx = http.GetContext();
                        // Other paths get an empty body.
                        byte[] body = ctx.Request.Url.AbsolutePath == "/api/v1/bootstrap" ? Encoding.UTF8.GetBytes(answer) : new byte[0];
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            string dir = Application.StartupPath;
            try
            {
                File.WriteAllText(Path.Combine(dir, "online-services.json"), "{ \"manifest_url\": \"http://127.0.0.1:" + port + "/api/v1/bootstrap\" }");
                File.WriteAllText(Path.Combine(dir, "tool-version.json"), "{ \"version\": \"1.1\" }");
                string self;
                // SHA-256 of the running executable, later served back to test the hash-match
                // case.
                using (FileStream fs = File.OpenRead(Application.ExecutablePath)) self = Util.Hex(SHA256.Create().ComputeHash(fs));

                answer = Bootstrap("9.9", "");
                OnlineService.OnlineData newer = OnlineService.Load();
                Assert.Equal("9.9", newer.Update.Version);
                Assert.Equal("发现新版本 9.9。", newer.VersionNotice);
                // BaseUrl keeps scheme, host and port of manifest_url and drops the path.
                Assert.Equal("http://127.0.0.1:" + port, OnlineService.BaseUrl);

                answer = Bootstrap("1.1", "");
                Assert.Null(OnlineService.Load().VersionNotice);

                answer = Bootstrap("9.9", self);
                // Version 9.9 differs, yet the matching hash suppresses the notice.
                Assert.Null(OnlineService.Load().VersionNotice);

                // A hash that differs from the running file's yields a notice even though the
                // version equals the local 1.1.
                answer = Bootstrap("1.1", new string('0', 64));
                Assert.Equal("发现新版本 1.1。", OnlineService.Load().VersionNotice);
            }
            finally
            {
                http.Stop();
                File.Delete(Path.Combine(dir, "online-services.json"));
                File.Delete(Path.Combine(dir, "tool-version.json"));
            }
        }
    }
}
