/*
 * A registry where mods offer services under ids of the form "<GUID>/<name>", each with a version
 * and a declared type, and ask for them directly or by callback. Provide stores the first offer
 * per id and gathers queued callbacks that now match. Find and WhenAvailable test an offer against
 * the caller's minimum version and wanted type through Mismatch. WhyMissing and Describe turn the
 * same state into report text. All table state sits behind one lock, and callbacks leave only
 * through ready lists, so the caller runs them after the call returns.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    /// <summary>
    /// A service version. The numbers compare as sizes, not as words, so
    /// 0.10.0 is newer than 0.8.2.
    /// </summary>
    public struct SemVer : IComparable<SemVer>, IEquatable<SemVer>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;

        public SemVer(int major, int minor, int patch)
        {
            // Negative parts are clamped, so new SemVer(-1, 2, 3) equals 0.2.3.
            Major = major < 0 ? 0 : major;
            Minor = minor < 0 ? 0 : minor;
            Patch = patch < 0 ? 0 : patch;
        }

        /// <summary>Accepts "1", "1.2" and "1.2.3"; anything from the first '-', '+' or space on is dropped.</summary>
        public static bool TryParse(string text, out SemVer version)
        {
            version = default(SemVer);
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            // The cut follows trimming, so "1.2.3-beta+7" and "1.2.3 build" both read as 1.2.3;
            // text starting with '-' leaves an empty part and fails.
            int cut = t.IndexOfAny(new char[] { '-', '+', ' ' });
            if (cut >= 0) t = t.Substring(0, cut);
            string[] parts = t.Split('.');
            // Up to four parts are accepted but only three are read; missing parts stay zero, so
            // "1.2" is 1.2.0.
            if (parts.Length == 0 || parts.Length > 4) return false;
            int[] n = new int[3];
            for (int i = 0; i < parts.Length && i < 3; i++)
                if (!int.TryParse(parts[i], out n[i]) || n[i] < 0) return false;
            version = new SemVer(n[0], n[1], n[2]);
            return true;
        }

        public static SemVer Parse(string text)
        {
            SemVer v;
            if (!TryParse(text, out v)) throw new FormatException("Not a version: '" + text + "'");
            return v;
        }

        /// <summary>-1 when this is older, 0 when equal, 1 when newer.</summary>
        public int CompareTo(SemVer other)
        {
            // The first differing field decides: 0.10.0 against 0.8.2 is settled by minor 10 over
            // 8.
            if (Major != other.Major) return Major.CompareTo(other.Major);
            if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        public bool Equals(SemVer other) { return CompareTo(other) == 0; }
        public override bool Equals(object obj) { return obj is SemVer && Equals((SemVer)obj); }
        /// <summary>
        /// Built from the same three fields Equals compares, so equal versions hash alike.
        /// </summary>
        public override int GetHashCode() { return (Major * 397 ^ Minor) * 397 ^ Patch; }
        public override string ToString() { return Major + "." + Minor + "." + Patch; }

        public static bool operator ==(SemVer a, SemVer b) { return a.CompareTo(b) == 0; }
        public static bool operator !=(SemVer a, SemVer b) { return a.CompareTo(b) != 0; }
        public static bool operator <(SemVer a, SemVer b) { return a.CompareTo(b) < 0; }
        public static bool operator >(SemVer a, SemVer b) { return a.CompareTo(b) > 0; }
        public static bool operator <=(SemVer a, SemVer b) { return a.CompareTo(b) <= 0; }
        public static bool operator >=(SemVer a, SemVer b) { return a.CompareTo(b) >= 0; }
    }

    /// <summary>
    /// Services that mods provide, and the callbacks waiting for them. Nothing
    /// here calls a callback: callbacks that became ready are handed back through
    /// the <c>ready</c> lists so the caller can invoke them outside the lock.
    /// </summary>
    internal sealed class ServiceTable
    {
        /// <summary>
        /// One accepted offer. Type checks run against DeclaredType, which may be an interface
        /// rather than the object's runtime class.
        /// </summary>
        internal sealed class Entry
        {
            public string Id;
            public object Service;
            public Type DeclaredType;
            public SemVer Version;
            public string Owner;
        }

        /// <summary>
        /// A queued WhenAvailable request, removed only when Provide brings a matching offer for
        /// its id.
        /// </summary>
        private sealed class Waiter
        {
            public string Id;
            public Type Wanted;
            public SemVer Minimum;
            public Action<object> Callback;
            public string Consumer;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly List<Waiter> _waiters = new List<Waiter>();
        /// <summary>
        /// Per id, the consumer names that asked, whether or not anyone provides it; Describe uses
        /// this to list unprovided ids.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _consumers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        internal const int MaxIdLength = 200;

        /// <summary>
        /// Must start with the providing mod's own GUID and '/'. Returns null when
        /// acceptable, otherwise the reason.
        /// </summary>
        internal static string CheckId(string id, out string guid)
        {
            guid = null;
            if (string.IsNullOrEmpty(id)) return "the service id is empty";
            if (id.Length > MaxIdLength) return "the service id is longer than " + MaxIdLength + " characters";
            // "com.a.b/maps" yields guid "com.a.b", while "/maps" and "com.a.b/" are refused. Only
            // the first slash splits, so later slashes belong to the name.
            int slash = id.IndexOf('/');
            if (slash <= 0 || slash == id.Length - 1)
                return "the service id '" + id + "' must be '<your plugin GUID>/<name>'";
            for (int i = 0; i < id.Length; i++)
                if (char.IsWhiteSpace(id[i]) || char.IsControl(id[i]))
                    return "the service id '" + id + "' contains a space or control character";
            guid = id.Substring(0, slash);
            return null;
        }

        /// <summary>
        /// First provider wins: a second attempt is refused rather than letting a
        /// later mod take over. Returns null on success, otherwise a reason a
        /// provider can log. Ready listeners are returned out through <paramref name="ready"/>.
        /// </summary>
        internal string Provide(
            string id, object service, Type declaredType, string version,
            string owner, Func<string, string> ownerCheck,
            List<KeyValuePair<Action<object>, string>> ready)
        {
            string guid;
            string refused = CheckId(id, out guid);
            if (refused != null) return refused;
            if (service == null) return "the service object for '" + id + "' is null";
            // Without a declared type the runtime class is used, and a consumer asking for one of
            // its interfaces still matches through IsAssignableFrom.
            if (declaredType == null) declaredType = service.GetType();
            SemVer v;
            if (!SemVer.TryParse(version, out v))
                return "the version '" + version + "' of '" + id + "' is not a version like 1.2.0";
            // ownerCheck gets only the GUID part and can refuse with its own reason; it runs
            // before the lock is taken.
            string ownerProblem = ownerCheck == null ? null : ownerCheck(guid);
            if (ownerProblem != null) return ownerProblem;

            lock (_lock)
            {
                Entry existing;
                // The first offer for an id stays; later ones are refused, never merged.
                if (_entries.TryGetValue(id, out existing))
                    return "'" + id + "' is already provided by " + existing.Owner
                        + " (one provider per id; the first one stays)";
                _entries[id] = new Entry
                {
                    Id = id, Service = service, DeclaredType = declaredType,
                    Version = v, Owner = owner ?? guid,
                };
                // Waiters for this id that pass Mismatch move to ready and leave the list; i--
                // revisits the slot the removal shifted. Waiters that fail stay queued. With a
                // null ready list a matching waiter is still removed.
                for (int i = 0; i < _waiters.Count; i++)
                {
                    Waiter w = _waiters[i];
                    if (!string.Equals(w.Id, id, StringComparison.Ordinal)) continue;
                    if (Mismatch(_entries[id], w.Wanted, w.Minimum) != null) continue;
                    if (ready != null) ready.Add(new KeyValuePair<Action<object>, string>(w.Callback, w.Consumer));
                    _waiters.RemoveAt(i);
                    i--;
                }
            }
            return null;
        }

        /// <summary>
        /// Answers a direct lookup. Returns null when the service came back,
        /// otherwise the reason that a consumer can log.
        /// </summary>
        internal string Find(string id, Type wanted, string minimumVersion,
            Func<string, bool> installed, string consumer, out object service)
        {
            service = null;
            string guid;
            string refused = CheckId(id, out guid);
            if (refused != null) return refused;
            SemVer minimum;
            // A null or empty minimum fails TryParse; "0" parses as 0.0.0, which every version
            // meets.
            if (!SemVer.TryParse(minimumVersion, out minimum))
                return "the minimum version '" + minimumVersion + "' is not a version like 1.2.0";

            lock (_lock)
            {
                // The ask is recorded before the lookup, so failed lookups also show in Describe.
                Note(id, consumer);
                Entry e;
                if (!_entries.TryGetValue(id, out e))
                    return Absent(id, guid, installed);
                string mismatch = Mismatch(e, wanted, minimum);
                if (mismatch != null) return mismatch;
                service = e.Service;
                return null;
            }
        }

        /// <summary>
        /// Registers a callback for when the service is there and matches. If it
        /// already is, the callback is handed back through <paramref name="ready"/> at once.
        /// </summary>
        internal string WhenAvailable(string id, Type wanted, string minimumVersion,
            Action<object> callback, string consumer, List<KeyValuePair<Action<object>, string>> ready)
        {
            string guid;
            string refused = CheckId(id, out guid);
            if (refused != null) return refused;
            if (callback == null) return "the callback for '" + id + "' is null";
            SemVer minimum;
            if (!SemVer.TryParse(minimumVersion, out minimum))
                return "the minimum version '" + minimumVersion + "' is not a version like 1.2.0";

            lock (_lock)
            {
                Note(id, consumer);
                Entry e;
                // An offer that exists but fails the check does not answer now: the callback is
                // queued as for an absent id, and only a later Provide tests it again.
                if (_entries.TryGetValue(id, out e) && Mismatch(e, wanted, minimum) == null)
                {
                    if (ready != null) ready.Add(new KeyValuePair<Action<object>, string>(callback, consumer));
                    return null;
                }
                _waiters.Add(new Waiter
                {
                    Id = id, Wanted = wanted, Minimum = minimum,
                    Callback = callback, Consumer = consumer,
                });
            }
            return null;
        }

        /// <summary>
        /// Why nothing answers, for a report to print without anyone asking first.
        /// Null when the service is there.
        /// </summary>
        internal string WhyMissing(string id, Func<string, bool> installed)
        {
            string guid;
            string refused = CheckId(id, out guid);
            if (refused != null) return refused;
            lock (_lock)
                return _entries.ContainsKey(id) ? null : Absent(id, guid, installed);
        }

        /// <summary>
        /// Everything currently offered, for a report. Sorted by id so two
        /// reports from the same state read the same. Ids asked for that nobody
        /// provides are listed too.
        /// </summary>
        internal string Describe()
        {
            StringBuilder sb = new StringBuilder();
            lock (_lock)
            {
                // Ids asked for but unprovided are added so they print with "no provider".
                List<string> ids = new List<string>(_entries.Keys);
                foreach (string asked in _consumers.Keys)
                    if (!_entries.ContainsKey(asked)) ids.Add(asked);
                // Ordinal sorting gives the same order for the same state.
                ids.Sort(StringComparer.Ordinal);
                foreach (string id in ids)
                {
                    Entry e;
                    if (_entries.TryGetValue(id, out e))
                        sb.Append(id).Append(' ').Append(e.Version).Append(", ")
                          .Append(TypeName(e.DeclaredType)).Append(", by ").Append(e.Owner);
                    else
                        sb.Append(id).Append(": no provider");
                    HashSet<string> asked;
                    if (_consumers.TryGetValue(id, out asked) && asked.Count > 0)
                    {
                        List<string> names = new List<string>(asked);
                        names.Sort(StringComparer.Ordinal);
                        sb.Append("; asked for by ").Append(string.Join(", ", names.ToArray()));
                    }
                    // Waiters are counted by scanning the whole list once per id. A line reads
                    // like "a/b 1.2.0, IMap, by a; asked for by c, d; 2 callbacks wait".
                    int waits = 0;
                    foreach (Waiter w in _waiters)
                        if (string.Equals(w.Id, id, StringComparison.Ordinal)) waits++;
                    if (waits > 0) sb.Append("; ").Append(waits).Append(waits == 1 ? " callback waits" : " callbacks wait");
                    sb.Append('\n');
                }
            }
            // An empty table gives the fixed sentence; otherwise the final newline is trimmed.
            return sb.Length == 0 ? "No mod services." : sb.ToString().TrimEnd('\n');
        }

        internal int Count { get { lock (_lock) return _entries.Count; } }

        private void Note(string id, string consumer)
        {
            // Asks with a null or empty consumer are not recorded.
            if (string.IsNullOrEmpty(consumer)) return;
            HashSet<string> asked;
            if (!_consumers.TryGetValue(id, out asked))
                _consumers[id] = asked = new HashSet<string>(StringComparer.Ordinal);
            // At most 64 names are kept per id; later new names are dropped and earlier ones stay.
            if (asked.Count < 64) asked.Add(consumer);
        }

        private static string Absent(string id, string guid, Func<string, bool> installed)
        {
            // installed receives the GUID part; a null test counts as not installed.
            bool there = installed != null && installed(guid);
            return "'" + id + "': " + guid + (there
                ? " is installed but does not provide it (not yet, or not in this version)"
                : " is not installed");
        }

        /// <summary>
        /// Null when the entry satisfies the ask. A consumer may ask for a supertype.
        /// </summary>
        internal static string Mismatch(Entry e, Type wanted, SemVer minimum)
        {
            // Version is checked before type, so an old offer of the wrong type reports only the
            // version.
            if (e.Version < minimum)
                return "'" + e.Id + "': version " + e.Version + " is older than the "
                    + minimum + " you need (update " + e.Owner + ")";
            // A null or object type accepts anything; otherwise the declared type must be the
            // wanted type or derive from or implement it.
            if (wanted == null || wanted == typeof(object) || wanted.IsAssignableFrom(e.DeclaredType))
                return null;
            // The same full name without assignability means two distinct Type objects, such as
            // when each mod ships its own copy of the contract assembly; the message names both
            // assemblies.
            if (string.Equals(wanted.FullName, e.DeclaredType.FullName, StringComparison.Ordinal))
                return "'" + e.Id + "': type mismatch: " + e.Owner + " provides " + e.DeclaredType.FullName
                    + " from " + AssemblyName(e.DeclaredType) + ", you asked for the same name from "
                    + AssemblyName(wanted) + " (both mods must use one contract DLL)";
            return "'" + e.Id + "': type mismatch: " + e.Owner + " provides " + TypeName(e.DeclaredType)
                + ", you asked for " + TypeName(wanted);
        }

        private static string AssemblyName(Type t) { return t.Assembly.GetName().Name; }

        internal static string TypeName(Type t)
        {
            if (t == null) return "?";
            if (!t.IsGenericType) return t.Name;
            string head = t.Name;
            int tick = head.IndexOf('`');
            // Drops the arity suffix from CLR names, so List`1 becomes List.
            if (tick >= 0) head = head.Substring(0, tick);
            Type[] args = t.GetGenericArguments();
            string[] parts = new string[args.Length];
            // Recursion prints nested arguments fully, as in Dictionary<String, List<Int32>>.
            for (int i = 0; i < args.Length; i++) parts[i] = TypeName(args[i]);
            return head + "<" + string.Join(", ", parts) + ">";
        }
    }
}
