/*
 * Trims an update address and turns null into an empty string.
 */
namespace ShortcutToolkit.Services
{
    // 更新地址规整：去掉首尾空白，其余原样使用（配置里写的地址直接生效）
    static class Mir13Endpoints
    {
        public static string NormalizeUpdateUrl(string url) { return url == null ? "" : url.Trim(); }
    }
}
