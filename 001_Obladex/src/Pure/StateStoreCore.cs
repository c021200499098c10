/*
 * Holds one store's key-value map together with its revision, byte total and limits, and turns
 * writes into deltas and snapshots. On the server, TrySet runs Check, applies the value, bumps
 * Revision and records the key as pending; TakeDelta later gathers the pending keys into one delta
 * covering the revisions since. On a client, ApplySnapshot replaces the map and ApplyDelta folds
 * in later deltas, both reporting each key that changed. Every change to a held value goes through
 * Put, which keeps Bytes and the shared StateBudget moving together.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    // One store's copy of its data, and nothing of how it reaches the game or a
    // client.
    //
    // On the server this is the store's only copy. On a client it is always a
    // whole one or nothing: a delta whose `From` is ahead of this is a `Gap`
    // rather than being guessed at.
    internal sealed class StateStoreCore
    {
        public readonly string Id;
        public readonly int MaxEntries;
        public readonly int MaxBytes;

        StateBudget _budget;

        /// <summary>
        /// Bumped by one for each applied TrySet; a client instead takes it from the snapshot or
        /// delta it applies.
        /// </summary>
        public long Revision;
        public long Bytes;
        public bool HasSnapshot;
        public bool Live;       // a client's: has been given a snapshot to start from
        /// <summary>
        /// While set, ApplyDelta ignores deltas; ApplySnapshot and Clear reset it.
        /// </summary>
        public bool Resyncing;
        public int ServerSchema;

        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        // Changes made since the last delta was taken, in the order they were
        // first made.
        readonly Dictionary<string, string> _pending = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds each key once, while _pending keeps that key's latest value, so three sets of one
        /// key produce a single entry.
        /// </summary>
        readonly List<string> _pendingOrder = new List<string>();
        /// <summary>
        /// The revision before the first pending change, or -1 when nothing is pending.
        /// </summary>
        long _pendingFrom = -1;

        public readonly ReadyGate Gate = new ReadyGate();

        public StateStoreCore(string id, int maxEntries, int maxBytes)
        {
            if (StateLimits.StoreIdProblem(id) != null) throw new ArgumentException(StateLimits.StoreIdProblem(id));
            if (maxEntries < 0 || maxEntries > StateLimits.MaxEntries) throw new ArgumentException("maxEntries " + maxEntries + " is outside 0..16384");
            if (maxBytes < 0 || maxBytes > StateLimits.MaxStoreBytes) throw new ArgumentException("maxBytes " + maxBytes + " is outside 0..4194304");
            Id = id;
            // Zero means the top limit, so maxEntries 0 gives 16384.
            MaxEntries = maxEntries == 0 ? StateLimits.MaxEntries : maxEntries;
            MaxBytes = maxBytes == 0 ? StateLimits.MaxStoreBytes : maxBytes;
        }

        public int Count => _values.Count;
        public bool HasPending => _pendingOrder.Count > 0;

        public void UseBudget(StateBudget budget)
        {
            // Moves this store's Bytes from the old budget to the new one, so each budget's total
            // stays right when a store changes hands; null detaches it.
            if (_budget != null) _budget.Used -= Bytes;
            _budget = budget;
            if (_budget != null) _budget.Used += Bytes;
        }

        public string Get(string key, string fallback)
        {
            string v;
            // The null check matters because the dictionary throws on a null key.
            return key != null && _values.TryGetValue(key, out v) ? v : fallback;
        }

        public bool Contains(string key) { return key != null && _values.ContainsKey(key); }

        public List<string> SortedKeys(string prefix)
        {
            var keys = new List<string>();
            foreach (var k in _values.Keys)
                if (string.IsNullOrEmpty(prefix) || k.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(k);
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        public Dictionary<string, string> Copy()
        {
            return new Dictionary<string, string>(_values, StringComparer.Ordinal);
        }

        // ----------------------------------------------------------- writing ---

        // The bytes one held entry costs, for the store's limit and the budget.
        public static long Cost(string key, string value)
        {
            // A null value costs nothing, so a removal frees the whole entry; a held entry costs
            // its text bytes plus 8.
            if (value == null) return 0;
            return StateLimits.TextBytes(key) + StateLimits.TextBytes(value) + StateLimits.EntryOverheadBytes;
        }

        public StateResult Check(string key, string value, bool checkExpected, string expected, out string reason)
        {
            reason = "";
            // The order matters: key, value, expected, unchanged, then limits. A stale expected
            // value therefore gives Conflict even when the new value equals the one held.
            string problem = StateLimits.KeyProblem(key);
            if (problem != null) { reason = problem; return StateResult.BadKey; }
            var r = StateLimits.ValueCheck(value, out reason);
            if (r != StateResult.Applied) return r;

            string have;
            bool had = _values.TryGetValue(key, out have);
            if (!had) have = null;
            if (checkExpected && !string.Equals(have, expected, StringComparison.Ordinal))
            { reason = "the value changed meanwhile"; return StateResult.Conflict; }
            if (string.Equals(have, value, StringComparison.Ordinal)) return StateResult.Unchanged;

            // A removal skips every limit, so it is never TooLarge.
            if (value != null)
            {
                // The entry limit applies only to a new key; replacing an existing one never hits
                // it.
                if (!had && _values.Count >= MaxEntries)
                { reason = "the store holds " + MaxEntries + " entries, its limit"; return StateResult.TooLarge; }
                // how much the held bytes would grow by
                long size = Cost(key, value) - Cost(key, have);
                // Example: replacing a value that costs 40 with one that costs 70 grows Bytes by
                // 30, so with Bytes at 80 and MaxBytes 100 the result is TooLarge.
                if (Bytes + size > MaxBytes)
                { reason = "the store would be over " + MaxBytes + " bytes"; return StateResult.TooLarge; }
                // The budget is checked only when the store grows, so a shrinking change passes
                // even when the budget is already over.
                if (_budget != null && size > 0 && _budget.Used + size > _budget.Max)
                { reason = "all stores together would be over " + _budget.Max + " bytes"; return StateResult.TooLarge; }
            }
            return StateResult.Applied;
        }

        // Apply one change to this copy and record it to go out in the next
        // delta. The change is not checked against who is allowed to make it;
        // the caller does that.
        public StateResult TrySet(string key, string value, bool checkExpected, string expected, out StateChange change, out string reason)
        {
            change = null;
            var r = Check(key, value, checkExpected, expected, out reason);
            if (r != StateResult.Applied) return r;

            // Read before Put so the change record carries the value being replaced.
            string old = Get(key, null);
            Put(key, value);
            // Set before Revision++, so starting from revision 10, two sets produce a delta From
            // 10 To 12.
            if (_pendingFrom < 0) _pendingFrom = Revision;
            if (!_pending.ContainsKey(key)) _pendingOrder.Add(key);
            _pending[key] = value;
            Revision++;
            change = new StateChange(Id, key, old, value, false);
            return StateResult.Applied;
        }

        void Put(string key, string value)
        {
            string old;
            bool had = _values.TryGetValue(key, out old);
            // Bytes and the budget move by the same difference in cost.
            long delta = Cost(key, value) - (had ? Cost(key, old) : 0);
            if (value == null) _values.Remove(key); else _values[key] = value;
            Bytes += delta;
            if (_budget != null) _budget.Used += delta;
        }

        // What has been applied since the last delta, and that is cleared.
        // Takes nothing when nothing has been applied.
        public StateDelta TakeDelta()
        {
            // Returns null rather than an empty delta, which ReadDelta would refuse.
            if (_pendingOrder.Count == 0) return null;
            var d = new StateDelta { StoreId = Id, From = _pendingFrom, To = Revision };
            // Entries follow first-change order and carry each key's latest value, where null
            // means removal.
            foreach (var k in _pendingOrder) d.Entries.Add(new StateEntry(k, _pending[k]));
            DropPending();
            return d;
        }

        public void DropPending() { _pending.Clear(); _pendingOrder.Clear(); _pendingFrom = -1; }

        public StateSnapshot Snapshot(int schema)
        {
            var s = new StateSnapshot { StoreId = Id, Schema = schema, Revision = Revision };
            // Ordinal key order, which ReadSnapshot requires.
            foreach (var k in SortedKeys(null)) s.Entries.Add(new StateEntry(k, _values[k]));
            return s;
        }

        // ---------------------------------------------------------- persist ---

        // Load what a file held, keeping every entry that fits, and return the
        // keys that did not.
        public List<string> LoadPersisted(IDictionary<string, string> values)
        {
            var dropped = new List<string>();
            if (values == null) return dropped;
            var keys = new List<string>(values.Keys);
            // Loaded in ordinal order, so the same input always keeps and drops the same keys once
            // limits run out.
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                string reason;
                // Null values are skipped without being reported. Revision and the pending list
                // are left alone, so loading sends nothing out.
                var r = values[k] == null ? StateResult.Unchanged : Check(k, values[k], false, null, out reason);
                if (r == StateResult.Applied) Put(k, values[k]);
                else if (r != StateResult.Unchanged) dropped.Add(k);
            }
            return dropped;
        }

        public void Clear()
        {
            // Gives this store's bytes back to the budget before zeroing them; the budget itself
            // stays attached.
            if (_budget != null) _budget.Used -= Bytes;
            _values.Clear(); DropPending();
            Revision = 0; Bytes = 0;
            HasSnapshot = false; Live = false; Resyncing = false;
            ServerSchema = 0;
        }

        // ------------------------------------------------- applying (client) ---

        // Replace this copy with a snapshot and a revision, returning what
        // changed so it can be told to whoever watches it. A key the snapshot
        // does not carry is reported as removed.
        public List<StateChange> ApplySnapshot(StateSnapshot s)
        {
            var changes = new List<StateChange>();
            var after = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in s.Entries) after[e.Key] = e.Value;

            // The union of held and incoming keys, sorted so the changes are reported in key
            // order.
            var keys = new List<string>(_values.Keys);
            foreach (var k in after.Keys) if (!_values.ContainsKey(k)) keys.Add(k);
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                string was = Get(k, null);
                string now;
                if (!after.TryGetValue(k, out now)) now = null;
                if (string.Equals(was, now, StringComparison.Ordinal)) continue;
                // Only keys whose value differs are touched, and a key missing from the snapshot
                // is put as null, which removes it.
                Put(k, now);
                changes.Add(new StateChange(Id, k, was, now, true));
            }
            // Revision and schema are taken from the server as they come, not derived locally.
            Revision = s.Revision;
            ServerSchema = s.Schema;
            HasSnapshot = true; Resyncing = false; Live = true;
            return changes;
        }

        // Fold a delta into this copy. `Gap` is the signal to ask for a whole
        // copy again.
        public DeltaFit ApplyDelta(StateDelta d, List<StateChange> changes)
        {
            // Deltas that arrive while a whole copy is awaited are dropped; the snapshot that ends
            // the resync supersedes them.
            if (Resyncing) return DeltaFit.Ignored;
            // With no snapshot there is nothing to fold a delta into, so the caller is asked for a
            // whole copy.
            if (!HasSnapshot) return DeltaFit.Gap;
            var fit = StateDeltaRule.Classify(Revision, d.From, d.To);
            if (fit != DeltaFit.Apply) return fit;
            foreach (var e in d.Entries)
            {
                string was = Get(e.Key, null);
                if (string.Equals(was, e.Value, StringComparison.Ordinal)) continue;
                Put(e.Key, e.Value);
                changes.Add(new StateChange(Id, e.Key, was, e.Value, false));
            }
            // Revision jumps to To; keys that already held the delta's value are skipped and get
            // no change record.
            Revision = d.To;
            return fit;
        }
    }
}
