/*
 * Shared helpers: embedded icon loading, Base64 and hex encoding, HMAC-SHA256 signing, a
 * constant-time string compare, Unix-second time conversion and random nonces. A size check
 * refuses to let a very small source overwrite a much larger existing destination. DPAPI wrapping
 * protects stored secrets. EncryptSecret and DecryptSecret work as a pair: the "DPAPI:" prefix
 * written by one is how the other tells protected text from plain text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ShortcutToolkit.Tools.BackupTool
{
    static class Util
    {
        public const int PROTOCOL_VERSION = 2;
        public const int MIN_COMPAT_PROTOCOL = 2;

        // 云端>10KB 时若将要覆盖的本地文件<2KB → 提示防呆（异常小的覆盖本地）
        public static readonly bool SIZE_GUARD_ENABLED = true;
        public const long SIZE_GUARD_MIN_EXISTING = 10 * 1024;   // 门限1：云端文件 > 10 KB
        public const long SIZE_GUARD_MAX_INCOMING = 2 * 1024;    // 门限2：本地文件 < 2 KB

        // ===== 工具：加载应用内嵌图标（找不到返回系统默认图标）=====
        public static System.Drawing.Icon LoadAppIcon()
        {
            // Both branches return a clone that the caller owns and must dispose. Cloning the
            // system icon leaves the shared SystemIcons instance untouched, and cloning the loaded
            // icon gives a copy independent of the disposed stream and icon.
            using (System.IO.Stream st = typeof(Util).Assembly.GetManifestResourceStream("BackupTool.AppIcon.ico"))
            {
                if (st == null) return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
                using (System.Drawing.Icon ico = new System.Drawing.Icon(st)) return (System.Drawing.Icon)ico.Clone();
            }
        }

        public static string B64(string v) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(v)); }
        public static string UnB64(string v) { return Encoding.UTF8.GetString(Convert.FromBase64String(v)); }
        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            // Two lowercase hex digits per byte, so a 32-byte HMAC result becomes 64 characters.
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }
        public static string Hmac(string k, string v)
        {
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(k)))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(v)));
        }
        public static bool ConstEqual(string a, string b)
        {
            // OR-ing every character's XOR makes the loop always run the full length, so timing
            // does not depend on where the strings first differ. Only null or a length mismatch
            // exits early.
            if (a == null || b == null || a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= (a[i] ^ b[i]);
            return d == 0;
        }
        /// <summary>
        /// The value is converted to UTC first, so a Local time and its UTC equivalent give the
        /// same seconds. FromUnix returns a Utc-kind value.
        /// </summary>
        public static double Unix(DateTime t) { return (t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        public static DateTime FromUnix(double t) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t); }

        // 防呆判定：（仅开关启用时生效）双条件同时满足则拦截 —— 云端>10K 且 本地<2K
        public static bool SizeGuardBlocks(bool destExists, long destSize, bool srcExists, long srcSize)
        {
            if (!SIZE_GUARD_ENABLED) return false;
            if (!destExists || !srcExists) return false;       // 双方都存在才适用
            // Both edges are inclusive: a destination of exactly 10240 bytes and a source of
            // exactly 2048 bytes still block. For example, a 51200-byte destination and a
            // 1024-byte source return true.
            if (destSize < SIZE_GUARD_MIN_EXISTING) return false; // 门限1：云端必须 > 10KB
            if (srcSize > SIZE_GUARD_MAX_INCOMING) return false;  // 门限2：本地必须 < 2KB
            return true;
        }

        // 加密体传输需要的随机 nonce（小写 hex）
        public static string Nonce()
        {
            // 24 random bytes become a 48-character hex string.
            byte[] b = new byte[24];
            new RNGCryptoServiceProvider().GetBytes(b);
            return Hex(b);
        }

        // ===== 本地设置中密钥的 DPAPI 加密存储（CurrentUser 作用域）=====
        // 防止设置文件可被拷贝到他机解密。若加密失败则退回明文（不影响功能）。
        public static string EncryptSecret(string plain)
        {
            // Null or empty input is returned as is, so it never gets the prefix.
            if (string.IsNullOrEmpty(plain)) return plain;
            try
            {
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
                return "DPAPI:" + Convert.ToBase64String(cipher);
            }
            catch { return plain; }
        }
        public static string DecryptSecret(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            if (stored.StartsWith("DPAPI:"))
            {
                try
                {
                    // Substring(6) drops the six-character "DPAPI:" prefix before Base64 decoding.
                    byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(6)), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch { return stored.Substring(6); } // 解密失败（非本用户）→ 退回原文
            }
            return stored; // 旧版明文，原样返回（向后兼容）
        }
    }
}
