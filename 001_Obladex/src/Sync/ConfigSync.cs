/*
 * Keeps registered BepInEx config files identical across a multiplayer session and puts local
 * values back when it ends. Registration stores each file in an id-keyed map and an ordered list.
 * InitModule opens three channels: server-to-client snapshots, admin-only client-to-server edits,
 * and edit results. It also patches ZNet and ConfigFile.Save. The server sends snapshots to a peer
 * once its info arrives, and Tick rebroadcasts changed configs; clients apply them and mark
 * configs ready on the first one. Admin edits go to the server, whose answer is matched to a
 * pending entry in Edits, while the save patches share a per-thread field so files keep the
 * player's values.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Obladex.Admin;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Net;
using Obladex.Pure;

namespace Obladex.Sync
{
    /// <summary>
    /// Makes every BepInEx config file handed here identical for everyone in a modded game.
    ///
    /// While the client is connected to a server that runs Obladex, the server's values are used in place of the
    /// ones the client's config files hold, and the local values are put back when the session ends. While BepInEx
    /// saves a file that has server values in force, each written value goes through <see cref="ModConfig"/> so the
    /// player's own value is what ends up in the file.
    /// </summary>
    public static class ConfigSync
    {
        /// <summary>
        /// The same names are registered by this code on server and client, so a message sent on
        /// one side reaches the matching handler on the other.
        /// </summary>
        private const string SnapshotChannel = "obladex/config";
        private const string EditChannel = "obladex/config-edit";
        private const string EditResultChannel = "obladex/config-edit-result";
        /// <summary>
        /// The default wait for RequestEdit, and the wait given to edits tracked by
        /// TrackImplicitEdit.
        /// </summary>
        private const float ImplicitEditTimeoutSeconds = 10f;

        /// <summary>
        /// A hard upper bound on the size of a config edit message.
        /// </summary>
        private const int EditMaxBytes = 80 * 1024;

        /// <summary>
        /// Ordinal comparison, so ids differing only in case are separate configs; the map answers
        /// lookups by id from snapshots and edits.
        /// </summary>
        private static readonly Dictionary<string, ModConfig> Mods = new Dictionary<string, ModConfig>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the same configs as Mods, in registration order; Configs, the views and the report
        /// go through it so their order is stable.
        /// </summary>
        private static readonly List<ModConfig> Order = new List<ModConfig>();

        /// <summary>
        /// The in-game edits sent to the server whose answer has not arrived yet.
        /// </summary>
        internal static readonly EditTracker Edits = new EditTracker { CallbackError = e => Log.Error("A config edit answer handler failed: " + e)};
        /// <summary>
        /// A set, so several changes to one config between two Ticks produce one snapshot of it.
        /// </summary>
        private static readonly HashSet<ModConfig> Dirty = new HashSet<ModConfig>();

        /// <summary>The mods whose config syncing has been asked for, in the order they were asked for.</summary>
        public static IList<ModConfig> Configs { get { return new List<ModConfig>(Order).AsReadOnly(); } }

        /// <summary>Raised when the server answers an in-game edit this user sent (see <see cref="RequestEdit"/>).</summary>
        public static event Action<ConfigEditAnswer> EditAnswered;

        /// <summary>True while the client may use the server's values, judged from what is known about the server's
        /// mods, whether its snapshot has arrived and whether the local player has spawned.</summary>
        private static bool ClientValuesFinal
        {
            get { return ConfigReadiness.ClientReady(ModCompat.IsServerModsKnown, ModCompat.ServerRunsObladex, _snapshotReceived, Session.LocalPlayerHasSpawned); }
        }

        /// <summary>
        /// Syncs the plugin's own config file, identified by the plugin's GUID.
        /// </summary>
        public static ModConfig For(BaseUnityPlugin plugin)
        {
            if (plugin == null) { throw new ArgumentNullException("plugin"); }
            // The GUID is the id, so the same plugin gets the same id on every player's game and
            // snapshots find it.
            return For(plugin.Info.Metadata.GUID, plugin.Config);
        }

        /// <summary>
        /// Syncs a config file under an explicit id (which identifies it across every player's game). Asking again
        /// with the same id and file returns the same <see cref="ModConfig"/>.
        /// </summary>
        public static ModConfig For(string id, ConfigFile file)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException("id is empty"); }
            if (file == null) { throw new ArgumentNullException("file"); }

            ModConfig existing;
            // A repeat call with the same id and the same file returns the existing instance; the
            // same id with another file throws, since one id can only name one file across the
            // network.
            if (Mods.TryGetValue(id, out existing))
            {
                // Reference comparison: a second ConfigFile object for the same path counts as
                // another file.
                if (!ReferenceEquals(existing.File, file))
                {
                    throw new InvalidOperationException("Config sync id '" + id + "' is already used for another config file");
                }
                return existing;
            }

            var mc = new ModConfig(id, file);
            Mods[id] = mc;
            Order.Add(mc);
            // The server's own files are what it sends, so its configs are ready at once; a client
            // waits for its readiness conditions.
            if (Session.IsServer)
            {
                mc.MarkReady();
            }
            else if (Session.IsClient && ClientValuesFinal)
            {
                // Registered after the client already settled on its values: nothing else would mark it ready.
                mc.MarkReady();
            }
            return mc;
        }

        /// <summary>The number of config files registered here.</summary>
        internal static int Count { get { return Mods.Count; } }

        internal static void InitModule()
        {
            // Snapshots flow only server to client; edits only from admin clients and at most
            // EditMaxBytes; results are capped the same way.
            _snapshots = RuneNet.Register(SnapshotChannel, OnSnapshot,
                new ChannelOptions { Direction = ChannelDirection.ServerToClient });
            _edits = RuneNet.Register(EditChannel, OnEdit,
                new ChannelOptions { Direction = ChannelDirection.ClientToServer, AdminOnly = true, MaxMessageBytes = EditMaxBytes });
            _editResults = RuneNet.Register(EditResultChannel, OnEditResult,
                new ChannelOptions { Direction = ChannelDirection.ServerToClient, MaxMessageBytes = EditMaxBytes });

            // Send the snapshot to each player once their peer info is in, end the session with ZNet, and bracket
            // ConfigFile.Save so the values written go through TextToSave (see SerializedValuePostfix).
            var patches = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) },
                    PatchKind.Postfix, typeof(ConfigSync), nameof(PeerInfoPostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ZNet), "OnDestroy", null,
                    PatchKind.Postfix, typeof(ConfigSync), nameof(OnSessionEnd), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ConfigFile), nameof(ConfigFile.Save), Type.EmptyTypes,
                    PatchKind.Prefix, typeof(ConfigSync), nameof(SavePrefix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ConfigFile), nameof(ConfigFile.Save), Type.EmptyTypes,
                    PatchKind.Finalizer, typeof(ConfigSync), nameof(SaveFinalizer), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue), Type.EmptyTypes,
                    PatchKind.Postfix, typeof(ConfigSync), nameof(SerializedValuePostfix), HarmonyLib.Priority.Normal),
            };
            // If patching fails, OnServerModsKnown is not subscribed, so that path never marks
            // configs ready.
            if (!Patches.Apply("Sync", patches))
            {
                return;
            }

            ModCompat.ServerModsKnown += OnServerModsKnown;
        }

        // Keep the player's own value in the file BepInEx is saving: while a file with server values in force is being
        // saved, each entry's text is replaced by what its ModConfig says should be written. Entries of other files
        // keep BepInEx's own text.
        private static void SerializedValuePostfix(ConfigEntryBase __instance, ref string __result)
        {
            ModConfig mc = _saving;
            // _saving is set only between SavePrefix and SaveFinalizer on this thread, so a
            // GetSerializedValue call outside a save keeps BepInEx's text.
            if (mc == null || !ReferenceEquals(__instance.ConfigFile, mc.File)) { return; }
            try
            {
                __result = mc.TextToSave(__instance, __result);
            }
            catch (Exception e)
            {
                // The save goes on with the text BepInEx produced, but the failure is reported.
                Log.Error(mc.Id + ": could not keep the player's value of " + __instance.Definition + " in the file: " + e.Message);
            }
        }

        // Remembers which synced config (if any, and only while it has server values) the file being saved belongs to.
        private static void SavePrefix(ConfigFile __instance)
        {
            // Cleared first so a file with no matching config, or one whose config has no server
            // values, leaves the postfix inactive; the first matching config found is used.
            _saving = null;
            foreach (var mc in Mods.Values)
            {
                if (ReferenceEquals(mc.File, __instance) && mc.HasServerValues)
                {
                    _saving = mc;
                    return;
                }
            }
        }

        // Ends the bracket whether or not Save threw, passing any exception on unchanged.
        private static Exception SaveFinalizer(Exception __exception)
        {
            // Clearing here even when Save threw keeps the next GetSerializedValue call on this
            // thread from being rewritten for a save that is over.
            _saving = null;
            return __exception;
        }

        internal static void OnSessionStarted()
        {
            // Changes queued in a previous session are dropped and the client waits for a fresh
            // snapshot.
            Dirty.Clear();
            _snapshotReceived = false;
            // A copy is iterated so a config registered from a callback does not invalidate the
            // enumeration.
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                mc.SessionStarted();
            }

            if (!Session.IsServer) { return; }
            // The server's own config files are the source of truth for this session.
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                mc.MarkReady();
            }
        }

        // Once the server's mods are known, a client whose values are settled marks every config ready.
        private static void OnServerModsKnown()
        {
            // Only clients react; the server already marked its configs ready at session start or
            // registration.
            if (!Session.IsClient) { return; }
            if (!ClientValuesFinal) { return; }
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                mc.MarkReady();
            }
        }

        internal static void OnLocalPlayerSpawned()
        {
            // Runs on both server and client and marks configs ready with no further check.
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                mc.MarkReady();
            }
        }

        // On the server, sends every synced config to a player as soon as their peer is ready.
        private static void PeerInfoPostfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer()) { return; }
            var peer = RuneNet.Find(rpc);
            // An unknown or not-yet-ready peer gets nothing here.
            if (peer == null || !peer.Peer.IsReady()) { return; }
            // One message holds snapshots of the registered configs that have entries (see
            // WriteSnapshots).
            _snapshots.Send(peer, new ZPackage(WriteSnapshots(Mods.Values)), true);
        }

        // Remembers a config whose values changed, to be sent to the players on the next Tick. Only the server sends.
        internal static void MarkDirty(ModConfig mc)
        {
            // On a client this does nothing, so Dirty stays empty there and Tick returns early.
            if (RuneNet.IsServer)
            {
                Dirty.Add(mc);
            }
        }

        internal static void Tick()
        {
            // Edits wait for their answer whether or not anything is dirty.
            Edits.Tick(NetPeer.Now);

            if (Dirty.Count == 0) { return; }
            // Copied and cleared before sending, so a config marked dirty during the broadcast
            // waits for the next Tick.
            var changed = new List<ModConfig>(Dirty);
            Dirty.Clear();
            if (!RuneNet.IsServer) { return; }

            // Example: two dirty configs, one with 0 entries and one with 3; the message carries
            // only the second.
            if (changed.Exists(m => m.Count > 0))
            {
                _snapshots.BroadcastToRemote(new ZPackage(WriteSnapshots(changed)));
            }
        }

        /// <summary>
        /// Encodes the snapshots of the given configs into one payload, skipping configs with no
        /// entries. A config whose snapshot fails to build or encode on its own is logged and left
        /// out, and the others are still sent.
        /// </summary>
        private static byte[] WriteSnapshots(IEnumerable<ModConfig> mods)
        {
            var list = new List<ConfigSnapshot>();
            foreach (var mc in new List<ModConfig>(mods))
            {
                if (mc.Count == 0) { continue; }
                try
                {
                    var one = mc.Snapshot();
                    // Encoding it alone first keeps one config that cannot be written from spoiling the whole message.
                    ConfigCodec.WriteSnapshots(new List<ConfigSnapshot> { one });
                    list.Add(one);
                }
                catch (Exception e)
                {
                    Log.Error(mc.Id + ": config not synced, its values cannot be sent: " + e.Message);
                }
            }
            return ConfigCodec.WriteSnapshots(list);
        }

        // --- applying a snapshot -------------------------------------------------------------------------------------

        private static void OnSnapshot(NetPeer from, ZPackage pkg)
        {
            string error;
            List<ConfigSnapshot> snapshots;
            // An unreadable package applies nothing and does not mark configs ready.
            if (!ConfigCodec.TryReadSnapshots(pkg.GetArray(), out snapshots, out error))
            {
                Log.Warn("Unreadable config from the server: " + error);
                return;
            }
            foreach (var snapshot in snapshots)
            {
                ModConfig mc;
                // Snapshots are matched by ModGuid against the ids given to For.
                if (Mods.TryGetValue(snapshot.ModGuid, out mc))
                {
                    mc.ApplyServer(snapshot);
                }
                // An id this client has no config for is skipped.
            }

            // Only the first snapshot of a session marks the configs ready.
            if (_snapshotReceived) { return; }
            // Set before the loop, so a later snapshot in the same session only applies values.
            _snapshotReceived = true;
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                mc.MarkReady();
            }
        }

        // --- in-game edits -------------------------------------------------------------------------------------------

        private static void OnEdit(NetPeer from, ZPackage pkg)
        {
            // Runs on the server for edits that passed the channel's admin and size checks.
            string configId, error;
            ConfigValue value;
            if (!ConfigCodec.TryReadEdit(pkg.GetArray(), out configId, out value, out error))
            {
                Log.Warn("Unreadable config edit from " + from + ": " + error);
                return;
            }

            // The channel's policy (AdminOnly and the message cap) was checked before this handler ran.
            string detail = "";
            ModConfig mc;
            // An unknown id yields UnknownMod and leaves detail empty.
            ConfigEditResult result = Mods.TryGetValue(configId, out mc)
                ? mc.ApplyAdminEdit(from, value, out detail)
                : ConfigEditResult.UnknownMod;

            // Answer the sender, unless it is gone or would not understand the answer.
            if (_editResults != null && from.IsConnected && EditResultRules.ShouldSend(from.IsLocal, ModCompat.ClientObladexVersion(from)))
            {
                try
                {
                    _editResults.Send(from, new ZPackage(AdminCodec.WriteEditResult(configId, value.Section, value.Key, result, detail)), true);
                }
                catch (Exception e)
                {
                    Log.Warn("Could not answer a config edit of " + configId + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the client when the server answers an edit; the answer is decoded, handed to the
        /// matching pending edit, possibly logged, then raised as EditAnswered.
        /// </summary>
        private static void OnEditResult(NetPeer from, ZPackage pkg)
        {
            string configId, section, key, valueInForce, error;
            ConfigEditResult result;
            if (!AdminCodec.TryReadEditResult(pkg.GetArray(), out configId, out section, out key, out result, out valueInForce, out error))
            {
                Log.Warn("Unreadable config edit answer from the server: " + error);
                return;
            }

            // Built the same way as in RequestEdit and TrackImplicitEdit, so the answer finds the
            // pending edit by config id, section and key.
            var id = EditTracker.Key(configId, section, key);
            var remaining = Edits.Answer(id, result, valueInForce);

            // The count returned by Answer decides, together with the result, whether a refusal is
            // logged; the value in force is shown only when the server sent one.
            if (remaining < 2 && result != ConfigEditResult.Applied && result != ConfigEditResult.Unchanged)
            {
                Log.Warn("The server refused your change of " + configId + " " + section + "/" + key + ": " + result
                    + (string.IsNullOrEmpty(valueInForce) ? "" : " (value in force: " + valueInForce + ")") + ".");
            }

            var answer = new ConfigEditAnswer
            {
                ConfigId = configId, Section = section, Key = key, Result = result, ValueInForce = valueInForce,
            };
            // Raised for every answer that decodes, whatever its result.
            SafeEvents.Invoke(EditAnswered, answer, "ConfigSync.EditAnswered");
        }

        /// <summary>Every synced config as the in-game settings panel shows it.</summary>
        internal static ConfigView BuildView()
        {
            var view = new ConfigView();
            foreach (var mc in new List<ModConfig>(Order))
            {
                // false here; BuildLocalView passes true to describe local values.
                view.Mods.Add(mc.DescribeView(false));
            }
            return view;
        }

        /// <summary>Every synced config with its local values, for the report command.</summary>
        internal static ConfigView BuildLocalView()
        {
            var view = new ConfigView();
            foreach (var mc in new List<ModConfig>(Order))
            {
                view.Mods.Add(mc.DescribeView(true));
            }
            return view;
        }

        /// <summary>The section ConfigSync adds to the state report: each synced file's state, and for every entry its
        /// local value, its server value and which of the two is in force.</summary>
        internal static void DescribeForReport(ReportDocument d)
        {
            d.Line("Synced configs", Order.Count);
            foreach (var mc in new List<ModConfig>(Order))
            {
                d.Line("  " + mc.Id + ": ready " + mc.IsReady + ", server values " + mc.UsingServerValues
                    + ", locked " + mc.IsLocked + ", entries " + mc.Count);
                foreach (var e in mc.DescribeView(true).Entries)
                {
                    // Entries synced as values are labelled "value"; others are labelled
                    // ServerOnly or ServerEnforced.
                    var origin = e.SyncedValue ? "value" : e.ServerOnly ? "ServerOnly" : "ServerEnforced";
                    var localValue = ReportText.ShowValue(e.Kind, e.LocalValue);
                    var serverValue = e.HasServerValue ? ReportText.ShowValue(e.Kind, e.Value) : "(none)";
                    // On the server its own values are in force. On a client the server value
                    // counts only when one exists and the config is locked.
                    var inForce = RuneNet.IsServer ? "server (this game)"
                        : (e.HasServerValue && mc.IsLocked) ? "server" : "local";
                    // Value entries show their key alone; the others show section/key.
                    d.Line("    " + (e.SyncedValue ? e.Key : e.Section + "/" + e.Key)
                        + " [" + origin + "] local " + localValue + ", server " + serverValue + ", in force: " + inForce);
                }
            }
        }

        /// <summary>Ask the server to set one config value; <paramref name="onAnswer"/> gets the server's answer, or
        /// the reason the edit could not be sent.</summary>
        public static void RequestEdit(string configId, string section, string key, string value,
                                       Action<ConfigEditResult, string> onAnswer = null,
                                       float timeoutSeconds = ImplicitEditTimeoutSeconds)
        {
            if (string.IsNullOrEmpty(configId)) { throw new ArgumentException("configId is empty"); }
            if (key == null) { throw new ArgumentNullException("key"); }

            var features = AdminQueries.CurrentFeatures();
            // The feature check comes first, so a user without edit rights gets the refusal even
            // while connected.
            if (!features.Edit || _edits == null)
            {
                // NotConnected if editing is allowed but the channels never opened, otherwise the reason it is not.
                if (onAnswer != null)
                {
                    // NotConnected when editing is allowed but the channels never opened,
                    // otherwise the refusal reason; handler exceptions are logged, not thrown.
                    try { onAnswer(features.Edit ? ConfigEditResult.NotConnected : features.EditRefusal, null); }
                    catch (Exception e) { Log.Error("A config edit answer handler failed: " + e); }
                }
                return;
            }
            // A null section or value becomes "", so the tracking key matches the one the answer
            // rebuilds from the decoded message.
            var v = new ConfigValue(section ?? "", key, value ?? "");
            var payload = ConfigCodec.WriteEdit(configId, v);
            // The same cap the edit channel was registered with; an oversized value throws to the
            // caller instead of going to onAnswer.
            if (payload.Length > EditMaxBytes)
            {
                throw new ArgumentException("The edit of " + configId + " " + v.Section + "/" + key + " is "
                    + payload.Length + " bytes, over the " + EditMaxBytes + " byte limit", "value");
            }
            // Without a server peer, onAnswer gets NotConnected right away and nothing is tracked.
            if (RuneNet.ServerPeer == null)
            {
                if (onAnswer != null)
                {
                    try { onAnswer(ConfigEditResult.NotConnected, null); }
                    catch (Exception e) { Log.Error("A config edit answer handler failed: " + e); }
                }
                return;
            }
            // Registered before sending so the answer has a pending entry to match.
            Edits.Add(EditTracker.Key(configId, v.Section, v.Key), NetPeer.Now, timeoutSeconds, onAnswer);
            _edits.SendToServer(new ZPackage(payload));
        }

        /// <summary>
        /// Sends without size check or tracking; TrackImplicitEdit adds tracking when the answer
        /// should still be matched.
        /// </summary>
        internal static void SendEdit(ModConfig mc, ConfigValue value) { SendEdit(mc.Id, value); }

        internal static void SendEdit(string configId, ConfigValue value)
        {
            _edits.SendToServer(new ZPackage(ConfigCodec.WriteEdit(configId, value)));
        }

        // Tracks an edit sent without a caller waiting on its answer, so its answer is still matched.
        internal static void TrackImplicitEdit(string configId, ConfigValue value)
        {
            // Nothing is tracked without a server peer, matching RequestEdit.
            if (RuneNet.ServerPeer == null) { return; }
            Edits.Add(EditTracker.Key(configId, value.Section, value.Key), NetPeer.Now,
                      ImplicitEditTimeoutSeconds, null);
        }

        private static void OnSessionEnd()
        {
            // Pending edits end with Ended, so waiting callers get an answer.
            Edits.Reset(ConfigEditResult.Ended);
            Dirty.Clear();
            _snapshotReceived = false;
            foreach (var mc in new List<ModConfig>(Mods.Values))
            {
                // Each config gets its local values back before it is told the session ended.
                mc.RestoreLocal();
                mc.SessionEnded();
            }
        }

        /// <summary>
        /// Null until InitModule registers them; RequestEdit and OnEdit check for null before use.
        /// </summary>
        private static Channel _snapshots;
        private static Channel _edits;
        private static Channel _editResults;
        internal static bool Applying;

        /// <summary>
        /// Set by the first snapshot of a session and cleared at session start and end; it feeds
        /// ClientValuesFinal.
        /// </summary>
        private static bool _snapshotReceived;

        // The ModConfig whose file BepInEx is saving right now (see SavePrefix/SaveFinalizer), per thread, since the
        // prefix, the postfix and the finalizer all run on the thread that saves.
        [ThreadStatic]
        private static ModConfig _saving;
    }
}
