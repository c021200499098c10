/*
 * Plain data records for one object in a loaded world and for one logged event, each carrying a
 * Mod name, with no behaviour of their own.
 */
namespace ZensaTo.Shared
{
    /// <summary>One object in a loaded world.</summary>
    internal sealed class LiveObject
    {
        public string Name;
        public string Mod;
        public string Kind;
        public long Owner;
        public float X;
        public float Z;
        public bool CreatedHere;
    }

    internal sealed class LiveEvent
    {
        public string Kind;
        public string Mod;
        public string Text;
        public string Time;
    }
}
