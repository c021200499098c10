/*
 * Plain data record describing one content bundle attributed to a mod.
 */
namespace ZensaTo.Guard
{
    internal sealed class BundleEntry
    {
        public string Name;
        public string Mod;
        public string Source;
        public long Size;

        public bool Game;
    }
}
