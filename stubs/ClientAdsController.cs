// Stand-in for the vendor's ad service (not rebuilt here): Attach shows no ads and does nothing,
// so ServerForm and ClientForm load as they do when no ad is served.
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    static class ClientAdsController
    {
        public static void Attach(Form form, string toolSlug, string product, int slot, bool enabled, string mode) { }
    }
}
