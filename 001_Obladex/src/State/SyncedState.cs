/*
 * Keeps a process-wide registry of named stores and connects each one to the current game session.
 * For validates and copies the options, then registers the store. Each session start makes either
 * a server object or a client object. The server object loads saved values, authorizes requests
 * and sends state to peers. The client object subscribes in batches, resyncs and forwards change
 * requests. Change and ready notifications are queued and only run when the queue is drained, from
 * Tick or after a network callback. A session counter lets callbacks that arrive late from an
 * earlier session ignore their reply.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Data;
using Obladex.Net;
using Obladex.Pure;

namespace Obladex.State
{
    /// <summary>
    /// Options of a named, replicated key-value store: the server holds and authorizes the values,
    /// every client mirrors them. Reads are always local and instant; a change is authorized and
    /// broadcast by the server. Small data only; a store holds at most 16384 keys and 4 MB.
    /// </summary>
    public sealed class StoreOptions
    {
        /// <summary>Who may set a value on the server. Default AdminOnly: full trust only.</summary>
        public StateWriteAccess ClientWrites = StateWriteAccess.AdminOnly;
        /// <summary>The schema version this mod writes and waits for; see WorldData for rules. Default 1.</summary>
        public int SchemaVersion = 1;
        /// <summary>Optional check of a state-changing message.</summary>
        public StateValidator Validator;
        /// <summary>Keep the values across a restart, in the world save: with world data on and a
        /// world loaded, the server loads them when this store first exists (before it serves anyone) and
        /// writes every change into the world file. Off by default: everything stays in memory.</summary>
        public bool Persist;
        /// <summary>Sent to clients; false keeps the server's values private on the server. Default true.</summary>
        public bool Replicate = true;
        /// <summary>Upgrades the saved values when their schema is older; see WorldData for the rules.
        /// Needed only with a schema version above 1. Default null.</summary>
        public StateMigration Migrate;
        /// <summary>Most keys this store holds; 0 = the built-in limit. Lowering it never cuts saved data.</summary>
        public int MaxEntries;
        /// <summary>Most total bytes (sum of key + value) this store holds; 0 = the built-in limit.</summary>
        public int MaxBytes;

        /// <summary>
        /// For keeps this copy, so a caller that edits its own StoreOptions object afterwards does
        /// not change a live store. A later For call also compares its options against this copy.
        /// </summary>
        internal StoreOptions Copy()
        {
            return new StoreOptions
            {
                ClientWrites = ClientWrites,
                Validator = Validator,
                Persist = Persist,
                SchemaVersion = SchemaVersion,
                Migrate = Migrate,
                MaxEntries = MaxEntries,
                MaxBytes = MaxBytes,
                Replicate = Replicate,
            };
        }

        /// <summary>
        /// Compares every field. Validator and Migrate use delegate equality, which matches only
        /// when the method and the target are the same. So a freshly created lambda with the same
        /// body can count as different options.
        /// </summary>
        internal bool SameAs(StoreOptions o)
        {
            return o != null && ClientWrites == o.ClientWrites && Validator == o.Validator && Persist == o.Persist
                   && SchemaVersion == o.SchemaVersion && Replicate == o.Replicate && Equals(Migrate, o.Migrate)
                   && MaxEntries == o.MaxEntries && MaxBytes == o.MaxBytes;
        }

        /// <summary>
        /// For runs this before the id lookup, so bad options throw even when the store already
        /// exists. Enum.IsDefined catches integers cast to StateWriteAccess that have no named
        /// value. A limit of 0 passes and means the built-in limit.
        /// </summary>
        internal void Validate()
        {
            if (!Enum.IsDefined(typeof(StateWriteAccess), ClientWrites))
            {
                throw new ArgumentException("ClientWrites " + (int)ClientWrites + " is not a StateWriteAccess value");
            }
            if (MaxEntries < 0 || MaxEntries > StateLimits.MaxEntries)
            {
                throw new ArgumentException("MaxEntries " + MaxEntries + " is outside 0.." + StateLimits.MaxEntries + " (0 = the limit)");
            }
            if (MaxBytes < 0 || MaxBytes > StateLimits.MaxStoreBytes)
            {
                throw new ArgumentException("MaxBytes " + MaxBytes + " is outside 0.." + StateLimits.MaxStoreBytes + " (0 = the limit)");
            }
            if (SchemaVersion < 1)
            {
                throw new ArgumentException("SchemaVersion must be " + 1 + " or more");
            }
        }
    }

    /// <summary>
    /// Static entry point for synced state. Every store, the session's server or client, and the
    /// event queue live in static fields shared by all mods in the process.
    /// </summary>
    public static class SyncedState
    {
        /// <summary>
        /// Announced through ModCompat in Init. Clients check whether the server lists it before
        /// they subscribe.
        /// </summary>
        internal const string CapabilityGuid = "dalsalix.obladex.state";
        /// <summary>
        /// Subscribe and resync requests wait up to 60 s for an answer. Change requests wait up to
        /// 30 s.
        /// </summary>
        internal const float SubscribeTimeoutSeconds = 60f;
        internal const float ChangeTimeoutSeconds = 30f;
        private const string StateChannelName = "obladex/state";
        private const string RequestChannelName = "obladex/state-req";

        /// <summary>
        /// The case-insensitive lookup makes ids that differ only in case collide, so For can
        /// detect them. Find then re-checks the exact case.
        /// </summary>
        static readonly Dictionary<string, StateStore> Stores = new Dictionary<string, StateStore>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Creation order, used whenever all stores are walked: session start and end, DropSession
        /// and Describe.
        /// </summary>
        static readonly List<StateStore> Order = new List<StateStore>();
        /// <summary>
        /// Change, ready and request callbacks are posted here and run only when Drain is called.
        /// This keeps them out of the network handlers that produce them.
        /// </summary>
        static readonly StateEventQueue Events = new StateEventQueue();

        static Channel _stateChannel;
        static Channel _requestChannel;
        static StateServer<NetPeer> _server;
        static StateClient _client;
        static bool _active;
        /// <summary>
        /// Incremented at every session start and end. Request callbacks capture its value and do
        /// nothing if it has changed since they were sent.
        /// </summary>
        static int _session;

        /// <summary>True when the State module is on with its Harmony patch applied.</summary>
        public static bool IsActive { get { return _active; } }

        /// <summary>
        /// Creates a new store, or returns the existing one with the same id. The store exists on every
        /// peer; ids that differ only in letter case are refused, and there are at most 1024 stores.
        /// Only the server may change values.
        /// </summary>
        // The plugin overload is a shortcut for an existing GUID.
        public static StateStore For(BaseUnityPlugin plugin, StoreOptions options = null)
        {
            if (plugin == null) { throw new ArgumentNullException("plugin"); }
            // Either part of the plugin info may be null; the GUID is then null and StoreIdProblem
            // reports it.
            var guid = plugin.Info != null && plugin.Info.Metadata != null ? plugin.Info.Metadata.GUID : null;
            var problem = StateLimits.StoreIdProblem(guid);
            if (problem != null)
            {
                throw new ArgumentException("The plugin GUID '" + guid + "' cannot name a synced-state store: " + problem +
                    ". Use SyncedState.For(id, options) with an id of A-Z, a-z, 0-9, '.', '_' and '-'.", "plugin");
            }
            return For(guid, options);
        }

        public static StateStore For(string id, StoreOptions options = null)
        {
            var problem = StateLimits.StoreIdProblem(id);
            if (problem != null) { throw new ArgumentException(problem, "id"); }
            if (options != null) { options.Validate(); }
            StateStore existing;
            // This lookup ignores case, so "Cfg" finds an existing "cfg". The ordinal check below
            // then throws instead of returning the other store.
            if (Stores.TryGetValue(id, out existing))
            {
                if (!string.Equals(existing.Id, id, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Store id '" + id + "' differs from the store '" + existing.Id + "' only in letter case; they would share one world file.");
                }
                // A null options argument returns the existing store whatever its options are.
                // Only explicitly passed options must match.
                if (options != null && !existing.Options.SameAs(options))
                {
                    throw new InvalidOperationException("Store '" + id + "' already exists with other options.");
                }
                return existing;
            }
            if (Stores.Count >= StateLimits.MaxStores)
            {
                throw new InvalidOperationException("There are already " + StateLimits.MaxStores + " synced-state stores.");
            }
            // A null options argument gets the defaults: AdminOnly writes, schema 1, not
            // persisted, replicated, built-in limits.
            var store = new StateStore(id, (options ?? new StoreOptions()).Copy());
            Stores[id] = store;
            Order.Add(store);
            // Joins a store created while a session is already running; otherwise the store waits
            // for the next OnSessionStarted.
            AttachMidSession(store);
            return store;
        }

        internal static int Count { get { return Order.Count; } }

        internal static void Init()
        {
            // Handles Session.Ended before the module check, so values are still cleared at
            // session end when the module is off.
            Events.ErrorSink = delegate (Exception e) { Log.Error("A synced-state event failed: " + e); };
            Session.Ended += OnSessionEnded;
            var module = Patches.Apply("State",
                new List<PatchSpec>(),
                new List<MemberInfoCheck> { MemberInfoCheck.Module("Net"), MemberInfoCheck.Module("Compat") });
            // If the patch failed, _active stays false and both channels stay null. Stores still
            // exist, but nothing is sent or received.
            if (!module) { return; }
            _stateChannel = RuneNet.Register(StateChannelName, OnStateMessage, new ChannelOptions
            {
                Direction = ChannelDirection.ServerToClient,
                MaxMessageBytes = StateCodec.MaxStateMessageBytes,
            });
            _requestChannel = RuneNet.RegisterRequests(RequestChannelName, OnRequest, new ChannelOptions
            {
                Direction = ChannelDirection.ClientToServer,
                MaxMessageBytes = StateCodec.MaxRequestMessageBytes,
            });
            RuneNet.PeerDisconnected += OnPeerDisconnected;
            ModCompat.ServerModsKnown += OnServerModsKnown;
            ModCompat.AddCapability(new ModInfo(CapabilityGuid, "Obladex synced state", new SemVer(1, 0, 0), ModRequirement.NotChecked, VersionMatch.Any));
            _active = true;
        }

        /// <summary>
        /// DropSession first discards the previous session's server, client and values. Then
        /// _session moves on, so callbacks from the earlier session ignore their replies.
        /// </summary>
        internal static void OnSessionStarted()
        {
            DropSession();
            _session++;
            foreach (var store in Order) { store.Core.Gate.SessionStarted(); }
            if (Session.IsServer)
            {
                _server = new StateServer<NetPeer>(SendState, PostChanged, Persist, delegate (string m) { Log.Error(m); });
                foreach (var store in Order) { AttachServer(store); }
            }
            else if (Session.IsClient)
            {
                _client = new StateClient(PostChanged, RequestResync, delegate (string m) { Log.Error(m); }, PostReady);
                foreach (var store in Order) { _client.AddStore(store.Core); }
                // With the module off, Init never subscribed to ServerModsKnown, so the client is
                // told at once that the server has no synced state.
                if (!_active) { _client.OnServerModsKnown(false); }
            }
            // Delivers the MarkReady calls that AttachServer posted for each store.
            Events.Drain();
        }

        static void OnSessionEnded()
        {
            DropSession();
            _session++;
            foreach (var store in Order) { store.Core.Gate.SessionEnded(); }
        }

        // Forgets this session's server or client and every store's values.
        static void DropSession()
        {
            _server = null;
            var client = _client;
            _client = null;
            // The client is taken into a local and the field is cleared before DropWaiting.
            // Anything DropWaiting runs therefore already sees no client.
            if (client != null) { client.DropWaiting(); }
            Events.Clear();
            foreach (var store in Order)
            {
                store.Core.Clear();
                // Drops the store's byte budget. The server sets a new budget when it attaches the
                // store.
                store.Core.UseBudget(null);
                store.PersistStatus = null;
            }
        }

        /// <summary>
        /// Called each frame. It flushes changes queued on the server, and a failing flush is
        /// logged so the event queue is still drained.
        /// </summary>
        internal static void Tick()
        {
            if (_server != null)
            {
                try { _server.Flush(); }
                catch (Exception e) { Log.Error("Sending synced-state changes failed: " + e); }
            }
            Events.Drain();
        }

        // A store created after the server replicated or the client subscribed still joins the session.
        static void AttachMidSession(StateStore s)
        {
            // Outside a session the store does nothing now; OnSessionStarted attaches it later.
            if (!Session.IsActive) { return; }
            if (_server != null) { AttachServer(s); }
            else if (_client != null)
            {
                _client.AddStore(s.Core);
                // Requests the new store from the server. PumpSubscribe does nothing while another
                // subscribe batch is still waiting.
                PumpSubscribe();
            }
            Events.Drain();
        }

        static void AttachServer(StateStore s)
        {
            // Values are read before AddStore, so the first subscriber already receives them. A
            // null result means the store starts empty.
            var saved = s.Options.Persist ? LoadSaved(s) : null; // loaded before it serves anyone
            StateValidator v = s.Options.Validator;
            // Adapts the StateValidator delegate to the Func type the server expects. Null stays
            // null, meaning no validation.
            var batchValidator = v == null ? (Func<NetPeer, StateChange, StateVerdict>)null
                : delegate (NetPeer p, StateChange c) { return v(p, c); };
            var skipped = _server.AddStore(s.Core, s.Options.ClientWrites, s.Options.Replicate,
                s.Options.SchemaVersion, batchValidator, saved); // budgeted after the load, with this store's limits
            if (skipped.Count > 0)
            {
                Log.Warn("Store " + s.Id + ": " + skipped.Count + " saved entries were not loaded (bad key or value, or over the store's limits), first: '" + skipped[0] + "'. They stay in the file.");
            }
            // Posted rather than called, so Ready handlers run at the next Drain, outside
            // AddStore.
            Events.Post(s.MarkReady); // off the loop, after every subscribe this session
        }

        static Dictionary<string, string> LoadSaved(StateStore s)
        {
            // One world-data region per store, named from the exact id. This is why For refuses
            // ids that differ only in case.
            var region = WorldData.Store("obladex.state." + s.Id);
            if (region == null)
            {
                s.PersistStatus = "memory only (no world data)";
                Log.Error("Store " + s.Id + " keeps its values in the world save, but there is no world data here (WorldData module off or no world loaded): its values live in memory only this session.");
                return null;
            }
            var migrate = s.Options.Migrate;
            Dictionary<string, string> values;
            Dictionary<string, string> keep;
            List<string> skipped;
            string reason;
            // Prepare splits the saved data into values to load, entries to keep, and keys skipped
            // as bad. If Migrate is set, it receives the saved schema version and the mutable
            // dictionary to upgrade.
            var outcome = StatePersistence.Prepare(region.Data, s.Options.SchemaVersion,
                migrate == null ? (Action<int, IDictionary<string, string>>)null : delegate (int v, IDictionary<string, string> d) { migrate(v, d); },
                out values, out keep, out skipped, out reason);
            StatePersistence.ApplyLoad(region, outcome, keep);
            // Example: outcome Migrated with WriteBlocked true gives "Migrated, not saved this
            // session", shown by Describe.
            s.PersistStatus = outcome + (region.WriteBlocked ? ", not saved this session" : "");
            switch (outcome)
            {
                case PersistLoad.MigrateFailed:
                    Log.Error("Store " + s.Id + ": the saved values were not loaded (" + reason + "). The file is kept as it is and not written this session.");
                    // A failed migration loads nothing, so the store starts empty for this
                    // session.
                    return null;
                case PersistLoad.NewerSchema:
                    Log.Warn("Store " + s.Id + ": the saved values come from a newer version of the mod (schema above " + s.Options.SchemaVersion + "). They are loaded, and the file is not written this session.");
                    break;
                case PersistLoad.Migrated:
                    Log.Info("Store " + s.Id + ": saved values upgraded to schema " + s.Options.SchemaVersion + ".");
                    break;
            }
            if (skipped.Count > 0)
            {
                Log.Warn("Store " + s.Id + ": " + skipped.Count + " saved entries have a bad key or value and were not loaded, first: '" + skipped[0] + "'. They stay in the file.");
            }
            return values;
        }

        // Server only, from the set path: one small region per store holding its current value pairs.
        static void Persist(StateChange change)
        {
            var s = Find(change.StoreId);
            if (s == null || !s.Options.Persist) { return; }
            var region = WorldData.Store("obladex.state." + s.Id);
            if (region == null)
            {
                Log.WarnOnce("state-nofile:" + s.Id, "Store " + s.Id + ": no world data here; changes are kept in memory only.");
                return;
            }
            if (!StatePersistence.Write(region, change.Key, change.NewValue, s.Options.SchemaVersion))
            {
                // WarnOnce keys are per store, so each store logs each of these warnings once.
                Log.WarnOnce("state-blocked:" + s.Id, "Store " + s.Id + ": changes apply but are not saved this session (the world file is from a newer version, unreadable, or failed to upgrade).");
            }
        }

        static StateStore Find(string id)
        {
            StateStore s;
            // Exact like the core's store ids: "CFG" is not store "cfg".
            return id != null && Stores.TryGetValue(id, out s) && string.Equals(s.Id, id, StringComparison.Ordinal) ? s : null;
        }

        static void PostChanged(StateChange change)
        {
            var s = Find(change.StoreId);
            // The handlers run at the next Drain, not inside the server or client code that
            // reported the change.
            if (s != null) { Events.Post(delegate { s.RaiseChanged(change); }); } // off the loop
        }

        // The subscribe or resync batch that contains the store completed (store ids are exact).
        static void PostReady(string id)
        {
            var s = Find(id);
            if (s != null) { Events.Post(s.MarkReady); }
        }

        // bytes is a complete serialized message, sent to one remote peer.
        static void SendState(NetPeer to, byte[] bytes)
        {
            // Returns without sending when the channel was never registered, the peer is null, or
            // the peer is local.
            if (_stateChannel == null || to == null || to.IsLocal) { return; }
            _stateChannel.Send(to, new ZPackage(bytes), false);
        }

        static void OnPeerDisconnected(NetPeer peer)
        {
            // Reads the field once, since a session end can clear it.
            var server = _server;
            if (server != null) { server.Unsubscribe(peer); }
        }

        static void OnServerModsKnown()
        {
            // Only clients act on this. The server's capability list decides whether the client
            // may subscribe, and the first batch is requested right away.
            if (Session.IsServer || _client == null) { return; }
            _client.OnServerModsKnown(ModCompat.ServerHas(CapabilityGuid) == ServerModState.Present);
            PumpSubscribe();
            Events.Drain();
        }

        // One subscribe per round trip, until everything this client can hold is held.
        static void PumpSubscribe()
        {
            var client = _client;
            if (client == null || !_active) { return; }
            List<string> ids = client.TakeSubscribeBatch();
            if (ids == null) { return; }
            int session = _session;
            var request = new StateSubscribe();
            request.StoreIds.AddRange(ids);
            _requestChannel.RequestFromServer(new ZPackage(StateCodec.Write(request)),
                delegate (NetPeer server, ZPackage reply)
                {
                    // A reply from an earlier session, or one that arrives after the client is
                    // gone, is ignored.
                    if (session != _session || _client == null) { return; }
                    StateMessage message; string error;
                    if (StateCodec.TryRead(reply.GetArray(), out message, out error) &&
                        message.Kind == StateMessageKind.SubscribeReply)
                    {
                        _client.OnSubscribeReply(ids, (StateSubscribeReply)message);
                    }
                    else
                    {
                        Log.Error("The server's answer to the synced-state subscription is unreadable: " + (error ?? message.Kind.ToString()));
                        _client.OnSubscribeFailed(ids);
                    }
                    PumpSubscribe();
                    Events.Drain();
                },
                delegate
                {
                    if (session != _session || _client == null) { return; }
                    // On timeout without a server peer, the session is ending. SessionEnded clears
                    // the client, so the batch is not marked as failed.
                    if (RuneNet.ServerPeer == null) { return; } // the peer is gone already: SessionEnded zeroes the session
                    _client.OnSubscribeFailed(ids);
                    Events.Drain();
                },
                SubscribeTimeoutSeconds);
        }

        /// <summary>
        /// Asks the server for one store's full state again. On an unreadable reply or a timeout,
        /// the client receives null.
        /// </summary>
        static void RequestResync(string id)
        {
            if (_requestChannel == null) { return; }
            int session = _session;
            _requestChannel.RequestFromServer(new ZPackage(StateCodec.Write(new StateResync { StoreId = id })),
                delegate (NetPeer server, ZPackage reply)
                {
                    if (session != _session || _client == null) { return; }
                    StateMessage message; string error;
                    _client.OnResyncReply(id, StateCodec.TryRead(reply.GetArray(), out message, out error) && message.Kind == StateMessageKind.ResyncReply ? (StateResyncReply)message : null);
                    Events.Drain();
                },
                delegate
                {
                    if (session != _session || _client == null || RuneNet.ServerPeer == null) { return; }
                    _client.OnResyncReply(id, null);
                    Events.Drain();
                }, SubscribeTimeoutSeconds);
        }

        static void OnStateMessage(NetPeer from, ZPackage message)
        {
            // Only a client applies state messages. Replies that arrive after the session has
            // ended are dropped here.
            if (_client == null) { return; }
            _client.OnStateMessage(message.GetArray());
            Events.Drain();
        }

        /// <summary>
        /// Every request gets a reply. Without a server object, the reply says NotReady while a
        /// session is active and NoSession otherwise.
        /// </summary>
        static ZPackage OnRequest(NetPeer from, ZPackage request)
        {
            var server = _server;
            byte[] reply = server == null
                // A request raced the session start or end: answer not ready, or no session.
                ? StateCodec.Write(new StateChangeReply { Result = Session.IsActive ? StateResult.NotReady : StateResult.NoSession })
                : server.OnRequest(from, from.IsAdmin, request.GetArray());
            Events.Drain();
            return new ZPackage(reply);
        }

        internal static StateResult ServerSet(StateStore s, string key, string value, bool checkExpected, string expected)
        {
            // The checks run in this order, so outside a session the result is NoSession and on a
            // client it is NotServer.
            if (!Session.IsActive) { return StateResult.NoSession; }
            if (!Session.IsServer) { return StateResult.NotServer; }
            var server = _server;
            if (server == null) { return StateResult.NoSession; }
            string error;
            StateResult result = server.Set(s.Id, key, value, checkExpected, expected, out error);
            // Runs the notifications queued during the set before Set returns to the caller.
            Events.Drain();
            return result;
        }

        internal static void Request(StateStore s, string key, string value, bool checkExpected, string expected, Action<StateResult, string> done)
        {
            // At most once per request: a late timeout or a second answer must not run the callback twice.
            var once = new DoneOnce(s.Id, done);
            // These checks run locally, before anything is sent, and answer through done at once.
            if (!Session.IsActive) { once.Run(StateResult.NoSession, "not in a game"); return; }
            if (!_active) { once.Run(StateResult.ModuleOff, "the State module is off"); return; }
            var problem = StateLimits.KeyProblem(key);
            if (problem != null) { once.Run(StateResult.BadKey, problem); return; }
            StateResult lengthResult = StateLimits.ValueCheck(value, out problem);
            if (lengthResult != StateResult.Applied) { once.Run(lengthResult, problem); return; }
            if (_client != null)
            {
                // The client decides from the subscription state. NoServer means the server lacks
                // this store; Wait means that state is not known yet.
                switch (_client.RequestGate(s.Id))
                {
                    case StateRequestGate.NoServer:
                        once.Run(StateResult.NoServerState, "the server does not have store " + s.Id);
                        return;
                    case StateRequestGate.Wait:
                        // Not connected yet or the server's state not known yet: wait instead of failing.
                        if (!_client.Defer(s.Id,
                            delegate { Events.Post(delegate { Request(s, key, value, checkExpected, expected, done); }); },
                            delegate { once.Run(StateResult.NoSession, "the session ended before the server's synced state was known"); }))
                        {
                            once.Run(StateResult.Failed, "too many requests wait for the server's synced state; nothing was sent");
                        }
                        return;
                }
            }
            else if (_server == null) { once.Run(StateResult.NoSession, "not in a game"); return; }
            var request = new StateChangeRequest
            {
                StoreId = s.Id, Key = key, NewValue = value, HasExpected = checkExpected, Expected = expected,
            };
            int session = _session;
            // The reply is handled by the reply delegate below. The timeout delegate reports
            // Failed, since the change may still have been applied.
            _requestChannel.RequestFromServer(new ZPackage(StateCodec.Write(request)),
                delegate (NetPeer server, ZPackage reply)
                {
                    StateMessage message; string error;
                    // A reply that cannot be read, or is not a change reply, leaves the outcome
                    // unknown and is reported as Failed.
                    if (!StateCodec.TryRead(reply.GetArray(), out message, out error) || message.Kind != StateMessageKind.ChangeReply)
                    {
                        once.Run(StateResult.Failed, "the server's answer is unreadable; the outcome is unknown");
                        return;
                    }
                    var result = (StateChangeReply)message;
                    // The client hears the reply only when it belongs to this session. The
                    // callback is queued after it, so it runs after any changes the client applied
                    // from the reply.
                    if (session == _session && _client != null) { _client.OnChangeReply(s.Id, result); }
                    Events.Post(delegate { once.Run(result.Result, result.Reason); });
                    Events.Drain();
                },
                delegate { once.Run(StateResult.Failed, "no answer from the server within " + ChangeTimeoutSeconds + " s or the connection closed; the change may have been applied"); },
                ChangeTimeoutSeconds);
        }

        /// <summary>
        /// Builds text lines for a status display. Example store line: "  cfg: ready yes, live yes,
        /// rev 3, count 2, bytes 40". A persisted store adds ", persist Loaded", and a store that
        /// does not replicate adds ", server only".
        /// </summary>
        internal static List<string> Describe()
        {
            var result = new List<string>();
            result.Add("Synced state stores: " + Order.Count + (_active ? "" : " (module OFF)") +
                (_server != null ? ", subscribers: " + _server.SubscriberCount + ", total bytes: " + _server.Budget.Used : ""));
            foreach (var s in Order)
            {
                result.Add("  " + s.Id + ": ready " + (s.IsReady ? "yes" : "no") + ", live " + (s.IsLive ? "yes" : "no") +
                    ", rev " + s.Revision + ", count " + s.Count + ", bytes " + s.Core.Bytes + (s.Options.Persist ? ", persist " + (s.PersistStatus ?? "-") : "") +
                    (s.Options.Replicate ? "" : ", server only"));
            }
            return result;
        }

        /// <summary>
        /// Runs a request's done callback at most once; a late second answer is ignored.
        /// </summary>
        private sealed class DoneOnce
        {
            private readonly string _id;
            private Action<StateResult, string> _done;

            public DoneOnce(string id, Action<StateResult, string> done)
            {
                _id = id;
                _done = done;
            }

            /// <summary>
            /// _done is cleared before the call, so a second Run, even one made from inside the
            /// callback, does nothing. A null reason becomes "", and an exception from the callback
            /// is caught and reported.
            /// </summary>
            public void Run(StateResult result, string reason)
            {
                var call = _done;
                _done = null;
                if (call == null) { return; }
                try { call(result, reason ?? ""); }
                catch (Exception e) { SafeEvents.Report(call, "StateStore.Request(" + _id + ") callback", e); }
            }
        }
    }
}
