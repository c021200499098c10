using System;
using System.Collections.Generic;
using System.Reflection;
using Obladex.Core;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Shared
{
    /// <summary>
    /// Ownership of the game's objects for every mod.
    ///
    /// A mod asks the game that owns an object to hand it over. That game asks its guards
    /// first, and hands the object over only if none of them refuses. A mod can also send a
    /// named message to whichever game owns an object; a message that arrives while the
    /// object is on its way to another owner waits, or is forwarded to that owner.
    /// </summary>
    public static class SharedObjects
    {
        /// <summary>
        /// How long a change may wait for an answer before it is taken back.
        /// </summary>
        public const float DefaultTimeoutSeconds = 3f;

        /// <summary>What the Shared module says to the game that owns an object.</summary>
        private const string RpcRequest      = "Obladex.Own.Request";
        private const string RpcReply        = "Obladex.Own.Reply";
        private const string RpcOwnerMessage = "Obladex.Own.Message";

        private static OwnershipProtocol _protocol;
        /// <summary>The game the protocol asks; remade whenever the protocol is.</summary>
        private static GameWorld _world;
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The guards, in the order a change crosses them. Removed by name.
        /// </summary>
        private static readonly List<KeyValuePair<string, OwnershipGuard>> Guards
            = new List<KeyValuePair<string, OwnershipGuard>>();
        /// <summary>The owner messages, keyed by their name. Replaced, not added.</summary>
        private static readonly Dictionary<string, Action<ZNetView, ZDO, long, ZPackage>> OwnerMessages
            = new Dictionary<string, Action<ZNetView, ZDO, long, ZPackage>>();
        /// <summary>Messages waiting for a hand-over.</summary>
        private static readonly OwnerMessageQueue<WaitingMessage> Waiting
            = new OwnerMessageQueue<WaitingMessage>();
        private static readonly List<OwnershipSet> Sets = new List<OwnershipSet>();
        private static long _nextHolder = 1;

        // ===== the game itself (Valheim types only here) ==================

        private sealed class GameWorld : IOwnershipWorld
        {
            public long LocalPeer { get { return ZDOMan.GetSessionID(); } }

            public bool Exists(ObjectKey key) { return Get(key) != null; }

            public bool IsOwner(ObjectKey key)
            {
                ZDO zdo = Get(key);
                return zdo != null && zdo.IsOwner();
            }

            public long OwnerOf(ObjectKey key)
            {
                ZDO zdo = Get(key);
                return zdo == null ? 0L : zdo.GetOwner();
            }

            public void Claim(ObjectKey key)
            {
                ZDO zdo = Get(key);
                if (zdo != null) zdo.SetOwner(ZDOMan.GetSessionID());
            }

            public void GiveTo(ObjectKey key, long peer)
            {
                ZDO zdo = Get(key);
                if (zdo == null) return;
                ZDOMan.instance.ForceSendZDO(peer, zdo.m_uid);
                zdo.SetOwner(peer);
            }

            public void SendRequest(long toPeer, ObjectKey key, long playerId, long requestId)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Id(key));
                pkg.Write(playerId);
                pkg.Write(requestId);
                ZRoutedRpc.instance.InvokeRoutedRPC(toPeer, RpcRequest, new object[] { pkg });
            }

            public void SendReply(long toPeer, long requestId, OwnershipResult result)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(requestId);
                pkg.Write((int)result);
                ZRoutedRpc.instance.InvokeRoutedRPC(toPeer, RpcReply, new object[] { pkg });
            }

            /// <summary>The core question: does every mod agree to hand this object over?</summary>
            public OwnershipResult Check(ObjectKey key, long fromPeer, long playerId)
            {
                return CheckGuards(key, fromPeer, playerId);
            }

            private static ZDO Get(ObjectKey key)
            {
                return ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(Id(key));
            }
        }

        /// <summary>
        /// Whether ownership and owner messages can serve right now: true once wired to the
        /// running game's routed RPC.
        /// </summary>
        public static bool IsReady
        {
            get { return _protocol != null && _registeredOn != null
                      && ReferenceEquals(_registeredOn, ZRoutedRpc.instance); }
        }

        /// <summary>How many changes are waiting for an answer right now.</summary>
        public static int PendingRequests
        {
            get { return _protocol == null ? 0 : _protocol.PendingCount; }
        }

        internal static int HoldCount
        {
            get { return _protocol == null ? 0 : _protocol.HoldCount(Now()); }
        }

        internal static long[] ResultCounts
        {
            get { return _protocol == null ? null : _protocol.ResultCounts; }
        }

        // ===== what a mod says ========

        /// <summary>True while this game owns the object and may change it.</summary>
        public static bool IsMine(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Ask the object's owner to hand it over.
        ///
        /// <paramref name="onGranted"/> is called once it is handed over;
        /// <paramref name="onRefused"/> is called with the reason when it is not.
        /// </summary>
        public static void RequestOwnership(ZNetView view, Action onGranted,
                                            Action<OwnershipResult> onRefused = null,
                                            float timeoutSeconds = DefaultTimeoutSeconds)
        {
            if (view == null || !view.IsValid()) { Refuse(onRefused, OwnershipResult.Gone); return; }
            RequestOwnership(view.GetZDO().m_uid, onGranted, onRefused, timeoutSeconds);
        }

        /// <summary>
        /// The same, by the object's own Id, for one whose ZNetView is already gone.
        /// </summary>
        public static void RequestOwnership(ZDOID id, Action onGranted,
                                            Action<OwnershipResult> onRefused = null,
                                            float timeoutSeconds = DefaultTimeoutSeconds)
        {
            if (!EnsureWired()) { Refuse(onRefused, OwnershipResult.Ended); return; }
            _protocol.Request(Key(id), LocalPlayerId(), Now(), timeoutSeconds,
                              onGranted, onRefused);
        }

        /// <summary>
        /// Ask, in one go, for every one of several objects.
        ///
        /// An object listed twice is asked for once; an invalid view counts as Gone.
        /// <paramref name="onDone"/> is called once, with the granted and the refused views,
        /// after every one has been answered.
        /// </summary>
        public static void RequestOwnershipAll(IList<ZNetView> views,
                                               Action<OwnershipBatchResult> onDone,
                                               float timeoutSeconds = DefaultTimeoutSeconds)
        {
            List<ZNetView> slots = new List<ZNetView>();
            List<bool> valid = new List<bool>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();

            if (views != null)
                foreach (ZNetView view in views)
                {
                    bool good = view != null && view.IsValid() && view.GetZDO() != null;
                    if (good && !seen.Add(view.GetZDO().m_uid)) continue;
                    slots.Add(view);
                    valid.Add(good);
                }

            OwnershipBatch batch = new OwnershipBatch(slots.Count, delegate(int[] granted,
                                                                            KeyValuePair<int, OwnershipResult>[] refused)
            {
                if (onDone == null) return;
                OwnershipBatchResult result = new OwnershipBatchResult();
                foreach (int i in granted) result.GrantedList.Add(slots[i]);
                foreach (KeyValuePair<int, OwnershipResult> r in refused)
                    result.RefusedList.Add(
                        new KeyValuePair<ZNetView, OwnershipResult>(slots[r.Key], r.Value));
                onDone(result);
            });
            batch.CallbackError = delegate(Exception e)
            {
                Log.Error("An ownership callback of a mod threw: " + e);
            };

            for (int i = 0; i < slots.Count; i++)
            {
                int index = i;
                if (!valid[index]) { batch.Answer(index, OwnershipResult.Gone); continue; }
                RequestOwnership(slots[index],
                                 delegate() { batch.Answer(index, OwnershipResult.Granted); },
                                 delegate(OwnershipResult r) { batch.Answer(index, r); },
                                 timeoutSeconds);
            }

            batch.Seal();
        }

        /// <summary>
        /// Keep an object while you change it. True only while this game owns it.
        /// </summary>
        public static bool Hold(ZNetView view, float seconds)
        {
            return IsMine(view) && EnsureWired()
                && _protocol.Hold(Key(view.GetZDO().m_uid), Now(), seconds);
        }

        /// <summary>Let an object go again. Safe to call for one nothing is holding.</summary>
        public static void Release(ZNetView view)
        {
            if (_protocol != null && view != null && view.IsValid())
                _protocol.Release(Key(view.GetZDO().m_uid));
        }

        /// <summary>
        /// Add a named guard that may refuse a hand-over. A guard of the same name is
        /// replaced.
        /// </summary>
        public static void AddGuard(string name, OwnershipGuard guard)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A guard needs a name (the mod's GUID).", "name");
            if (guard == null) throw new ArgumentNullException("guard");
            RemoveGuard(name);
            Guards.Add(new KeyValuePair<string, OwnershipGuard>(name, guard));
        }

        /// <summary>
        /// Remove a guard by its name. Unknown guard: nothing.
        /// </summary>
        public static void RemoveGuard(string name)
        {
            Guards.RemoveAll(delegate(KeyValuePair<string, OwnershipGuard> g) { return g.Key == name; });
        }

        /// <summary>
        /// Register the handler of a named message given to the game that owns what it is
        /// about. A later registration of the same name replaces the earlier one.
        /// </summary>
        public static void RegisterOwnerMessage(string name, Action<ZNetView, ZDO, long, ZPackage> handler)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A message needs a name.", "name");
            if (handler == null) throw new ArgumentNullException("handler");
            OwnerMessages[name] = handler;
        }

        /// <summary>
        /// Give a named message to the game that owns this object. False when there is no
        /// game, no such object or no owner.
        /// </summary>
        public static bool SendToOwner(ZDOID id, string name, ZPackage data)
        {
            if (!EnsureWired() || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return false;
            long owner = zdo.GetOwner();
            if (owner == 0) return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(name ?? "");
            pkg.Write(0L);              // from: 0 = the game that asks
            pkg.Write(0);               // hops
            pkg.Write(data ?? new ZPackage());
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcOwnerMessage, new object[] { pkg });
            return true;
        }

        // ===== what a mod's own set says ==================================

        internal static long NewHolder() { return _nextHolder++; }

        /// <summary>Hold one object for a holder (OwnershipSet).</summary>
        internal static bool HoldKey(ObjectKey key, long holder, float seconds)
        {
            return EnsureWired() && _protocol.Hold(key, holder, Now(), seconds);
        }

        /// <summary>Let everything a holder holds go (OwnershipSet.Release).</summary>
        internal static void ReleaseHolder(long holder)
        {
            if (_protocol != null) _protocol.ReleaseHolder(holder);
        }

        internal static void AddSet(OwnershipSet set)
        {
            if (set != null && !Sets.Contains(set)) Sets.Add(set);
        }

        internal static void RemoveSet(OwnershipSet set) { Sets.Remove(set); }

        internal static bool IsOwnerKey(ObjectKey key)
        {
            ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(Id(key));
            return zdo != null && zdo.IsOwner();
        }

        // ===== the game driving the clock =================================

        internal static ObjectKey KeyOf(ZDOID id) { return Key(id); }
        internal static ZDOID IdOf(ObjectKey key) { return Id(key); }
        internal static float Clock() { return Now(); }

        /// <summary>Hooks the Session events.</summary>
        internal static void Init()
        {
            Session.Started += delegate(SessionKind kind) { Reset(OwnershipResult.Ended); EnsureWired(); };
            Session.Ended   += delegate() { Reset(OwnershipResult.Ended); };
        }

        internal static void Tick()
        {
            if (_protocol == null)
            {
                // Wire as soon as a session is active.
                if (Session.IsActive) EnsureWired();
                return;
            }
            // Another ZRoutedRpc means another session: forget this one.
            if (_registeredOn != null && !ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                Reset(OwnershipResult.Ended);
                return;
            }

            try { _protocol.Tick(Now()); }
            catch (Exception e) { Log.WarnOnce("Shared.Tick", "Ownership requests: " + e); }

            try { TickWaiting(); }
            catch (Exception e) { Log.WarnOnce("Shared.Waiting", "Waiting owner messages: " + e); }

            if (Sets.Count == 0) return;
            foreach (OwnershipSet set in Sets.ToArray())
            {
                try { set.Tick(Now()); }
                catch (Exception e) { Log.WarnOnce("Shared.Set." + set.Name, "Ownership set '" + set.Name + "': " + e); }
            }
        }

        /// <summary>
        /// Forget what belongs to a session: the protocol, the registration and the waiting
        /// messages.
        /// </summary>
        private static void Reset(OwnershipResult why)
        {
            OwnershipProtocol old = _protocol;
            _protocol = null;
            _registeredOn = null;
            Waiting.Clear();

            if (old != null) old.Reset(why);

            // A set forgets with the protocol.
            foreach (OwnershipSet set in Sets.ToArray()) set.OnSessionReset();
        }

        /// <summary>
        /// Deliver, forward or drop the owner messages waiting for a hand-over.
        /// </summary>
        private static void TickWaiting()
        {
            if (Waiting.Count == 0 || _world == null) return;
            GameWorld world = _world;
            Waiting.Tick(Now(),
                         world.Exists,
                         world.IsOwner,
                         world.OwnerOf,
                         world.LocalPeer,
                         delegate(ObjectKey key, WaitingMessage m) { Deliver(key, m.Name, m.From, m.Data); },
                         delegate(ObjectKey key, WaitingMessage m, long owner, int hops)
                             { Forward(owner, Id(key), m.Name, m.From, hops, m.Data); },
                         delegate(ObjectKey key, WaitingMessage m)
                             {
                                 Log.WarnOnce("Shared.MessageDropped." + m.Name,
                                     "Owner message '" + m.Name + "' for " + Id(key)
                                     + " dropped: no game took the object within 3 s.");
                             });
        }

        /// <summary>Hand a message to the mod's handler, if it still exists.</summary>
        private static void Deliver(ObjectKey key, string name, long from, ZPackage data)
        {
            Action<ZNetView, ZDO, long, ZPackage> handler;
            if (!OwnerMessages.TryGetValue(name, out handler)) return;
            ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(Id(key));
            if (zdo == null || !zdo.IsOwner()) return;
            try { handler(FindView(zdo), zdo, from, data); }
            catch (Exception e)
            {
                Log.WarnOnce("Shared.Message." + name,
                             "Owner message '" + name + "' from " + from + " failed: " + e);
            }
        }

        private static void Forward(long owner, ZDOID id, string name, long from, int hops, ZPackage data)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(name);
            pkg.Write(from);
            pkg.Write(hops);
            pkg.Write(data ?? new ZPackage());
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcOwnerMessage, new object[] { pkg });
        }

        // ===== connecting =================================================

        /// <summary>
        /// Wire the protocol to the running game, or not. False while there is none yet.
        /// </summary>
        private static bool EnsureWired()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZDOMan.instance == null) return false;
            if (_protocol != null && ReferenceEquals(_registeredOn, rpc)) return true;

            Reset(OwnershipResult.Ended);              // leftovers of another session, if any
            _world = new GameWorld();
            _protocol = new OwnershipProtocol(_world);
            _protocol.CallbackError = delegate(Exception e)
            {
                Log.Error("An ownership callback of a mod threw: " + e);
            };

            rpc.Register<ZPackage>(RpcRequest,      OnRequestRpc);
            rpc.Register<ZPackage>(RpcReply,        OnReplyRpc);
            rpc.Register<ZPackage>(RpcOwnerMessage, OnOwnerMessageRpc);
            _registeredOn = rpc;
            return true;
        }

        private static void OnRequestRpc(long sender, ZPackage pkg)
        {
            if (_protocol == null) return;
            try
            {
                ZDOID id = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long requestId = pkg.ReadLong();
                _protocol.OnRequest(sender, Key(id), playerId, requestId, Now());
            }
            catch (Exception e)
            {
                Log.WarnOnce("Shared.Request", "Bad ownership request from " + sender + ": " + e.Message);
            }
        }

        private static void OnReplyRpc(long sender, ZPackage pkg)
        {
            if (_protocol == null) return;
            try
            {
                long requestId = pkg.ReadLong();
                int result = pkg.ReadInt();
                // An unknown result is ignored
                if (!Enum.IsDefined(typeof(OwnershipResult), result)) return;
                _protocol.OnReply(sender, requestId, (OwnershipResult)result, Now());
            }
            catch (Exception e)
            {
                Log.WarnOnce("Shared.Reply", "Bad ownership reply from " + sender + ": " + e.Message);
            }
        }

        private static void OnOwnerMessageRpc(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                string name = pkg.ReadString();
                long from = pkg.ReadLong();
                int hops = pkg.ReadInt();
                ZPackage data = pkg.ReadPackage();

                if (!OwnerMessages.ContainsKey(name)) return;   // nobody here wants it

                // 0 = "the game that asks"
                long origin = from != 0L ? from : sender;
                ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                bool haveZdo = zdo != null;
                bool mine = haveZdo && zdo.IsOwner();
                long owner = haveZdo ? zdo.GetOwner() : 0L;

                OwnerMessageAction action = OwnerMessageRules.Decide(
                    haveZdo, mine, owner, ZDOMan.GetSessionID(), sender, hops);

                switch (action)
                {
                    case OwnerMessageAction.Deliver:
                        Deliver(Key(id), name, origin, data);
                        break;

                    case OwnerMessageAction.Forward:
                        Forward(owner, id, name, origin, hops + 1, data);
                        break;

                    case OwnerMessageAction.Wait:
                        if (!Waiting.Add(Key(id),
                                         new WaitingMessage { Name = name, From = origin, Data = data },
                                         hops, sender, Now()))
                            Log.WarnOnce("Shared.MessageQueueFull",
                                "Owner messages: " + OwnerMessageRules.MaxWaiting
                                + " are already waiting for a hand-over; '" + name
                                + "' for " + id + " dropped.");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.WarnOnce("Shared.Message", "Owner message from " + sender + " failed: " + e);
            }
        }

        // ===== ownership ==================================================

        /// <summary>
        /// The built-in container check first, then every mod's guard: the first answer that
        /// is not Granted is what goes back. A guard that throws or gives no answer counts as
        /// Refused.
        /// </summary>
        private static OwnershipResult CheckGuards(ObjectKey key, long fromPeer, long playerId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(Id(key));
            if (zdo == null) return OwnershipResult.Gone;
            ZNetView view = FindView(zdo);

            OwnershipResult builtIn = ContainerGuard(view, fromPeer, playerId);
            if (builtIn != OwnershipResult.Granted) return builtIn;

            foreach (KeyValuePair<string, OwnershipGuard> g in Guards.ToArray())
            {
                OwnershipResult r;
                try { r = g.Value(view, zdo, fromPeer, playerId); }
                catch (Exception e)
                {
                    Log.WarnOnce("Shared.Guard." + g.Key,
                                 "Ownership guard '" + g.Key + "' threw; counted as Refused: " + e);
                    r = OwnershipResult.Refused;
                }
                switch (r)
                {
                    case OwnershipResult.Granted:  continue;
                    case OwnershipResult.NoAnswer: return OwnershipResult.Refused;
                    default:                       return r;
                }
            }
            return OwnershipResult.Granted;
        }

        /// <summary>
        /// Ships with a player on board, wagons and containers in use, and containers the
        /// player may not open are checked automatically — no mod needs to know.
        /// </summary>
        private static OwnershipResult ContainerGuard(ZNetView view, long fromPeer, long playerId)
        {
            if (view == null) return OwnershipResult.Granted;

            Ship ship = view.GetComponent<Ship>();
            if (ship != null && ship.HasPlayerOnboard()) return OwnershipResult.InUse;

            Vagon vagon = view.GetComponent<Vagon>();
            if (vagon != null && vagon.InUse()) return OwnershipResult.InUse;

            Container[] containers = view.GetComponentsInChildren<Container>(true);
            if (containers.Length == 0) return OwnershipResult.Granted;

            // Container.CheckAccess is found by reflection.
            if (_containerCheckAccess == null)
                _containerCheckAccess = typeof(Container).GetMethod("CheckAccess",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new Type[] { typeof(long) }, null);

            foreach (Container container in containers)
            {
                if (container.IsInUse()
                    || (container.m_wagon != null && container.m_wagon.InUse()))
                    return OwnershipResult.InUse;

                if (_containerCheckAccess == null)
                    Log.WarnOnce("Shared.CheckAccess", "Container.CheckAccess not found: chest access is not checked.");
                else if (!(bool)_containerCheckAccess.Invoke(container, new object[] { playerId }))
                    return OwnershipResult.NoAccess;
            }
            return OwnershipResult.Granted;
        }

        private static MethodInfo _containerCheckAccess;

        private static ZNetView FindView(ZDO zdo)
        {
            return ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        }

        private static void Refuse(Action<OwnershipResult> onRefused, OwnershipResult why)
        {
            if (onRefused == null) return;
            try { onRefused(why); }
            catch (Exception e) { Log.Error("An ownership callback of a mod threw: " + e); }
        }

        // ===== the game ===================================================

        private static long LocalPlayerId()
        {
            try
            {
                return Game.instance != null && Game.instance.GetPlayerProfile() != null
                    ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            }
            catch (Exception) { return 0L; }
        }

        private static float Now() { return Time.realtimeSinceStartup; }

        private static ObjectKey Key(ZDOID id) { return new ObjectKey(id.UserID, id.ID); }
        private static ZDOID Id(ObjectKey key) { return new ZDOID(key.User, key.Id); }

        // An owner message waiting for its object's owner
        private struct WaitingMessage { public string Name; public long From; public ZPackage Data; }
    }
}
