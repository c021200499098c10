/*
 * The guard's start, the plug-in BepInEx loads beside the others. Awake takes over what the
 * preloader patcher left in the AppDomain slots (config snapshot, event queue, dropped count) and
 * indexes the loaded plug-ins. Every Update drains the queued events: errors are attributed to a
 * mod, count against the patch they ran through and may switch it off, loader warnings, the
 * game's lines about missing content and load-time markers are kept. The first Update, when every
 * plug-in has loaded, walks configs, key bindings and Harmony's patches, runs the activity checks
 * and writes activity.txt and the report; later frames note patches that come and go in live.txt
 * and write both again when something new was found.
 * The first Update and each live tick also read the content mods added to the world's tables, the
 * synced settings and the handlers added twice to shared events; the tick samples the objects
 * near the player, the inventory and the custom data keys into live.txt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZensaTo.Shared;

namespace ZensaTo.Guard
{
    /// <summary>
    /// The guard's plug-in object. A null _patches is its first-frame flag: Update builds the
    /// plug-in index, reads Harmony's patches and writes the first report only while it is null.
    /// The other fields hold what later frames compare against or add to.
    /// </summary>
    [BepInPlugin(Names.Guid, Names.DisplayName, Names.Version)]
    public class GuardPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Frames between live ticks, counted from the frame after the first one. At 60 frames a
        /// second a tick comes about every five seconds.
        /// </summary>
        const int LiveEveryFrames = 300;

        /// <summary>
        /// Maps names, assemblies and namespaces to plug-in GUIDs. It is filled on the first Update
        /// and used by Error, GuidOf and AddHandlers.
        /// </summary>
        readonly PluginIndex _index = new PluginIndex();
        /// <summary>
        /// These lists only grow. Nothing in this class clears them, so the report lists everything
        /// since start-up.
        /// </summary>
        readonly List<string> _errors = new List<string>();
        readonly List<string> _loader = new List<string>();
        /// <summary>
        /// Findings are compared by Key before most adds, so a repeated finding shows once in the
        /// report.
        /// </summary>
        readonly List<Finding> _found = new List<Finding>();
        readonly List<KeyValuePair<long, string>> _loadLines = new List<KeyValuePair<long, string>>();
        /// <summary>
        /// One door per patch name taken from an error message. It is created at that patch's first
        /// error and kept for the session.
        /// </summary>
        readonly Dictionary<string, FirewallDoor> _doors = new Dictionary<string, FirewallDoor>();
        /// <summary>
        /// Seconds on this clock drive the error doors and the sync patience, not wall time.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        Dictionary<string, string> _cfgSnapshot;
        ConcurrentQueue<string[]> _events;
        /// <summary>
        /// The slot holds a one-element array. Arrays are references, so a later change to element
        /// 0 by whoever stored it shows up here and in the report's Errors section.
        /// </summary>
        int[] _dropped;
        /// <summary>
        /// Content seen in earlier sessions, read from the seen file. RemovedLine checks game lines
        /// against it, and MergeSeen updates it before the file is rewritten.
        /// </summary>
        Dictionary<int, SeenEntry> _seen;
        RsLogWriter _log;
        /// <summary>
        /// Set on the first Update and replaced by Live when Harmony's patch set changes.
        /// Unpatching in Error leaves the removed patches in this list until the next live tick
        /// reads the patches again.
        /// </summary>
        List<PatchRecord> _patches;
        /// <summary>
        /// The "method|mod" keys of _patches, kept in step with it so Live can diff the next walk.
        /// </summary>
        HashSet<string> _patchKeys;
        DateTime _session;
        string _bepinex, _here;
        /// <summary>
        /// Counts only the frames after the first one.
        /// </summary>
        int _frames;
        /// <summary>
        /// Set by every drained event and every new finding, and cleared at the start of Write.
        /// Update writes again whenever it is set.
        /// </summary>
        bool _changed;

        /// <summary>
        /// Every reflection read of Obladex goes through ObladexType with this key. When that
        /// plug-in is absent, Assets, Sync and Handlers quietly skip its part.
        /// </summary>
        const string ObladexGuid = "dalsalix.obladex";
        /// <summary>
        /// Seconds, compared in SyncLine with the time since the synced configs first became
        /// visible.
        /// </summary>
        const double SyncPatience = 60;
        /// <summary>
        /// Each is replaced whole when its data changes, never appended, so the report shows only
        /// the latest state.
        /// </summary>
        List<string> _assetLines = new List<string>(), _syncLines = new List<string>();
        /// <summary>
        /// Object name to owning mod name, filled by Assets. Entries are only overwritten, never
        /// removed. Samples and the item diff use it to tag names.
        /// </summary>
        readonly Dictionary<string, string> _contentMods = new Dictionary<string, string>();
        /// <summary>
        /// The previous sample. A null _objects means there is no baseline, so the next sample is
        /// stored without producing events.
        /// </summary>
        Dictionary<string, LiveObject> _objects;
        Dictionary<string, int> _items;
        Dictionary<string, string> _data;
        UnityEngine.Vector3 _at;
        /// <summary>
        /// A signature such as "400/300/80/2000" built from the item, recipe, status-effect and
        /// prefab counts. Assets reruns only when it differs, so only these four counts are
        /// compared.
        /// </summary>
        string _tables;
        /// <summary>
        /// -1 while no synced configs are visible. Otherwise it holds the clock time when they
        /// first appeared.
        /// </summary>
        double _worldSince = -1;
        /// <summary>
        /// Filled once and never reset. When Obladex is missing it becomes an empty list, not null,
        /// so the lookup is not retried.
        /// </summary>
        List<KeyValuePair<string, FieldInfo>> _obladexEvents;

        /// <summary>
        /// Runs before any Update. It fixes the folders, opens the log and takes over the
        /// preloader's slots.
        /// </summary>
        void Awake()
        {
            _session = DateTime.Now;
            _bepinex = Paths.BepInExRootPath;
            _here = Path.Combine(_bepinex, Names.DataFolder);
            Directory.CreateDirectory(_here);
            _log = new RsLogWriter(Path.Combine(_bepinex, Names.LogFile));
            // A missing slot or one of another type yields a fresh empty object, so later code
            // never has to check these fields for null.
            _cfgSnapshot = AppDomain.CurrentDomain.GetData(Names.SlotCfgSnapshot) as Dictionary<string, string> ?? new Dictionary<string, string>();
            _events = AppDomain.CurrentDomain.GetData(Names.SlotEvents) as ConcurrentQueue<string[]> ?? new ConcurrentQueue<string[]>();
            _dropped = AppDomain.CurrentDomain.GetData(Names.SlotDropped) as int[] ?? new int[1];
            string seenPath = Path.Combine(_here, Names.SeenContentFile);
            // ParseSeen receives null when no seen file exists yet.
            _seen = AssetRules.ParseSeen(File.Exists(seenPath) ? File.ReadAllText(seenPath) : null);
        }

        /// <summary>
        /// Later frames drain events before the tick. On the first frame draining waits until the
        /// patches are read, so errors can already be matched against them.
        /// </summary>
        void Update()
        {
            if (_patches != null) Drain();
            if (_patches == null)
            {
                // The first frame comes after the chainloader has started every plug-in.
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    // Every plug-in registers its display name. Only those with a live instance
                    // also register their assembly and namespace.
                    string guid = info.Metadata.GUID;
                    _index.AddSource(info.Metadata.Name, guid);
                    if (info.Instance == null) continue;
                    Type type = info.Instance.GetType();
                    _index.AddAssembly(type.Assembly.GetName().Name, guid);
                    if (type.Namespace != null) _index.AddNamespace(type.Namespace, guid);
                }
                // Reads _patches when called, so it follows the list Live replaces. It returns a
                // GUID only when exactly one distinct GUID patches the target. Two patches by one
                // mod give that mod; patches by two mods give null. A patch mapping to no plug-in
                // counts as a separate null entry.
                _index.SolePatcherOf = target =>
                {
                    var mods = (_patches ?? new List<PatchRecord>()).Where(p => p.Original == target).Select(p => GuidOf(p)).Distinct().ToList();
                    return mods.Count == 1 ? mods[0] : null;
                };
                _patches = PatchWalk.Read();
                _patchKeys = PatchKeys(_patches);
                // The queue has gathered events since start-up; they are handled only now, with
                // the patch list in place.
                Drain();
                _log.Write(RsTags.Mods, Chainloader.PluginInfos.Count + " mods loaded, " + _patches.Count + " patches");
                Joined();
                // The first frame ends here, so it neither counts toward _frames nor runs a live
                // tick.
                Write();
                return;
            }
            // The tick runs on every LiveEveryFrames-th later frame: patch changes, then samples,
            // then content, sync and handlers.
            if (++_frames % LiveEveryFrames == 0) { Live(); Samples(); Joined(); }
            // Anything that set _changed during this frame, a drained event or a tick result,
            // leads to one rewrite.
            if (_changed) Write();
        }

        // ------------------------------------------------------------- events

        void Drain()
        {
            string[] e;
            // Each event is a string array: element 0 is a tag, and the rest depend on the tag.
            // Any dequeued event marks the report changed, even one that yields nothing. Unknown
            // tags are dropped.
            while (_events.TryDequeue(out e))
            {
                _changed = true;
                switch (e[0])
                {
                    case "E": Error(e[1], e[2]); break;
                    case "W":
                        // Loader warnings that LoaderMessages cannot parse are discarded.
                        LoaderEvent ev = LoaderMessages.Parse(e[2]);
                        if (ev != null) _loader.Add(ev.Name + " " + ev.Version + " [" + ev.Guid + "]: " + ev.Outcome + " - " + ev.Reason);
                        break;
                    case "G":
                        GameLine g = AssetRules.ParseGameLine(e[2]);
                        // When ZNet has no instance, the line is judged as on a machine that does
                        // not host.
                        Finding f = g != null ? AssetRules.RemovedLine(g, _seen, ZNet.instance != null && ZNet.instance.IsServer()) : null;
                        if (f != null && _found.All(x => x.Key != f.Key)) _found.Add(f);
                        break;
                    // Element 1 is parsed as a long and later read by LoadTimes.Compute together
                    // with Stopwatch.Frequency.
                    case "L": _loadLines.Add(new KeyValuePair<long, string>(long.Parse(e[1]), e[2])); break;
                }
            }
        }

        /// <summary>
        /// Attributes an error to a mod, records it and may remove a patch that keeps failing.
        /// </summary>
        void Error(string source, string message)
        {
            string where;
            string guid = _index.Attribute(source, message, out where);
            // NameOf returns an unknown GUID as it is, and null stays null, which becomes "unknown
            // mod".
            string mod = NameOf(guid);
            string line = (mod ?? "unknown mod") + ": " + PluginIndex.Summary(message, where);
            _errors.Add(line);
            // The log gets a given line once, but _errors gets each occurrence.
            _log.WriteOnce("err:" + line, RsTags.Error, line);
            if (ActivityRules.IsRoutedRpcClash(message)) _found.Add(ActivityRules.RoutedRpcClash(mod));

            // A patch that keeps failing is switched off.
            string patch = FirewallRules.PatchOf(message);
            // Only errors that name a patch, and only once the patch list exists, can trip a door.
            if (patch == null || _patches == null) return;
            string original = FirewallRules.OriginalOf(message);
            // Each patch with a type name becomes a candidate. Method is what follows "TypeName."
            // in MethodName: a TypeName of "A.B" and a MethodName of "A.B.Prefix" give "Prefix".
            // MethodName must start with the type name and a dot.
            var candidates = _patches.Where(p => p.TypeName != null).Select(p => new FirewallCandidate
            {
                TypeFullName = p.TypeName, Method = p.MethodName.Substring(p.TypeName.Length + 1), OriginalName = p.Original, Mod = ModOf(p)
            }).ToList();
            var picked = FirewallRules.Pick(candidates, patch, original);
            List<string> mods = FirewallRules.ModsOf(picked);
            // No candidate matched the message, so there is nothing to count.
            if (picked.Count == 0) return;
            FirewallDoor door;
            if (!_doors.TryGetValue(patch, out door)) _doors[patch] = door = new FirewallDoor();
            // Acting waits until door.Add returns true for this error's time. Until then the error
            // is only counted.
            if (!door.Add(_clock.Elapsed.TotalSeconds)) return;
            // When the picked patches belong to no mod or to more than one, the guard only logs
            // and removes nothing.
            if (mods.Count != 1)
            {
                _log.Write(RsTags.Breaker, FirewallRules.UnsureLine(mods, picked[0].OriginalName, door.Errors));
                return;
            }
            // Unpatch with a given patch method removes that method wherever it sits, whichever
            // Harmony id added it.
            var harmony = new Harmony(Names.Guid);
            // The lists are copied first because unpatching changes what Harmony enumerates.
            foreach (MethodBase target in Harmony.GetAllPatchedMethods().ToList())
                foreach (MethodInfo m in PatchWalk.PatchMethodsOf(target).ToList())
                    if (picked.Any(c => m.DeclaringType != null && c.TypeFullName == m.DeclaringType.FullName && c.Method == m.Name))
                        harmony.Unpatch(target, m);
            _log.Write(RsTags.Breaker, FirewallRules.BreakerLine(mods[0], picked[0].OriginalName, door.Errors, door.OpenedByBurst));
        }

        // ------------------------------------------------------------- live changes

        void Live()
        {
            // Rereads the patches and compares the key sets. With no change, the old list and keys
            // stay as they are.
            var now = PatchWalk.Read();
            var keys = PatchKeys(now);
            List<LiveEvent> changes = LiveRules.Cap(LiveRules.Patches(_patchKeys, keys));
            if (changes.Count == 0) return;
            _patches = now;
            _patchKeys = keys;
            AppendLive(changes);
            _changed = true;
        }

        // The "method|mod" pairs LiveRules.Patches compares, built the same way at start and on each tick.
        HashSet<string> PatchKeys(List<PatchRecord> patches)
        {
            // Two patches by the same mod on the same method make one key, so a second such patch
            // shows no change. When no mod matches, the Harmony owner id stands in.
            return new HashSet<string>(patches.Select(p => p.Target + "|" + (ModOf(p) ?? p.Owner)));
        }

        // Appends events to live.txt, starting it afresh once it has grown past its limit.
        void AppendLive(IEnumerable<LiveEvent> events)
        {
            string path = Path.Combine(_here, LiveRules.File);
            // The size check comes before appending, so the file can grow past MaxFileBytes by one
            // batch before it is started afresh.
            if (File.Exists(path) && new FileInfo(path).Length > LiveRules.MaxFileBytes) File.Delete(path);
            File.AppendAllLines(path, events.Select(e => LiveRules.Line(DateTime.Now, e)));
        }

        // ------------------------------------------------------------- content, samples, synced settings, handlers

        void Joined()
        {
            // The first frame and every live tick run all three in this order.
            Assets();
            Sync();
            Handlers();
        }

        // Once the world's tables are filled, and again when they change: what the game's own list lacks
        // is owned by registry and bundle, checked, summed up and merged into the seen file.
        void Assets()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            // Returns before touching _tables when the tables are not filled yet, so the next call
            // tries again.
            if (db == null || scene == null || db.m_items.Count == 0) return;
            string tables = db.m_items.Count + "/" + db.m_recipes.Count + "/" + db.m_StatusEffects.Count + "/" + scene.m_prefabs.Count;
            if (tables == _tables) return;
            _tables = tables;
            Assembly own = typeof(GuardPlugin).Assembly;
            bool exact;
            // Picks an embedded list of the game's own content for the running game version. exact
            // is false when no list matches that version, and list may be null.
            string list = AssetRules.PickVanilla(own.GetManifestResourceNames(), global::Version.CurrentVersion.ToString(), out exact);
            HashSet<string> vanilla;
            // A null stream is allowed in using, so a missing list gives ParseVanilla null text.
            using (Stream s = list != null ? own.GetManifestResourceStream(list) : null)
                vanilla = AssetRules.ParseVanilla(s != null ? new StreamReader(s).ReadToEnd() : null);

            // Items also present as scene prefabs are kept once.
            var objects = db.m_items.Concat(scene.m_prefabs).Where(o => o != null).Distinct().ToList();
            var added = new List<ContentEntry>();
            foreach (UnityEngine.GameObject go in objects)
            {
                ItemDrop drop = go.GetComponent<ItemDrop>();
                Piece piece = go.GetComponent<Piece>();
                // Kind is item when the object is in the item table, else piece when it has a
                // Piece, else prefab.
                var e = new ContentEntry { Kind = db.m_items.Contains(go) ? "item" : piece != null ? "piece" : "prefab", Name = go.name, Hash = go.name.GetStableHashCode() };
                string token = drop != null ? drop.m_itemData.m_shared.m_name : piece != null ? piece.m_name : null;
                // && binds before ||, so each test applies only to objects that have the matching
                // component.
                if (drop != null && drop.m_itemData.GetIcon() == null || piece != null && piece.m_icon == null) e.Problems.Add("no icon");
                if (AssetRules.Untranslated(token, Localization.instance.Localize(token))) e.Problems.Add("untranslated");
                added.Add(e);
            }
            foreach (Recipe r in db.m_recipes.Where(r => r != null))
            {
                var e = new ContentEntry { Kind = "recipe", Name = r.name };
                if (r.m_item == null) e.Problems.Add("makes nothing");
                if (r.m_resources.Any(q => q == null || q.m_resItem == null)) e.Problems.Add("missing ingredient");
                added.Add(e);
            }
            added.AddRange(db.m_StatusEffects.Where(x => x != null).Select(x => new ContentEntry { Kind = "effect", Name = x.name }));
            // Whatever the game's own list names is removed, leaving only added content.
            added.RemoveAll(e => vanilla.Contains(AssetRules.VanillaKey(e.Kind, e.Name)));

            // Registry ownership is applied first, then bundle asset stems. Bundles fills stems as
            // a side effect.
            AssetRules.OwnByRegistry(added, RegistryOwners());
            var stems = new List<KeyValuePair<string, string>>();
            List<BundleEntry> bundles = Bundles(stems);
            AssetRules.OwnByBundles(added, stems);
            foreach (ContentEntry e in added.Where(e => e.Mod != null)) _contentMods[e.Name] = e.Mod;

            List<Finding> info;
            List<Finding> problems = AssetRules.ProblemLines(added, out info);
            string summary = AssetRules.OwnerSummary(added, 10);
            var lines = new List<string>();
            // Notes in the report when the game's own list did not match the running version.
            if (!exact) lines.Add("(the game's own content is taken from " + (list ?? "no list") + ")");
            if (summary.Length > 0) lines.Add(summary);
            // Entries no registry or bundle claimed are only counted by kind.
            if (added.Any(e => e.Mod == null)) lines.Add(AssetRules.OwnerText(null) + ": " + string.Join(", ", AssetRules.KindCounts(added.Where(e => e.Mod == null)).ToArray()));
            lines.AddRange(bundles.Where(b => !b.Game).Select(b => "bundle " + b.Name + ": " + b.Mod + " (" + b.Source + (b.Size > 0 ? ", " + AssetRules.Size(b.Size) : "") + ")"));
            var found = problems.Concat(info).Select(f => f.Text).ToList();
            // Object names used more than once.
            found.AddRange(AssetRules.DuplicateNames(objects.Select(o => o.name)).Select(n => "more than one object is named " + n + ": the game keeps one of them"));
            var modItems = new HashSet<string>(added.Where(e => e.Kind == "item").Select(e => e.Name));
            // The display-name token of each item, checked against the mod items by SharedTokens.
            var tokens = db.m_items.Where(o => o != null && o.GetComponent<ItemDrop>() != null)
                .Select(o => new KeyValuePair<string, string>(o.name, o.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            found.AddRange(AssetRules.SharedTokens(tokens, modItems).Select(t => "items shown under one name (" + t.Key + "): " + string.Join(", ", t.Value.ToArray())));
            lines.AddRange(found);
            _assetLines = lines;
            // Logged once per distinct summary, so an unchanged summary is not logged again on
            // later reruns.
            _log.WriteOnce("assets:" + summary, RsTags.Assets, "Content added by mods: " + (summary.Length > 0 ? summary : "none") + (found.Count > 0 ? "; " + found.Count + " to check" : ""));
            foreach (string f in found) _log.WriteOnce("assets:" + f, RsTags.Assets, f);

            // The seen file is rewritten only when MergeSeen reports a change. The date has the
            // form yyyy-MM-dd, and the file has no byte-order mark.
            if (AssetRules.MergeSeen(_seen, added, VersionOf, DateTime.Now.ToString("yyyy-MM-dd")))
                File.WriteAllText(Path.Combine(_here, Names.SeenContentFile), AssetRules.FormatSeen(_seen.Values), new UTF8Encoding(false));
            // Set on every rerun, even when nothing new was found.
            _changed = true;
        }

        // What each mod registered with Obladex, read through its public API.
        IEnumerable<KeyValuePair<string, string>> RegistryOwners()
        {
            // The iterator is lazy: the reflection runs only while OwnByRegistry enumerates it.
            // Entries is a static property, and Name and Owner are public fields read from each
            // entry. Owner is turned into a mod name.
            Type module = ObladexType("Obladex.Content.ContentModule");
            var entries = module != null ? module.GetProperty("Entries").GetValue(null, null) as System.Collections.IEnumerable : null;
            if (entries == null) yield break;
            foreach (object e in entries)
                yield return new KeyValuePair<string, string>(e.GetType().GetField("Name").GetValue(e) as string, NameOf(e.GetType().GetField("Owner").GetValue(e) as string));
        }

        // The loaded asset bundles, each owned by a file in a mod's own folder or a mod's embedded resource.
        List<BundleEntry> Bundles(List<KeyValuePair<string, string>> stems)
        {
            // The returned list describes the bundles; stems receives each asset stem with its
            // owning mod.
            var bundles = new List<BundleEntry>();
            var loaded = UnityEngine.AssetBundle.GetAllLoadedAssetBundles().ToList();
            // With no bundles loaded, stems stays empty.
            if (loaded.Count == 0) return bundles;
            var files = new Dictionary<string, string>();
            var paths = new Dictionary<string, string>();
            var resources = new List<KeyValuePair<string, string>>();
            string root = Path.GetFullPath(Path.Combine(_bepinex, "plugins"));
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            {
                string mod = info.Metadata.Name, dir = Path.GetDirectoryName(info.Location ?? "");
                // Embedded resources count even for plug-ins whose folder is skipped below.
                resources.AddRange(info.Instance.GetType().Assembly.GetManifestResourceNames().Select(r => new KeyValuePair<string, string>(r, mod)));
                // Files in the plugins root itself are not claimed by any mod; only a plug-in's
                // own folder and its subfolders are.
                if (!Directory.Exists(dir) || Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) == root.TrimEnd(Path.DirectorySeparatorChar)) continue;
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string key = Path.GetFileName(f).ToLowerInvariant();
                    // File names are compared in lower case, and the first plug-in to list a name
                    // keeps it.
                    if (!files.ContainsKey(key)) { files[key] = mod; paths[key] = f; }
                }
            }
            foreach (UnityEngine.AssetBundle b in loaded)
            {
                string source, path;
                string mod = AssetRules.BundleOwner(b.name, files, resources, out source);
                bundles.Add(new BundleEntry
                {
                    Name = b.name, Mod = mod, Source = source, Game = mod == null,
                    Size = source == "file" && paths.TryGetValue(b.name.ToLowerInvariant(), out path) ? new FileInfo(path).Length : 0
                });
                // Only bundles with an owning mod add stems.
                if (mod != null) stems.AddRange(b.GetAllAssetNames().Select(a => new KeyValuePair<string, string>(AssetRules.AssetStem(a), mod)));
            }
            return bundles;
        }

        // Each live tick also samples the objects near the player, the inventory counts and the
        // player's custom data keys, and appends what changed to live.txt.
        void Samples()
        {
            // Only differences from the previous sample are appended to live.txt.
            Player player = Player.m_localPlayer;
            // Without a player the baseline is dropped, so the first sample after the player
            // returns produces no events.
            if (player == null) { _objects = null; return; }
            UnityEngine.Vector3 at = player.transform.position;
            long me = ZDOMan.GetSessionID();
            var objects = new Dictionary<string, LiveObject>();
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                ZDO zdo = view.GetZDO();
                UnityEngine.Vector3 pos = view.transform.position;
                // Skips objects without network data, the player's own object and objects farther
                // than RemovedWithin, measured on x and z only.
                if (zdo == null || view.gameObject == player.gameObject || LiveRules.Distance(pos.x, pos.z, at.x, at.z) > LiveRules.RemovedWithin) continue;
                // Prefers the prefab named by the object's network data and falls back to the
                // scene object's name.
                UnityEngine.GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                string name = prefab != null ? prefab.name : view.gameObject.name, mod;
                _contentMods.TryGetValue(name, out mod);
                objects[zdo.m_uid.ToString()] = new LiveObject
                {
                    Name = name, Mod = mod, Owner = zdo.GetOwner(), X = pos.x, Z = pos.z, CreatedHere = zdo.m_uid.UserID == me,
                    Kind = view.GetComponent<Piece>() != null ? "piece" : view.GetComponent<ItemDrop>() != null ? "item" : "prefab"
                };
            }
            var items = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Stacks are summed per name: stacks of 20 and 30 of one item record 50.
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                int count;
                items.TryGetValue(name, out count);
                items[name] = count + item.m_stack;
            }
            // A copy, so later changes to the player's dictionary leave the baseline as it was.
            var data = new Dictionary<string, string>(player.m_customData);
            if (_objects != null)
            {
                // The distance walked since the last sample goes to LiveRules.Objects with both
                // object sets.
                float moved = LiveRules.Distance(at.x, at.z, _at.x, _at.z);
                Func<string, string> modOf = n => { string m; return _contentMods.TryGetValue(n, out m) ? m : null; };
                var events = LiveRules.Objects(_objects, objects, at.x, at.z, moved, me).Concat(LiveRules.Items(_items, items, modOf)).Concat(LiveRules.Data(_data, data)).ToList();
                if (events.Count > 0) AppendLive(events);
            }
            // Stored even when no events were written, so the next tick diffs against this sample.
            _objects = objects;
            _items = items;
            _data = data;
            _at = at;
        }

        // Where the synced settings of the running Obladex come from, and whether this PC hosts.
        void Sync()
        {
            // Needs Obladex loaded and a ZNet instance. Otherwise the world timer resets.
            Type sync = ObladexType("Obladex.Sync.ConfigSync");
            var configs = sync != null && ZNet.instance != null ? sync.GetProperty("Configs").GetValue(null, null) as System.Collections.IEnumerable : null;
            if (configs == null) { _worldSince = -1; return; }
            if (_worldSince < 0) _worldSince = _clock.Elapsed.TotalSeconds;
            var rows = new List<SyncRow>();
            foreach (object c in configs)
            {
                Type t = c.GetType();
                // Reads a bool property by name on the config object.
                Func<string, bool> flag = n => (bool)t.GetProperty(n).GetValue(c, null);
                rows.Add(new SyncRow { Mod = NameOf(t.GetField("Id").GetValue(c) as string), Ready = flag("IsReady"), ServerValues = flag("UsingServerValues"), Locked = flag("IsLocked") });
            }
            bool host = ZNet.instance.IsServer();
            // SyncLine gets the seconds since configs first appeared and SyncPatience. A null line
            // means no sync lines at all.
            string line = ActivityRules.SyncLine(rows, host, _clock.Elapsed.TotalSeconds - _worldSince, SyncPatience);
            var lines = line == null ? new List<string>() : new[] { line }.Concat(rows.Select(r => r.Mod + ": " + ActivityRules.SyncState(r, host))).ToList();
            // An unchanged list neither logs nor marks the report changed.
            if (lines.SequenceEqual(_syncLines)) return;
            _syncLines = lines;
            if (line != null) _log.Write(RsTags.Sync, line);
            _changed = true;
        }

        // The handler lists of the events the plug-ins share: each plug-in's config SettingChanged and
        // Obladex's public static events.
        void Handlers()
        {
            var handlers = new List<HandlerRecord>();
            // The non-public instance field behind ConfigFile's SettingChanged event. When it is
            // not found, config handlers are skipped.
            FieldInfo changed = typeof(ConfigFile).GetField("SettingChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                var plugin = info.Instance;
                if (plugin != null && plugin.Config != null && changed != null)
                    AddHandlers(handlers, Path.GetFileName(plugin.Config.ConfigFilePath) + " SettingChanged", changed.GetValue(plugin.Config) as Delegate);
            }
            if (_obladexEvents == null)
            {
                // Obladex's public static events and the fields behind them, found once.
                Type any = ObladexType("Obladex.Session");
                // Every public static event of Obladex's exported types, paired with a non-public
                // static field of the same name. Events without such a field are dropped.
                _obladexEvents = (any != null ? any.Assembly.GetExportedTypes() : new Type[0])
                    .SelectMany(t => t.GetEvents(BindingFlags.Public | BindingFlags.Static).Select(ev => new KeyValuePair<string, FieldInfo>(t.Name + "." + ev.Name, t.GetField(ev.Name, BindingFlags.NonPublic | BindingFlags.Static))))
                    .Where(e => e.Value != null).ToList();
            }
            foreach (var e in _obladexEvents) AddHandlers(handlers, e.Key, e.Value.GetValue(null) as Delegate);
            // Only findings with a new Key are added and logged.
            foreach (Finding f in ActivityRules.HandlerDoubles(handlers).Where(f => _found.All(x => x.Key != f.Key)))
            {
                _found.Add(f);
                _log.Write(RsTags.Double, f.Text);
                _changed = true;
            }
        }

        /// <summary>
        /// Adds one record for each delegate in the invocation list. MethodId joins the module
        /// version id and metadata token. TargetId is the target's identity hash, 0 for a static
        /// method. Mod is the plug-in whose main type declares the method, else the index's guess.
        /// </summary>
        void AddHandlers(List<HandlerRecord> list, string ev, Delegate handlers)
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                MethodInfo m = d.Method;
                Type t = m.DeclaringType;
                PluginInfo own = t == null ? null : Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Instance != null && i.Instance.GetType() == t);
                list.Add(new HandlerRecord
                {
                    Event = ev, MethodId = m.Module.ModuleVersionId + ":" + m.MetadataToken, MethodName = PatchWalk.Describe(m),
                    TargetId = d.Target == null ? 0 : RuntimeHelpers.GetHashCode(d.Target),
                    Mod = own != null ? own.Metadata.Name : NameOf(t != null ? _index.GuidOfCode(t.FullName, t.Assembly.GetName().Name) : null)
                });
            }
        }

        /// <summary>
        /// Null when Obladex is not loaded, has no instance, or lacks the type.
        /// </summary>
        static Type ObladexType(string name)
        {
            PluginInfo info;
            return Chainloader.PluginInfos.TryGetValue(ObladexGuid, out info) && info.Instance != null ? info.Instance.GetType().Assembly.GetType(name) : null;
        }

        /// <summary>
        /// The first plug-in with that display name gives the version; null when there is none.
        /// </summary>
        static string VersionOf(string mod)
        {
            PluginInfo info = Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Metadata.Name == mod);
            return info != null ? info.Metadata.Version.ToString() : null;
        }

        // ------------------------------------------------------------- transcript and report

        void Write()
        {
            // Cleared first, so anything that sets it during the write leads to another write next
            // frame.
            _changed = false;
            var keys = new List<KeySetting>();
            var files = new List<KeyValuePair<string, string>>();
            var settings = new List<string>();
            var plugins = new List<PluginFile>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string name = info.Metadata.Name;
                plugins.Add(new PluginFile
                {
                    Guid = info.Metadata.GUID, Name = name, Location = info.Location,
                    TypeName = info.Instance != null ? info.Instance.GetType().FullName : null,
                    Length = File.Exists(info.Location) ? new FileInfo(info.Location).Length : 0
                });
                var plugin = info.Instance;
                if (plugin == null || plugin.Config == null) continue;
                ConfigWalk.Result walked = ConfigWalk.Read(plugin.Config, name);
                keys.AddRange(walked.Keys);
                files.Add(new KeyValuePair<string, string>(name, walked.Path));
                string text;
                // The preloader's snapshot, keyed by the lower-cased path, comes before the file
                // on disk. The file is read only when the snapshot lacks the path.
                if (!_cfgSnapshot.TryGetValue((walked.Path ?? "").ToLowerInvariant(), out text) && File.Exists(walked.Path)) text = File.ReadAllText(walked.Path);
                if (text == null) continue;
                int unused;
                settings.AddRange(CfgValues.Lines(Path.GetFileName(walked.Path), CfgText.Parse(text), CfgBinding.Read(plugin.Config), out unused));
            }
            // Only the plug-ins HashCandidates returns are hashed, with SHA-256 in base64.
            foreach (PluginFile p in ActivityRules.HashCandidates(plugins))
                using (var sha = SHA256.Create()) p.Hash = Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(p.Location)));

            Dictionary<string, int> totals;
            var findings = ActivityRules.DuplicatePatches(_patches, ModOf).Concat(ActivityRules.KeyClashes(keys))
                .Concat(ActivityRules.SharedSettingsFiles(files)).Concat(ActivityRules.SameModTwice(plugins)).Concat(_found)
                .Select(f => f.Text).Concat(ActivityRules.SharedTargets(_patches, ModOf)).Concat(ActivityRules.OrderRequestsWithoutEffect(_patches, ModOf));
            var sb = new StringBuilder();
            ActivityRules.Section(sb, "Loaded mods", plugins.Select(p => p.Name + " " + Chainloader.PluginInfos[p.Guid].Metadata.Version + " [" + p.Guid + "]"), "(none)");
            ActivityRules.Section(sb, "Patches", ActivityRules.PatchCounts(_patches, ModOf, out totals).Select(kv => kv.Key + ": " + kv.Value), "(none)");
            ActivityRules.Section(sb, "Patched game methods", _patches.Select(p => p.Target + " <- " + p.Kind + " " + p.MethodName + " (" + (ModOf(p) ?? p.Owner) + ")"), "(none)");
            ActivityRules.Section(sb, "Findings", findings, "(none)");
            ActivityRules.Section(sb, "Content added by mods", _assetLines, "(none)");
            ActivityRules.Section(sb, "Synced settings", _syncLines, "(none)");
            ActivityRules.Section(sb, "Settings", settings, "(no problems)");
            // Adds a line for the dropped count when it is above zero.
            ActivityRules.Section(sb, "Errors", _errors.Concat(_dropped[0] > 0 ? new[] { _dropped[0] + " more lines were dropped" } : new string[0]), "(none)");
            ActivityRules.Section(sb, "Loader", _loader, "(none)");
            ActivityRules.Section(sb, "Load times", LoadTimes.Lines(LoadTimes.Compute(_loadLines, Stopwatch.Frequency)), "(none)");
            // Written whole each time, in UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(_here, Names.ActivityFile), sb.ToString(), new UTF8Encoding(false));
            Report.Write(_bepinex, _session, null);
        }

        /// <summary>
        /// Null when the patch has no assembly. Otherwise the index maps its type and assembly to a
        /// GUID.
        /// </summary>
        string GuidOf(PatchRecord p) { return p.Assembly != null ? _index.GuidOfCode(p.TypeName, p.Assembly) : null; }

        string ModOf(PatchRecord p) { return NameOf(GuidOf(p)); }

        /// <summary>
        /// Returns the display name of a loaded plug-in. An unknown GUID comes back as it is, and
        /// null stays null.
        /// </summary>
        static string NameOf(string guid)
        {
            PluginInfo info;
            return guid != null && Chainloader.PluginInfos.TryGetValue(guid, out info) ? info.Metadata.Name : guid;
        }
    }
}
