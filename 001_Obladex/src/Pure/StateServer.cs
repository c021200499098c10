/*
 * Keeps the server's authoritative copy of each registered store, decides which client changes to
 * accept, and pushes full copies or queued deltas to the peers that subscribed to each store.
 * OnRequest decodes incoming bytes and hands them to Subscribe, Change or Resync. Each of those
 * returns a reply for the caller to send back, while snapshots and deltas leave through the send
 * callback given to the constructor. Applied changes reach the persist callback first and the
 * changed callback second. A store's pending delta stays in its core until FlushStore takes it, so
 * subscribing and resyncing flush before they send a snapshot.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    /// <summary>The server's half of the channel: its authoritative copies, its
    /// subscribers, and the messages it answers with. Its return values are the
    /// calls it must make next; it never touches Splatform itself.</summary>
    internal sealed class StateServer<TPeer>
    {
        /// <summary>
        /// Required, and the only path by which snapshots and deltas reach a peer; replies are
        /// returned to the caller instead.
        /// </summary>
        private readonly Action<TPeer, byte[]> _send;
        private readonly Action<StateChange> _changed;
        /// <summary>
        /// Optional like _changed and _logError; a null callback is skipped. Applied calls it
        /// before _changed.
        /// </summary>
        private readonly Action<StateChange> _persist;
        private readonly Action<string> _logError;

        /// <summary>How often a burst of changes was too big to send as deltas.</summary>
        public int OverflowSnapshots;

        /// <summary>
        /// One registered store and its settings. With Replicate false the store still takes
        /// changes, but Subscribe, Resync and FlushStore send nothing for it.
        /// </summary>
        private sealed class Store
        {
            public StateStoreCore Core;
            public StateWriteAccess Access;
            public bool Replicate;
            public int Schema;
            /// <summary>
            /// Asked only for changes coming from peers, in ChangeChecked, after the access and
            /// core checks pass; null means no extra check.
            /// </summary>
            public Func<TPeer, StateChange, StateVerdict> Validator;
        }

        /// <summary>
        /// Per-peer state. Requested may hold ids that have no store yet, so AddStore can seed a
        /// store added later to peers that already asked for it.
        /// </summary>
        private sealed class Subscriber
        {
            public readonly HashSet<string> Requested = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Fixed when the peer first subscribes; a later subscribe does not change it.
            /// </summary>
            public int Codec;
        }

        private readonly Dictionary<string, Store> _stores =
            new Dictionary<string, Store>(StringComparer.Ordinal);
        /// <summary>
        /// The same Store objects as _stores, in the order they were added, so Flush visits them in
        /// a stable order.
        /// </summary>
        private readonly List<Store> _order = new List<Store>();
        private readonly Dictionary<TPeer, Subscriber> _subs = new Dictionary<TPeer, Subscriber>();
        /// <summary>
        /// Handed to every core added here through UseBudget, so all server stores draw on this one
        /// object.
        /// </summary>
        public readonly StateBudget Budget = new StateBudget();

        public StateServer(Action<TPeer, byte[]> sendState, Action<StateChange> changed,
                           Action<StateChange> persist, Action<string> logError)
        {
            // Only sendState is required; every other callback may be null.
            if (sendState == null) throw new ArgumentNullException("sendState");
            _send = sendState;
            _changed = changed;
            _persist = persist;
            _logError = logError;
        }

        /// <summary>The number of subscribed peers, including one with nothing subscribed.</summary>
        public int SubscriberCount { get { return _subs.Count; } }

        /// <summary>
        /// A null id gives false rather than a dictionary exception.
        /// </summary>
        public bool HasStore(string id) { return id != null && _stores.ContainsKey(id); }

        /// <summary>Add an authoritative store, seeded from what this world saved.
        /// Returns the saved keys that were skipped on the way in. It is not live until
        /// this call has returned; before that a write into it has nothing to land on.</summary>
        public List<string> AddStore(StateStoreCore core, StateWriteAccess access,
                                     bool replicate, int schema,
                                     Func<TPeer, StateChange, StateVerdict> validator,
                                     IDictionary<string, string> saved)
        {
            if (core == null) throw new ArgumentNullException("core");
            // A duplicate id throws before the core is touched.
            if (_stores.ContainsKey(core.Id)) throw new InvalidOperationException("store " + core.Id + " is already added");
            // Anything already in the core is discarded, so after this call it holds only what
            // LoadPersisted accepted from saved.
            core.Clear();
            core.UseBudget(Budget);
            // The skipped keys are the ones returned to the caller.
            var skipped = core.LoadPersisted(saved);
            core.Live = true;
            core.ServerSchema = schema;
            var store = new Store
            {
                Core = core, Access = access, Replicate = replicate,
                Schema = schema, Validator = validator,
            };
            _stores[core.Id] = store;
            _order.Add(store);
            if (replicate)
            {
                // Everyone already subscribed gets the seed now; new subscribers get
                // one when they arrive.
                byte[] snapshot = null;
                foreach (var pair in _subs)
                {
                    if (!pair.Value.Requested.Contains(core.Id)) continue;
                    // Encoded lazily and only once, so no snapshot is built if nobody asked for
                    // this store, and every subscriber gets the same byte array.
                    if (snapshot == null) snapshot = StateCodec.Write(core.Snapshot(schema));
                    _send(pair.Key, snapshot);
                }
            }
            return skipped;
        }

        /// <summary>A change made by the server's own code. Goes through the store's
        /// checks, the validator is not asked.</summary>
        public StateResult Set(string storeId, string key, string value,
                               bool checkExpected, string expected, out string reason)
        {
            reason = "";
            Store store;
            // A null or unknown store id gives NoServerState with an empty reason.
            if (storeId == null || !_stores.TryGetValue(storeId, out store)) return StateResult.NoServerState;
            StateChange change;
            var result = store.Core.TrySet(key, value, checkExpected, expected, out change, out reason);
            // No flush here: the change stays in the core's delta until the next Flush, or until a
            // change or resync on this store calls FlushStore.
            if (result == StateResult.Applied) Applied(change);
            return result;
        }

        /// <summary>
        /// Persist runs before the changed callback, so the saved copy is updated before listeners
        /// see the change.
        /// </summary>
        private void Applied(StateChange change)
        {
            if (_persist != null) _persist(change);
            if (_changed != null) _changed(change);
        }

        /// <summary>Answer one request. Returns the reply to send back; a request the
        /// server is missing the store for is answered, not ignored, so the client's
        /// wait can end.</summary>
        public byte[] OnRequest(TPeer from, bool isAdmin, byte[] request)
        {
            StateMessage message;
            string why;
            // An undecodable request still gets a reply. It is Malformed, with the decoder's
            // reason or an empty string.
            if (!StateCodec.TryRead(request, out message, out why))
                return StateCodec.Write(new StateChangeReply { Result = StateResult.Malformed, Reason = why ?? "" });
            switch (message.Kind)
            {
                case StateMessageKind.Subscribe:
                    return StateCodec.Write(Subscribe(from, (StateSubscribe)message));
                case StateMessageKind.Change:
                    return StateCodec.Write(Change(from, isAdmin, (StateChangeRequest)message));
                case StateMessageKind.Resync:
                    return StateCodec.Write(Resync(from, ((StateResync)message).StoreId));
                // Snapshots, deltas and replies are readable messages, but none of them is a
                // request.
                default:
                    return StateCodec.Write(new StateChangeReply { Result = StateResult.Malformed, Reason = "not a request" });
            }
        }

        private StateSubscribeReply Subscribe(TPeer from, StateSubscribe s)
        {
            // Changes made before this are folded into the snapshots below; a stale
            // pending delta would then be applied on top of the snapshot, going
            // backwards, and every later delta would be dropped at the gap.
            Flush();
            Subscriber sub;
            // The subscriber is created on the first subscribe only. For example, MaxCodec 3 gives
            // Codec 1 and MaxCodec 0 gives 0.
            if (!_subs.TryGetValue(from, out sub)) _subs[from] = sub = new Subscriber { Codec = Math.Min(1, s.MaxCodec) };
            var reply = new StateSubscribeReply();
            foreach (var id in s.StoreIds)
            {
                // An id already requested skips the cap check, so a peer at the cap can still ask
                // again for a store it already has and get a fresh snapshot.
                if (!sub.Requested.Contains(id))
                {
                    // A peer that sends unlimited requests must not grow the
                    // subscription — and every Flush, which walks it — without bound.
                    if (sub.Requested.Count >= 1024) continue;
                    sub.Requested.Add(id);
                }
                Store st;
                // An id with no store, or with a store that is not replicated, is recorded but
                // left out of the reply. The client then settles that store without making it
                // live.
                if (_stores.TryGetValue(id, out st) && st.Replicate)
                {
                    // Sent through _send before the reply is returned. The reply carries the
                    // revision, so the client can tell whether this copy reached it.
                    _send(from, StateCodec.Write(st.Core.Snapshot(st.Schema)));
                    reply.Stores.Add(new StateStoreInfo(id, st.Schema, st.Core.Revision));
                }
            }
            return reply;
        }

        private StateChangeReply Change(TPeer from, bool isAdmin, StateChangeRequest c)
        {
            Store st;
            // An unknown store is refused before any access check.
            if (!_stores.TryGetValue(c.StoreId, out st))
                return new StateChangeReply { Result = StateResult.NoServerState };
            var reply = ChangeChecked(from, isAdmin, st, c);
            // Whatever was delta-queued must go out before the reply: it is what
            // carries this change's number to the other subscribers.
            FlushStore(st);
            // Read after the flush. A refused change still reports the store's current revision,
            // which the client compares in OnChangeReply.
            reply.Revision = st.Core.Revision;
            return reply;
        }

        private StateChangeReply ChangeChecked(TPeer from, bool isAdmin, Store st, StateChangeRequest c)
        {
            // Access is checked first, so a peer without write access never reaches the core
            // checks or the validator.
            if (!StateAccessRules.Allowed(st.Access, isAdmin))
                return new StateChangeReply
                {
                    Result = StateResult.NotAllowed,
                    Reason = st.Access == StateWriteAccess.None ? "only the server changes this store" : "admins only",
                };
            string why;
            // A dry run of the core's rules, so the validator is asked only about changes that
            // would pass them.
            var result = st.Core.Check(c.Key, c.NewValue, c.HasExpected, c.Expected, out why);
            if (result != StateResult.Applied) return new StateChangeReply { Result = result, Reason = why };
            if (st.Validator != null)
            {
                StateVerdict verdict;
                // The validator gets the peer and a change holding the core's current value for
                // the key (default null) and the requested new value.
                try { verdict = st.Validator(from, new StateChange(st.Core.Id, c.Key, st.Core.Get(c.Key, null), c.NewValue, false)); }
                catch (Exception ex)
                {
                    // A throwing validator is logged and the change is refused, so its exception
                    // does not leave OnRequest.
                    if (_logError != null) _logError("The validator of store " + st.Core.Id + " failed; the change is refused: " + ex);
                    return new StateChangeReply { Result = StateResult.Refused, Reason = "validator failed" };
                }
                if (!verdict.Accepted)
                    return new StateChangeReply { Result = StateResult.Refused, Reason = StateLimits.BoundReason(verdict.Reason) };
            }
            StateChange change;
            // TrySet runs the checks again because the validator came in between, and its result
            // is what the peer is told.
            result = st.Core.TrySet(c.Key, c.NewValue, c.HasExpected, c.Expected, out change, out why);
            if (result == StateResult.Applied) Applied(change);
            return new StateChangeReply { Result = result, Reason = why };
        }

        /// <summary>
        /// Fails unless the peer subscribed to this id and the store exists and replicates. A
        /// resync cannot stand in for a subscribe.
        /// </summary>
        private StateResyncReply Resync(TPeer from, string id)
        {
            Subscriber sub;
            Store st;
            // A resync does not subscribe. One from a peer that did is an answer to a
            // gap it saw.
            if (!_subs.TryGetValue(from, out sub) || !sub.Requested.Contains(id)
                || !_stores.TryGetValue(id, out st) || !st.Replicate)
                return new StateResyncReply { Result = StateResult.NoServerState };
            // Pending changes go out as a delta first. The snapshot sent after it already includes
            // them, so the requester's copy moves only forward.
            FlushStore(st);
            _send(from, StateCodec.Write(st.Core.Snapshot(st.Schema)));
            return new StateResyncReply { Result = StateResult.Applied, Revision = st.Core.Revision };
        }

        /// <summary>A peer left: its subscription and its codec choice go with it.</summary>
        public void Unsubscribe(TPeer peer) { _subs.Remove(peer); }

        /// <summary>Send every pending delta to its subscribers, one encoding per store.</summary>
        public void Flush()
        {
            // Walks stores in the order they were added.
            for (var i = 0; i < _order.Count; i++) FlushStore(_order[i]);
        }

        private void FlushStore(Store st)
        {
            // The delta is taken before the replicate and subscriber checks, so a store nobody
            // receives still has its delta taken.
            var delta = st.Core.TakeDelta();
            if (delta == null || !st.Replicate) return;
            List<TPeer> recipients = null;
            foreach (var pair in _subs)
            {
                if (!pair.Value.Requested.Contains(st.Core.Id)) continue;
                (recipients ?? (recipients = new List<TPeer>())).Add(pair.Key);
            }
            if (recipients == null) return;
            // Too big to send as one message; the full copy is both cheaper and the
            // thing every subscriber can recover from.
            byte[] bytes;
            // More than 16384 entries, or an encoded delta over the byte limit, sends the whole
            // snapshot instead and counts it in OverflowSnapshots.
            if (delta.Entries.Count > 16384
                || StateCodec.DeltaSize(delta) > StateCodec.MaxStateMessageBytes)
            {
                ++OverflowSnapshots;
                bytes = StateCodec.Write(st.Core.Snapshot(st.Schema));
            }
            else bytes = StateCodec.Write(delta);
            // Every recipient gets the same encoded bytes.
            foreach (var peer in recipients)
            {
                _send(peer, bytes);
            }
        }

        /// <summary>
        /// A null or unknown id gives null.
        /// </summary>
        public StateStoreCore Core(string id) { Store st; return id != null && _stores.TryGetValue(id, out st) ? st.Core : null; }
    }
}
