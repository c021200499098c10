/*
 * The guard's start, the plug-in BepInEx loads beside the others. Awake takes over what the
 * preloader patcher left in the AppDomain slots (config snapshot, event queue, dropped count) and
 * indexes the loaded plug-ins. Every Update drains the queued events: errors are attributed to a
 * mod, count against the patch they ran through and may switch it off, loader warnings, the
 * game's lines about missing content and load-time markers are kept. The first Update, when every
 * plug-in has loaded, walks configs, key bindings and Harmony's patches, runs the activity checks
 * and writes activity.txt and the report; later frames note patches that come and go in live.txt
 * and write both again when something new was found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ZensaTo.Shared;

namespace ZensaTo.Guard
{
    [BepInPlugin(Names.Guid, Names.DisplayName, Names.Version)]
    public class GuardPlugin : BaseUnityPlugin
    {
        const int LiveEveryFrames = 300;

        readonly PluginIndex _index = new PluginIndex();
        readonly List<string> _errors = new List<string>();
        readonly List<string> _loader = new List<string>();
        readonly List<Finding> _found = new List<Finding>();
        readonly List<KeyValuePair<long, string>> _loadLines = new List<KeyValuePair<long, string>>();
        readonly Dictionary<string, FirewallDoor> _doors = new Dictionary<string, FirewallDoor>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        Dictionary<string, string> _cfgSnapshot;
        ConcurrentQueue<string[]> _events;
        int[] _dropped;
        Dictionary<int, SeenEntry> _seen;
        RsLogWriter _log;
        List<PatchRecord> _patches;
        HashSet<string> _patchKeys;
        DateTime _session;
        string _bepinex, _here;
        int _frames;
        bool _changed;

        void Awake()
        {
            _session = DateTime.Now;
            _bepinex = Paths.BepInExRootPath;
            _here = Path.Combine(_bepinex, Names.DataFolder);
            Directory.CreateDirectory(_here);
            _log = new RsLogWriter(Path.Combine(_bepinex, Names.LogFile));
            _cfgSnapshot = AppDomain.CurrentDomain.GetData(Names.SlotCfgSnapshot) as Dictionary<string, string> ?? new Dictionary<string, string>();
            _events = AppDomain.CurrentDomain.GetData(Names.SlotEvents) as ConcurrentQueue<string[]> ?? new ConcurrentQueue<string[]>();
            _dropped = AppDomain.CurrentDomain.GetData(Names.SlotDropped) as int[] ?? new int[1];
            string seenPath = Path.Combine(_here, Names.SeenContentFile);
            _seen = AssetRules.ParseSeen(File.Exists(seenPath) ? File.ReadAllText(seenPath) : null);
        }

        void Update()
        {
            if (_patches != null) Drain();
            if (_patches == null)
            {
                // The first frame comes after the chainloader has started every plug-in.
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    string guid = info.Metadata.GUID;
                    _index.AddSource(info.Metadata.Name, guid);
                    if (info.Instance == null) continue;
                    Type type = info.Instance.GetType();
                    _index.AddAssembly(type.Assembly.GetName().Name, guid);
                    if (type.Namespace != null) _index.AddNamespace(type.Namespace, guid);
                }
                _index.SolePatcherOf = target =>
                {
                    var mods = (_patches ?? new List<PatchRecord>()).Where(p => p.Original == target).Select(p => GuidOf(p)).Distinct().ToList();
                    return mods.Count == 1 ? mods[0] : null;
                };
                _patches = PatchWalk.Read();
                _patchKeys = new HashSet<string>(_patches.Select(p => p.Target + "|" + (ModOf(p) ?? p.Owner)));
                Drain();
                _log.Write(RsTags.Mods, Chainloader.PluginInfos.Count + " mods loaded, " + _patches.Count + " patches");
                Write();
                return;
            }
            if (++_frames % LiveEveryFrames == 0) Live();
            if (_changed) Write();
        }

        // ------------------------------------------------------------- events

        void Drain()
        {
            string[] e;
            while (_events.TryDequeue(out e))
            {
                _changed = true;
                switch (e[0])
                {
                    case "E": Error(e[1], e[2]); break;
                    case "W":
                        LoaderEvent ev = LoaderMessages.Parse(e[2]);
                        if (ev != null) _loader.Add(ev.Name + " " + ev.Version + " [" + ev.Guid + "]: " + ev.Outcome + " - " + ev.Reason);
                        break;
                    case "G":
                        GameLine g = AssetRules.ParseGameLine(e[2]);
                        Finding f = g != null ? AssetRules.RemovedLine(g, _seen, ZNet.instance != null && ZNet.instance.IsServer()) : null;
                        if (f != null && _found.All(x => x.Key != f.Key)) _found.Add(f);
                        break;
                    case "L": _loadLines.Add(new KeyValuePair<long, string>(long.Parse(e[1]), e[2])); break;
                }
            }
        }

        void Error(string source, string message)
        {
            string where;
            string guid = _index.Attribute(source, message, out where);
            string mod = NameOf(guid);
            string line = (mod ?? "unknown mod") + ": " + PluginIndex.Summary(message, where);
            _errors.Add(line);
            _log.WriteOnce("err:" + line, RsTags.Error, line);
            if (ActivityRules.IsRoutedRpcClash(message)) _found.Add(ActivityRules.RoutedRpcClash(mod));

            // A patch that keeps failing is switched off.
            string patch = FirewallRules.PatchOf(message);
            if (patch == null || _patches == null) return;
            string original = FirewallRules.OriginalOf(message);
            var candidates = _patches.Where(p => p.TypeName != null).Select(p => new FirewallCandidate
            {
                TypeFullName = p.TypeName, Method = p.MethodName.Substring(p.TypeName.Length + 1), OriginalName = p.Original, Mod = ModOf(p)
            }).ToList();
            var picked = FirewallRules.Pick(candidates, patch, original);
            List<string> mods = FirewallRules.ModsOf(picked);
            if (picked.Count == 0) return;
            FirewallDoor door;
            if (!_doors.TryGetValue(patch, out door)) _doors[patch] = door = new FirewallDoor();
            if (!door.Add(_clock.Elapsed.TotalSeconds)) return;
            if (mods.Count != 1)
            {
                _log.Write(RsTags.Breaker, FirewallRules.UnsureLine(mods, picked[0].OriginalName, door.Errors));
                return;
            }
            var harmony = new Harmony(Names.Guid);
            foreach (MethodBase target in Harmony.GetAllPatchedMethods().ToList())
                foreach (MethodInfo m in PatchWalk.PatchMethodsOf(target).ToList())
                    if (picked.Any(c => m.DeclaringType != null && c.TypeFullName == m.DeclaringType.FullName && c.Method == m.Name))
                        harmony.Unpatch(target, m);
            _log.Write(RsTags.Breaker, FirewallRules.BreakerLine(mods[0], picked[0].OriginalName, door.Errors, door.OpenedByBurst));
        }

        // ------------------------------------------------------------- live changes

        void Live()
        {
            var now = PatchWalk.Read();
            var keys = new HashSet<string>(now.Select(p => p.Target + "|" + (ModOf(p) ?? p.Owner)));
            List<LiveEvent> changes = LiveRules.Cap(LiveRules.Patches(_patchKeys, keys));
            if (changes.Count == 0) return;
            _patches = now;
            _patchKeys = keys;
            string path = Path.Combine(_here, LiveRules.File);
            if (File.Exists(path) && new FileInfo(path).Length > LiveRules.MaxFileBytes) File.Delete(path);
            File.AppendAllLines(path, changes.Select(c => LiveRules.Line(DateTime.Now, c)));
            _changed = true;
        }

        // ------------------------------------------------------------- transcript and report

        void Write()
        {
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
                var plugin = info.Instance as BaseUnityPlugin;
                if (plugin == null || plugin.Config == null) continue;
                ConfigWalk.Result walked = ConfigWalk.Read(plugin.Config, name);
                keys.AddRange(walked.Keys);
                files.Add(new KeyValuePair<string, string>(name, walked.Path));
                string text;
                if (!_cfgSnapshot.TryGetValue((walked.Path ?? "").ToLowerInvariant(), out text) && File.Exists(walked.Path)) text = File.ReadAllText(walked.Path);
                if (text == null) continue;
                int unused;
                settings.AddRange(CfgValues.Lines(Path.GetFileName(walked.Path), CfgText.Parse(text), CfgBinding.Read(plugin.Config), out unused));
            }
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
            ActivityRules.Section(sb, "Settings", settings, "(no problems)");
            ActivityRules.Section(sb, "Errors", _errors.Concat(_dropped[0] > 0 ? new[] { _dropped[0] + " more lines were dropped" } : new string[0]), "(none)");
            ActivityRules.Section(sb, "Loader", _loader, "(none)");
            ActivityRules.Section(sb, "Load times", LoadTimes.Lines(LoadTimes.Compute(_loadLines, Stopwatch.Frequency)), "(none)");
            File.WriteAllText(Path.Combine(_here, Names.ActivityFile), sb.ToString(), new UTF8Encoding(false));
            Report.Write(_bepinex, _session, null);
        }

        string GuidOf(PatchRecord p) { return p.Assembly != null ? _index.GuidOfCode(p.TypeName, p.Assembly) : null; }

        string ModOf(PatchRecord p) { return NameOf(GuidOf(p)); }

        static string NameOf(string guid)
        {
            PluginInfo info;
            return guid != null && Chainloader.PluginInfos.TryGetValue(guid, out info) ? info.Metadata.Name : guid;
        }
    }
}
