/*
 * Appends timestamped, level-tagged lines to a per-day UTF-8 log file next to the executable.
 * Every public method goes through one private writer, which serializes the appends under a lock
 * and swallows any failure.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 运行日志：程序目录下按天写 backup_yyyy-MM-dd.log（「查看日志」打开的就是它）；写失败不抛异常
    static class Logger
    {
        private static readonly object sync = new object();
        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        public static void Error(string message, Exception e) { Write("ERROR", message + (e == null ? "" : " - " + e.GetType().Name + ": " + e.Message)); }

        private static void Write(string level, string message)
        {
            try
            {
                DateTime now = DateTime.Now;
                string path = Net35.Combine(Application.StartupPath, "backup_" + now.ToString("yyyy-MM-dd") + ".log");
                // The file name uses the local date, so entries written after midnight go to the
                // next day's file. The lock stops threads in this process from interleaving their
                // appends.
                lock (sync) File.AppendAllText(path, now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
