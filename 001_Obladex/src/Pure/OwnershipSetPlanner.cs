/*
 * Plans ownership requests for a set of objects without sending any itself. OwnershipSetRules
 * holds the limits and clamps them; Update replaces the wanted set while keeping each object's
 * known state; TakeRequests picks which keys to ask for now, needed ones first, within a limit on
 * requests to owned objects and a minimum gap between them. Tick turns each pick into a call to
 * the supplied request delegate, and OnResult feeds each answer back, matched by ticket, to set
 * back-off times or mark an owner as silent.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    internal struct SetCandidate
    {
        public ObjectKey Key;
        // 0 when nobody owns it.
        public long Owner;
        /// <summary>
        /// Already owned by this side; such entries are never requested.
        /// </summary>
        public bool Mine;
        // Needed parts are asked for before the others.
        public bool Needed;

        public SetCandidate(ObjectKey key, long owner, bool mine, bool needed)
        {
            Key = key;
            Owner = owner;
            Mine = mine;
            Needed = needed;
        }
    }

    internal sealed class OwnershipSetRules
    {
        public const float NotOwnerRetry = 1f;

        /// <summary>
        /// After Normalized, limited to 1..16 requests at once to objects that have an owner.
        /// </summary>
        public int MaxPending = 4;
        public float MinGap = 0.1f;
        public float Keep = 10f;
        public float BusyRetry = 5f;
        public float NoAccessRetry = 30f;
        public float SilentOwner = 60f;
        public float Timeout = 3f;

        /// <summary>
        /// Returns a clamped copy: MaxPending 0 becomes 1 and 40 becomes 16, Keep 20 becomes 10,
        /// Timeout 0.2 becomes 0.5, and NaN or negative times become 0.
        /// </summary>
        public OwnershipSetRules Normalized()
        {
            return new OwnershipSetRules
            {
                MaxPending = Math.Max(1, Math.Min(16, MaxPending)),
                MinGap = Fix(MinGap),
                Keep = Math.Min(10f, Fix(Keep)),
                BusyRetry = Fix(BusyRetry),
                NoAccessRetry = Fix(NoAccessRetry),
                SilentOwner = Fix(SilentOwner),
                Timeout = Math.Max(0.5f, Fix(Timeout)),
            };
        }

        private static float Fix(float v)
        {
            if (float.IsNaN(v) || v < 0f)
                return 0f;
            // Only positive infinity gets here, since negative infinity already failed the v < 0
            // test; it becomes an hour.
            if (float.IsInfinity(v))
                return 3600f;
            return v;
        }
    }

    // Not a Unity type: it takes a list in and gives the keys to ask for back, and the
    // mod turns those into protocol requests.
    internal sealed class OwnershipSetPlanner
    {
        private readonly OwnershipSetRules _rules;
        private readonly Dictionary<ObjectKey, Entry> _entries = new Dictionary<ObjectKey, Entry>();
        private readonly List<Entry> _order = new List<Entry>();
        /// <summary>
        /// Owner id to the time until which that owner is skipped after not answering.
        /// </summary>
        private readonly Dictionary<long, float> _silentOwners = new Dictionary<long, float>();
        private readonly List<ObjectKey> _take = new List<ObjectKey>();
        /// <summary>
        /// Negative infinity, so the first request is never held back by MinGap.
        /// </summary>
        private float _lastStart = float.NegativeInfinity;
        /// <summary>
        /// Tickets start at 1, so a TicketOf result of 0 means no ask is in progress.
        /// </summary>
        private long _nextTicket = 1;

        public OwnershipSetPlanner(OwnershipSetRules rules)
        {
            _rules = (rules ?? new OwnershipSetRules()).Normalized();
        }

        public OwnershipSetRules Rules { get { return _rules; } }
        public int Count { get { return _order.Count; } }
        /// <summary>
        /// Entries with an ask in progress, found by scanning the whole list on each read.
        /// </summary>
        public int Pending
        {
            get
            {
                int n = 0;
                foreach (Entry e in _order)
                    if (e.Asking)
                        n++;
                return n;
            }
        }
        public int Owned
        {
            get
            {
                int n = 0;
                foreach (Entry e in _order)
                    if (e.Mine)
                        n++;
                return n;
            }
        }

        public bool IsWanted(ObjectKey key)
        {
            return _entries.ContainsKey(key);
        }

        // Keeps the new list and its order, and keeps what is already known about the parts
        // the two lists share.
        public void Update(IList<SetCandidate> wanted, float now)
        {
            // Keys missing from the new list are dropped, even ones being asked for, and a later
            // result for them finds no entry and is ignored.
            var fresh = new Dictionary<ObjectKey, Entry>();
            _order.Clear();

            if (wanted != null)
                foreach (SetCandidate c in wanted)
                {
                    Entry previous;
                    // A key listed twice keeps its first position and is needed if any copy is.
                    if (fresh.TryGetValue(c.Key, out previous))
                    {
                        previous.Needed = previous.Needed || c.Needed;
                        continue;
                    }

                    Entry e;
                    if (_entries.TryGetValue(c.Key, out e))
                    {
                        // A different owner than before means an answer we had given up on
                        // is worth asking for again.
                        if (c.Owner != e.LastOwner)
                        {
                            e.RetryAt = 0f;
                            e.LastOwner = c.Owner;
                        }
                        // Losing ownership marks the part Lost and backs off for Keep seconds;
                        // this runs after the owner-change reset, so with Keep 10 at time 50 the
                        // next ask waits until 60 even if the owner changed too.
                        if (e.Mine && !c.Mine)
                        {
                            e.Lost = true;
                            e.RetryAt = now + _rules.Keep;
                        }
                        e.Mine = c.Mine;
                    }
                    else
                        e = new Entry { Key = c.Key, LastOwner = c.Owner, Mine = c.Mine };

                    // Ownership regained clears the lost mark.
                    if (e.Mine)
                        e.Lost = false;
                    e.Needed = c.Needed;
                    fresh[c.Key] = e;
                    _order.Add(e);
                }

            _entries.Clear();
            foreach (KeyValuePair<ObjectKey, Entry> kv in fresh)
                _entries[kv.Key] = kv.Value;
        }

        // The keys that should be asked for right now.
        public int TakeRequests(float now, List<ObjectKey> into)
        {
            int taken = 0;
            // Asks already in progress count toward MaxPending, except those for unclaimed parts.
            int inFlight = 0;
            foreach (Entry e in _order)
                if (e.Asking && e.AskedOwner != 0)
                    inFlight++;
            // Two passes: needed parts go first.
            for (int pass = 0; pass < 2; pass++)
            {
                bool neededOnly = pass == 0;
                foreach (Entry e in _order)
                {
                    // Pass 0 takes only needed entries and pass 1 only the rest, so each entry is
                    // looked at once per call.
                    if (e.Needed != neededOnly || e.Mine || e.Asking)
                        continue;
                    if (now < e.RetryAt)
                        continue;
                    // A lost part is only worth asking for again while it is needed.
                    if (e.Lost && !e.Needed)
                        continue;
                    // Its owner did not answer lately.
                    if (IsSilent(e.LastOwner, now))
                        continue;

                    bool unclaimed = e.LastOwner == 0;

                    // An unclaimed part has no owner to wait for and does not count against
                    // the limit.
                    if (!unclaimed && (inFlight >= _rules.MaxPending
                        || _rules.MinGap > 0f && now - _lastStart < _rules.MinGap))
                        continue;

                    if (!unclaimed)
                    {
                        _lastStart = now;
                        inFlight++;
                    }
                    e.Asking = true;
                    // Remembered so a silence is charged to whoever actually held the
                    // part, not to whoever it now belongs to.
                    e.AskedOwner = e.LastOwner;
                    // A new ticket per ask, so a late answer to an earlier ask of the same key is
                    // ignored.
                    e.Ticket = _nextTicket++;
                    into.Add(e.Key);
                    taken++;
                }
            }
            return taken;
        }

        public long TicketOf(ObjectKey key)
        {
            Entry e;
            return _entries.TryGetValue(key, out e) && e.Asking ? e.Ticket : 0;
        }

        public void OnResult(ObjectKey key, long ticket, OwnershipResult result, float now)
        {
            Entry e;
            // Answers for unknown keys, entries no longer asking or older tickets are dropped.
            if (!_entries.TryGetValue(key, out e) || !e.Asking || e.Ticket != ticket)
                return;
            e.Asking = false;

            // A result without a case only clears Asking, so the key can be asked for again on the
            // next pass once RetryAt has passed.
            switch (result)
            {
                case OwnershipResult.Granted:
                    e.Mine = true;
                    e.Lost = false;
                    e.RetryAt = 0f;
                    break;
                case OwnershipResult.Held:
                case OwnershipResult.InUse:
                case OwnershipResult.Refused:
                    // Busy answers wait BusyRetry seconds before the key is asked for again.
                    e.RetryAt = now + _rules.BusyRetry;
                    break;
                case OwnershipResult.NoAccess:
                    e.RetryAt = now + _rules.NoAccessRetry;
                    break;
                case OwnershipResult.NoAnswer:
                    // The silence is charged to the owner that was asked, and every entry whose
                    // last owner is that peer is skipped until it ends.
                    if (e.AskedOwner != 0)
                        _silentOwners[e.AskedOwner] = now + _rules.SilentOwner;
                    e.RetryAt = now + _rules.SilentOwner;
                    break;
                case OwnershipResult.NotOwner:
                    e.RetryAt = now + OwnershipSetRules.NotOwnerRetry;
                    break;
                case OwnershipResult.Gone:
                    // A Gone object leaves the set; Ended wipes the whole planner, silent owners
                    // included.
                    _entries.Remove(key);
                    _order.Remove(e);
                    break;
                case OwnershipResult.Ended:
                    Reset();
                    break;
            }
        }

        /// <summary>
        /// Answers are stamped with clock() when they arrive, not with now; a NoAnswer for an
        /// object that isOwner reports as owned is treated as Granted, since ownership arrived
        /// although no reply did.
        /// </summary>
        public void Tick(float now, Func<float> clock, Func<ObjectKey, bool> isOwner,
            Action<ObjectKey, Action, Action<OwnershipResult>> request)
        {
            _take.Clear();
            if (TakeRequests(now, _take) == 0)
                return;

            ObjectKey[] taken = _take.ToArray();
            _take.Clear();
            foreach (ObjectKey key in taken)
            {
                // A copy per iteration, so each callback keeps its own key.
                ObjectKey k = key;
                long ticket = TicketOf(k);
                // An earlier request's callback may already have removed, reset or settled this
                // entry, which leaves it without a ticket.
                if (ticket == 0)
                    continue;
                request(k,
                    () => OnResult(k, ticket, OwnershipResult.Granted, clock()),
                    r => OnResult(k, ticket,
                        r == OwnershipResult.NoAnswer && isOwner(k) ? OwnershipResult.Granted : r,
                        clock()));
            }
        }

        // Where a given part stands.
        public SetEntryState StateOf(ObjectKey key, float now)
        {
            Entry e;
            if (!_entries.TryGetValue(key, out e))
                return SetEntryState.NotWanted;
            if (e.Mine)
                return SetEntryState.Mine;
            if (e.Asking)
                return SetEntryState.Asking;
            // Mirrors the skip rules of TakeRequests; an entry only waiting out its RetryAt is
            // reported as Waiting.
            if ((e.Lost && !e.Needed) || IsSilent(e.LastOwner, now))
                return SetEntryState.Skipped;
            return SetEntryState.Waiting;
        }

        /// <summary>
        /// Keeps silent owners and the gap timer, which Reset also clears; tickets keep counting up
        /// across both, so answers to asks from before either call never match.
        /// </summary>
        public void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }

        public void Reset()
        {
            Clear();
            _silentOwners.Clear();
            _lastStart = float.NegativeInfinity;
        }

        private bool IsSilent(long owner, float now)
        {
            float until;
            // Owner 0 is never silent, so unclaimed parts are never skipped for silence.
            return owner != 0 && _silentOwners.TryGetValue(owner, out until) && now < until;
        }

        private sealed class Entry
        {
            public ObjectKey Key;
            public long LastOwner;
            public long AskedOwner;
            public bool Mine;
            public bool Needed;
            public bool Asking;
            public bool Lost;
            public float RetryAt;
            public long Ticket;
        }
    }
}
