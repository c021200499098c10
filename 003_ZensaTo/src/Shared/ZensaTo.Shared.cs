/*
 * Six sealed internal classes that only carry data: public fields with no methods and no checks,
 * so callers set and read every value directly, and any field may still hold its default.
 */
namespace ZensaTo.Shared
{
    internal sealed class PatchRecord
    {
        public string TargetKey;
        public string Target;
        /// <summary>The original as Harmony's wrapper names it: "Namespace.Type::Method".</summary>
        public string Original;
        public string Kind;
        public string MethodId;
        public string MethodName;
        public string TypeName;
        public string Assembly;
        public string Owner;
        public bool BoolPrefix;
        public int Index;
        public string[] Before;
        public string[] After;
        /// <summary>
        /// The only initialized field, so a new record starts with Priority 400 while all other
        /// fields are null, false or zero.
        /// </summary>
        public int Priority = 400;
    }

    internal sealed class KeySetting
    {
        public string Mod;
        public string Setting;
        public string Combo;
    }

    internal sealed class HandlerRecord
    {
        public string Event;
        public string MethodId;
        public string MethodName;
        public int TargetId;
        public string Mod;
    }

    internal sealed class PluginFile
    {
        public string Guid, Name, TypeName, Location, Hash;
        /// <summary>
        /// Held as a long, so file sizes beyond the int range fit.
        /// </summary>
        public long Length;
    }

    internal sealed class SyncRow
    {
        public string Mod;
        public bool Ready, ServerValues, Locked;
    }

    internal sealed class Finding
    {
        public string Key, Text;
    }
}
