/*
 * Manages a per-user autostart entry in the registry Run key, and holds small data types and a
 * JSON text extractor. Startup.Enabled checks whether a named value exists under that key, and
 * Startup.Set writes or removes it; both swallow any registry error. JsonHelper reads single
 * fields and array objects out of raw JSON text using regular expressions and bracket counting
 * instead of a parser.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    static class Startup
    {
        /// <summary>
        /// Returns false when the Run key is absent, when the value is missing, or when any
        /// exception is thrown while reading.
        /// </summary>
        public static bool Enabled(string key)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    return k != null && k.GetValue(key) != null;
            }
            catch { return false; }
        }
        public static void Set(string key, bool enabled, string args)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is absent, so writing works even
                // on a profile that has no Run key yet.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                {
                    // The executable path is quoted so a path with spaces stays one command, and
                    // args follow after a single space. For example, args "-min" gives
                    // "\"C:\\app.exe\" -min". Passing false to DeleteValue means a missing value
                    // is not an error.
                    if (enabled) k.SetValue(key, "\"" + Application.ExecutablePath + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args));
                    else k.DeleteValue(key, false);
                }
            }
            catch { }
        }
    }

    class SyncTask
    {
        public string LocalPath;
        public string RemotePath;
        public const string RootToken = "<ROOT>";
        public SyncTask(string l, string r) { LocalPath = l; RemotePath = r; }
        /// <summary>
        /// RootToken is shown as a readable label instead of the raw token.
        /// </summary>
        public override string ToString() { return LocalPath + "  <->  " + (RemotePath == RootToken ? "（整个存储目录）" : RemotePath); }
    }

    class AdInfo
    {
        public string Title;
        public string Summary;
        public string ImageUrl;
        public string LinkUrl;
        public string Placement;
        public bool HasImage { get { return !Net35.IsWhite(ImageUrl); } }
        /// <summary>
        /// HasText needs only one of Title or Summary to be non-blank according to Net35.IsWhite.
        /// </summary>
        public bool HasText { get { return !Net35.IsWhite(Title) || !Net35.IsWhite(Summary); } }
    }

    class ContactInfo
    {
        public string Type;          // wechat / alipay / email / qq ...
        public string Label;          // 显示标签
        public string Value;          // 账号 / 邮箱
        public string LinkUrl;        // 点击跳转
        public string QrcodeUrl;      // 收款码图
        public override string ToString() { return Label + "：" + Value; }
    }

    static class JsonHelper
    {
        public static string Match(string text, string pattern)
        {
            // Returns capture group 1 of the first match, passed through Regex.Unescape, or ""
            // when nothing matches. The pattern must define group 1.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, pattern, System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!m.Success) return "";
            return System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value);
        }

        // 用花括号计数法提取 JSON 数组中的逐个对象（比正则更健壮）
        public static System.Collections.Generic.List<string> MatchArray(string text, string arrayName)
        {
            System.Collections.Generic.List<string> objs = new System.Collections.Generic.List<string>();
            System.Text.RegularExpressions.Match mArr = System.Text.RegularExpressions.Regex.Match(text, "\"" + arrayName + "\"\\s*:\\s*\\[", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!mArr.Success) return objs;
            // start is just past the opening bracket, so depth begins at 1 and the loop stops
            // right after the matching close bracket.
            int start = mArr.Index + mArr.Length;
            int depth = 1;
            int end = start;
            while (end < text.Length && depth > 0)
            {
                if (text[end] == '[') depth++;
                else if (text[end] == ']') depth--;
                end++;
            }
            // An unclosed array yields an empty list rather than partial results.
            if (depth != 0) return objs;
            // end is one past the closing bracket, and the minus one drops it. For "items":
            // [{"a":1},{"b":[2]}], arr becomes {"a":1},{"b":[2]}.
            string arr = text.Substring(start, end - start - 1);
            int objStart = -1;
            int objDepth = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == '{')
                {
                    if (objDepth == 0) objStart = i;
                    objDepth++;
                }
                else if (arr[i] == '}')
                {
                    objDepth--;
                    // Only a brace that returns to depth zero completes an object, so nested
                    // objects stay inside their parent. The example above yields two strings.
                    if (objDepth == 0 && objStart >= 0)
                    {
                        objs.Add(arr.Substring(objStart, i - objStart + 1));
                        objStart = -1;
                    }
                }
            }
            return objs;
        }
    }
}
