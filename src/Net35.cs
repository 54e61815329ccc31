/*
 * Small static helpers used across the tool: blank-string checks, path joining with the native
 * separator, joins, and UTF-8 line writes. Also picks a UI font family, keeps a form inside its
 * screen's working area, turns on TLS 1.2, and checks the installed framework release. Most
 * helpers that touch the OS swallow their own exceptions so callers keep running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 兼容辅助：.NET 3.5 时代缺少的字符串/路径/文件小工具，以及界面字体、TLS、运行库检查
    static class Net35
    {
        /// <summary>
        /// Null, empty and whitespace-only strings all count as blank.
        /// </summary>
        public static bool IsWhite(string s) { return s == null || s.Trim().Length == 0; }

        // 与 Path.Combine 相同；非 Windows 平台（Mono）把协议里的 '\' 换成本机分隔符
        public static string Combine(string a, string b) { return Path.Combine(a, b).Replace('\\', Path.DirectorySeparatorChar); }
        /// <summary>
        /// Joins left to right, so Combine("a", "b", "c") is Combine(Combine("a", "b"), "c").
        /// </summary>
        public static string Combine(string a, string b, string c) { return Combine(Combine(a, b), c); }

        /// <summary>
        /// Cached family name shared by every UIFont call. It stays null until the first call
        /// resolves it.
        /// </summary>
        private static string uiFamily;
        public static Font UIFont(float size) { return UIFont(size, FontStyle.Regular); }
        public static Font UIFont(float size, FontStyle style)
        {
            // The lookup runs once. It starts from the system default font's family and switches
            // only if the preferred family is found in the installed list. An exception while
            // enumerating leaves the default in place.
            if (uiFamily == null)
            {
                uiFamily = SystemFonts.DefaultFont.FontFamily.Name;
                try { foreach (FontFamily f in FontFamily.Families) if (f.Name == "Microsoft YaHei") { uiFamily = f.Name; break; } } catch { }
            }
            return new Font(uiFamily, size, style);
        }

        public static string Join(string separator, params string[] parts) { return string.Join(separator, parts); }
        public static string Join(string separator, string[] parts, int start, int count) { return string.Join(separator, parts, start, count); }
        public static string Join(string separator, List<string> parts) { return string.Join(separator, parts.ToArray()); }

        public static void AppendAllLines(string path, IEnumerable<string> lines) { File.AppendAllLines(path, lines, Encoding.UTF8); }
        public static void WriteAllLines(string path, IEnumerable<string> lines) { File.WriteAllLines(path, lines, Encoding.UTF8); }

        // 窗口比屏幕工作区大或跑出工作区时，缩小并挪回可见范围
        public static void FitFormToScreen(Form form)
        {
            try
            {
                Rectangle work = Screen.FromControl(form).WorkingArea;
                // Each dimension is clamped to the working area first. For example, a 2000-wide
                // form on a 1920-wide area becomes 1920 wide.
                int w = Math.Min(form.Width, work.Width), h = Math.Min(form.Height, work.Height);
                form.Size = new Size(w, h);
                // The left edge is limited to at most Right - w and at least Left, and the same
                // for the top. With a 1920-wide area at 0, w = 1920 and Left = 100 gives max(0,
                // min(100, 0)) = 0.
                form.Location = new Point(Math.Max(work.Left, Math.Min(form.Left, work.Right - w)), Math.Max(work.Top, Math.Min(form.Top, work.Bottom - h)));
            }
            catch { }
        }

        public static void EnableTls()
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // .NET Framework 4.8 的 Release 值为 528040；读到更低的值才提示并退出，读不到（非 Windows 运行库）不拦截
        public static void RequireNet48()
        {
            object release = null;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                    if (k != null) release = k.GetValue("Release");
            }
            catch { }
            // A missing key, a missing value or a non-integer value leaves release as something
            // other than an int, so startup continues. Only an int below the threshold shows the
            // message and exits with code 1.
            if (!(release is int) || (int)release >= 528040) return;
            MessageBox.Show("本工具需要 .NET Framework 4.8，请先安装后再运行。", "备份工具", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.Exit(1);
        }
    }
}
