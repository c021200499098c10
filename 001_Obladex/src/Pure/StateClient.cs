/*
 * Holds the client's copy of each store and tracks when each store is settled, so that reads made
 * before the server answers can wait for it. AddStore registers a store and OnServerModsKnown
 * records whether the server has state. TakeSubscribeBatch then hands out at most one subscribe at
 * a time, and OnSubscribeReply or OnSubscribeFailed settles the stores it asked for, which runs
 * their deferred reads. OnStateMessage applies snapshots and deltas and raises a change for each
 * one. A gap, or a reply showing a newer revision, asks for a full copy through requestResync,
 * with one request outstanding per store at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obladex.Pure
{
    /// <summary>What a reader that asked before these values arrived is told.</summary>
    internal enum StateRequestGate { Send, Wait, NoServer }

    /// <summary>The client's half of the channel: one copy per subscribed store, and
    /// the messages it sends to ask questions. Every store keeps its defaults
    /// until the server's answer is applied.</summary>
    internal sealed class StateClient
    {
        private readonly Action<StateChange> _changed;
        private readonly Action<string> _requestResync;
        private readonly Action<string> _logError;
        private readonly Action<string> _ready;
        /// <summary>
        /// _modsKnown and _serverHasState are set by OnServerModsKnown. _answered is set by a
        /// subscribe reply. _failed is set by a subscribe failure and stops all further batches.
        /// _inFlight is true from a batch until its reply or failure.
        /// </summary>
        private bool _modsKnown;
        private bool _serverHasState;
        private bool _answered;
        private bool _failed;
        private bool _inFlight;

        /// <summary>How many reads may wait at once, and how many stores one
        /// subscribe asks for.</summary>
        public const int MaxWaitingRequests = 1024;

        /// <summary>How many times a gap or a failed copy made this client ask for one.</summary>
        public int ResyncsAsked;

        /// <summary>
        /// Requested is set once the store goes into a batch, and only requested stores accept
        /// snapshots and deltas. Settled is set once and never cleared.
        /// </summary>
        private sealed class Entry
        {
            public StateStoreCore Core;
            public bool Requested;
            public bool Settled;
        }

        private readonly Dictionary<string, Entry> _stores =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly List<Entry> _order = new List<Entry>();
        /// <summary>
        /// For each store id, the (resume, drop) pairs of reads held for it. _waitingCount is their
        /// total across all ids.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<Action, Action>>> _waiting =
            new Dictionary<string, List<KeyValuePair<Action, Action>>>(StringComparer.Ordinal);
        private int _waitingCount;

        public StateClient(Action<StateChange> changed, Action<string> requestResync,
                           Action<string> logError, Action<string> ready)
        {
            _changed = changed;
            _requestResync = requestResync;
            _logError = logError;
            _ready = ready;
        }

        public StateSource Source
        {
            // Worked out afresh on each read from the flags above; the first argument is always
            // false here.
            get { return StateReadiness.Client(false, _modsKnown, _serverHasState, _answered, _failed); }
        }

        /// <summary>Register a subscription. Every store starts as its own defaults
        /// and only becomes live when its copy has arrived.</summary>
        public void AddStore(StateStoreCore core)
        {
            if (core == null) throw new ArgumentNullException("core");
            if (_stores.ContainsKey(core.Id)) throw new InvalidOperationException("store " + core.Id + " is already added");
            core.Clear();
            // Client copies run without a budget.
            core.UseBudget(null);
            var entry = new Entry { Core = core };
            _stores[core.Id] = entry;
            _order.Add(entry);
            // If it is already known that no server state exists, the store settles at once so its
            // reads do not wait.
            if (Source == StateSource.NoServer) Settle(entry);
        }

        public StateStoreCore Core(string id) { Entry e; return id != null && _stores.TryGetValue(id, out e) ? e.Core : null; }

        /// <summary>Called from Splatform's mods-known callback. If there is nothing
        /// to subscribe to, waiting is over: the server will never answer.</summary>
        public void OnServerModsKnown(bool serverHasState)
        {
            _modsKnown = true;
            _serverHasState = serverHasState;
            // Only stores never put in a batch settle here; requested ones wait for their reply.
            if (Source == StateSource.NoServer)
                foreach (var e in _order) if (!e.Requested) Settle(e);
        }

        /// <summary>The stores not yet announced, if there is anything to
        /// announce. At most one subscribe at a time: until the server has answered
        /// one, none at all, so a startup that asks for several stores — and a
        /// store added later — cannot put two in flight. The next batch goes out
        /// with the next Update.</summary>
        public List<string> TakeSubscribeBatch()
        {
            // No batch is handed out while one is in flight, before mods are known, when the
            // server has no state, or after a failed subscribe.
            if (_inFlight || !_modsKnown || !_serverHasState || _failed) return null;
            List<string> batch = null;
            foreach (var e in _order)
            {
                if (e.Requested) continue;
                // At most 1024 ids per batch; the rest go in later batches.
                if (batch != null && batch.Count >= MaxWaitingRequests) break;
                e.Requested = true;
                (batch ?? (batch = new List<string>())).Add(e.Core.Id);
            }
            // Marks a subscribe as in flight only when there is something to send.
            if (batch != null) _inFlight = true;
            return batch;
        }

        public void OnSubscribeReply(List<string> asked, StateSubscribeReply reply)
        {
            _inFlight = false;
            _answered = true;
            var informed = new Dictionary<string, StateStoreInfo>(StringComparer.Ordinal);
            // Indexes the server's answer by store id; a repeated id keeps its last entry.
            foreach (var info in reply.Stores) informed[info.StoreId] = info;
            foreach (var id in asked)
            {
                Entry e;
                // Ids no longer registered are skipped.
                if (!_stores.TryGetValue(id, out e)) continue;
                StateStoreInfo info;
                // A store the server did not list still settles below but stays not live, so
                // RequestGate reports NoServer for it.
                if (informed.TryGetValue(id, out info))
                {
                    e.Core.ServerSchema = info.Schema;
                    e.Core.Live = true;
                    // A copy the server had when it answered: one message lost on the
                    // way is a gap. Asking for the whole copy is a smaller request
                    // than the one that already succeeded, and costs one message.
                    if (!e.Core.HasSnapshot || e.Core.Revision < info.Revision)
                        AskResync(e, "the full copy of store " + id + " (revision " + info.Revision
                            + ") did not arrive; asking for it again");
                }
                // Every asked store settles, whether it went live or not, so its waiting reads
                // run.
                Settle(e);
            }
        }

        /// <summary>The request could not be made at all. Every store settles, so
        /// the reads waiting on them run rather than hang forever.</summary>
        public void OnSubscribeFailed(List<string> asked)
        {
            _inFlight = false;
            // With _failed set, TakeSubscribeBatch returns null from now on.
            _failed = true;
            if (_logError != null)
                _logError("The server did not answer the synced-state subscription; stores "
                    + string.Join(", ", asked.ToArray()) + " use their defaults (not live) this session.");
            // Settles every store, including ones never requested, and none of them becomes live.
            foreach (var e in _order) if (!e.Settled) Settle(e);
        }

        public void OnStateMessage(byte[] bytes)
        {
            StateMessage m;
            string why;
            // An unreadable message is logged and dropped, with no resync.
            if (!StateCodec.TryRead(bytes, out m, out why))
            {
                if (_logError != null) _logError("Unreadable synced-state message from the server: " + why);
                return;
            }
            if (m.Kind == StateMessageKind.Snapshot)
            {
                var s = (StateSnapshot)m;
                Entry e;
                // A copy for a store that is unknown or not yet requested is ignored.
                if (!_stores.TryGetValue(s.StoreId, out e) || !e.Requested) return;
                foreach (var c in e.Core.ApplySnapshot(s)) Changed(c);
                return;
            }
            // Any kind other than snapshot or delta is ignored.
            if (m.Kind != StateMessageKind.Delta) return;
            var d = (StateDelta)m;
            Entry entry;
            if (!_stores.TryGetValue(d.StoreId, out entry) || !entry.Requested) return;
            var produced = new List<StateChange>();
            // Changes that were applied before a gap are still raised; only then is the full copy
            // asked for.
            var fit = entry.Core.ApplyDelta(d, produced);
            foreach (var c in produced) Changed(c);
            if (fit == DeltaFit.Gap)
                AskResync(entry, "missing update from the server for store " + d.StoreId + ": have revision "
                    + (entry.Core.HasSnapshot ? entry.Core.Revision.ToString(CultureInfo.InvariantCulture) : "none")
                    + ", got changes from " + d.From + "; asking for a full copy");
        }

        public void OnChangeReply(string storeId, StateChangeReply reply)
        {
            Entry e;
            if (reply == null || storeId == null || !_stores.TryGetValue(storeId, out e)) return;
            // One that arrived after a copy that had already overtaken it changes
            // nothing: both are correct at their revision, and asking again for a
            // copy that did arrive is what keeps one busy store in a resync loop.
            if (!e.Core.Live || !e.Core.HasSnapshot || e.Core.Resyncing) return;
            // For example, a copy at revision 4 and a reply at 6 means a delta went missing, so a
            // resync is asked; a reply at 4 or lower changes nothing.
            if (e.Core.Revision < reply.Revision)
                AskResync(e, "missing update from the server for store " + storeId + ": have revision "
                    + e.Core.Revision + ", the server is at " + reply.Revision + "; asking for a full copy");
        }

        public void OnResyncReply(string storeId, StateResyncReply reply)
        {
            Entry e;
            if (storeId == null || !_stores.TryGetValue(storeId, out e)) return;
            // Off again even if the copy below turns out to be too old, so a later
            // gap can ask again.
            var wasResyncing = e.Core.Resyncing;
            // Cleared before the null and refusal checks, so the flag goes off even when those
            // paths return early.
            e.Core.Resyncing = false;
            if (reply == null)
            {
                if (_logError != null) _logError("The server did not send the full copy of store " + storeId + "; its values may be out of date.");
                return;
            }
            if (reply.Result != StateResult.Applied)
            {
                if (_logError != null) _logError("The server refused a full copy of store " + storeId + " (" + reply.Result + "); its values may be out of date.");
                return;
            }
            // A resync that succeeded while the copy is still behind is only logged; no second
            // request is made here.
            if ((!e.Core.HasSnapshot || e.Core.Revision < reply.Revision) && _logError != null)
                _logError("The full copy of store " + storeId + " (revision " + reply.Revision
                    + ") did not arrive" + (wasResyncing ? "" : " either")
                    + "; its values may be out of date until the next change.");
        }

        private void AskResync(Entry e, string why)
        {
            // One outstanding request per store; ResyncsAsked counts only the requests actually
            // made.
            if (e.Core.Resyncing) return;
            e.Core.Resyncing = true;
            ++ResyncsAsked;
            if (_logError != null) _logError(why);
            if (_requestResync != null) _requestResync(e.Core.Id);
        }

        private void Changed(StateChange c) { if (_changed != null) _changed(c); }

        /// <summary>Whether a read for this store must wait for its copy.</summary>
        public StateRequestGate RequestGate(string id)
        {
            Entry e;
            if (id == null || !_stores.TryGetValue(id, out e)) return StateRequestGate.NoServer;
            // A settled store lets a read go to the server only if it went live.
            if (e.Settled) return e.Core.Live ? StateRequestGate.Send : StateRequestGate.NoServer;
            // An unsettled store holds the read back unless it is already known there is no server
            // state.
            return Source != StateSource.NoServer ? StateRequestGate.Wait : StateRequestGate.NoServer;
        }

        /// <summary>The number of requests held at once, across every store.</summary>
        public int WaitingCount { get { return _waitingCount; } }

        /// <summary>Run resume once this store's copy has arrived — or settled without
        /// one. Returns false when the queue is full; the caller then runs its own
        /// fallback.</summary>
        public bool Defer(string id, Action resume, Action drop)
        {
            // The drop action may be null; resume may not.
            if (resume == null) throw new ArgumentNullException("resume");
            // The cap covers every store together. When it is full nothing is queued and false is
            // returned.
            if (_waitingCount >= MaxWaitingRequests) return false;
            List<KeyValuePair<Action, Action>> list;
            if (!_waiting.TryGetValue(id, out list)) _waiting[id] = list = new List<KeyValuePair<Action, Action>>();
            list.Add(new KeyValuePair<Action, Action>(resume, drop));
            ++_waitingCount;
            return true;
        }

        /// <summary>The connection ended before these copies arrived. Every held
        /// reader still settles, on its fallback, so nothing hangs: each was
        /// waiting on a copy that is no longer coming.</summary>
        public void DropWaiting()
        {
            // Drops are collected and the queue emptied before any of them runs, so a drop that
            // defers again lands in a fresh queue with a zero count.
            var drops = new List<Action>();
            foreach (var pair in _waiting)
                foreach (var w in pair.Value) drops.Add(w.Value);
            _waiting.Clear();
            _waitingCount = 0;
            // Null drops are skipped.
            foreach (var drop in drops) if (drop != null) drop();
        }

        private void Settle(Entry e)
        {
            // Repeat calls do nothing, so ready fires once per store and each held read resumes
            // once.
            if (e.Settled) return;
            e.Settled = true;
            // ready is called before the held reads resume.
            if (_ready != null) _ready(e.Core.Id);
            List<KeyValuePair<Action, Action>> list;
            if (!_waiting.TryGetValue(e.Core.Id, out list)) return;
            // The list is removed and the count reduced before the resumes run, so a resume that
            // defers again is counted correctly.
            _waiting.Remove(e.Core.Id);
            _waitingCount -= list.Count;
            foreach (var r in list) r.Key();
        }

        /// <summary>Whether a store has been decided — a copy arrived, or it is known
        /// that none will (there is no server state, or the question was abandoned).</summary>
        public bool IsSettled(string id) { Entry e; return id != null && _stores.TryGetValue(id, out e) && e.Settled; }
    }
}
