/*
 * Turns collected records of patches, hotkeys, settings files, event handlers, plugin files and
 * synced settings into report findings and text lines. Most checks group records by a key built
 * from their fields, often joined with newlines, skip groups with fewer than two entries or mods,
 * and emit one sorted line or Finding for each remaining group. The patch checks take a modOf
 * callback that maps a record to a mod name and fall back to the record's assembly when it returns
 * null. Findings carry a key prefixed by the check that made it, and Section writes any list of
 * lines under a titled heading. The methods share no mutable state, so they can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZensaTo.Shared
{
    internal static class ActivityRules
    {
        /// <summary>
        /// Matching against these roots is ordinal and case-sensitive. "HarmonyLib" needs its own
        /// entry: it starts with "Harmony", but the next character is 'L', not a dot.
        /// </summary>
        private static readonly string[] LibraryRoots = new[]
        {
            "Obladex", "Jotunn", "ServerSync", "BepInEx", "HarmonyLib", "Harmony", "0Harmony", "MonoMod", "Mono.Cecil", "ZensaTo"
        };

        // A name belongs to a library if it is exactly the library's root name, or begins
        // with that root followed by a dot.
        public static bool IsLibrary(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string root in LibraryRoots)
            {
                // An equal-length name can only match exactly, and any other name is tested for
                // the root plus a dot. A shorter name fails StartsWith first, so name[root.Length]
                // is only read when it exists. Example: "BepInEx.Core" matches root "BepInEx", but
                // "BepInExtras" does not.
                if (name.Length == root.Length)
                {
                    if (string.Equals(name, root, StringComparison.Ordinal)) return true;
                }
                else if (name.StartsWith(root, StringComparison.Ordinal) && name[root.Length] == '.') return true;
            }
            return false;
        }

        // The same mod applying the same patch method to the same game method more than once.
        public static List<Finding> DuplicatePatches(IEnumerable<PatchRecord> patches, Func<PatchRecord, string> modOf)
        {
            // Maps each mod to the first record of every duplicated group it owns, so a mod gets a
            // single finding however many duplicates it has.
            var applied = new Dictionary<string, List<PatchRecord>>(StringComparer.Ordinal);
            // How often the first named group's patch was registered.
            var times = new Dictionary<string, int>(StringComparer.Ordinal);
            // Target, kind and patch method id together form the key. A group of two or more
            // therefore means one patch method on one target, with one kind, registered
            // repeatedly.
            foreach (var group in patches.Where(p => p.Assembly != null)
                                         .GroupBy(p => p.TargetKey + "\n" + p.Kind + "\n" + p.MethodId))
            {
                if (group.Count() < 2) continue;
                var first = group.First();
                // The mod is taken from the group's first record only.
                string mod = modOf(first) ?? first.Assembly;
                List<PatchRecord> where;
                if (!applied.TryGetValue(mod, out where)) { applied[mod] = where = new List<PatchRecord>(); times[mod] = group.Count(); }
                where.Add(first);
            }
            var findings = new List<Finding>();
            // Sorted by mod name, ignoring case, so the report order does not depend on dictionary
            // order.
            foreach (var mod in applied.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                var many = new[] { mod.Value[0] };
                // Only the first duplicated target is named; the rest become a count. For example,
                // three duplicated targets end in "(prefix) and 2 more".
                string more = mod.Value.Count > 1 ? " and " + (mod.Value.Count - 1) + " more" : "";
                string count = times[mod.Key] == 2 ? "twice" : times[mod.Key] + " times";
                findings.Add(new Finding
                {
                    Key = "patch:" + mod.Key,
                    Text = "Duplicate registration: " + mod.Key + " applied the same patch " + count + " to " + many[0].Target
                           + " (" + many[0].Kind + ")" + more + " - it runs " + count + " there",
                });
            }
            return findings;
        }

        // Game methods patched by two or more mods: the order of their transpilers and
        // prefixes, and which mods can skip the original code with a bool prefix.
        public static List<string> SharedTargets(IEnumerable<PatchRecord> patches, Func<PatchRecord, string> modOf)
        {
            var lines = new List<string>();
            // Grouped by target alone, so every kind of patch on one method falls into one group;
            // groups are ordered by the first record's display name.
            var groups = patches.Where(p => p.Assembly != null)
                                .GroupBy(p => p.TargetKey)
                                .OrderBy(g => g.First().Target, StringComparer.Ordinal);
            foreach (var group in groups)
            {
                Func<PatchRecord, string> mod = p => modOf(p) ?? p.Assembly;
                var mods = group.Select(mod).Distinct(StringComparer.Ordinal).ToList();
                // A method patched by only one mod is skipped, however many patches it has.
                if (mods.Count < 2) continue;
                string method = group.First().Target;

                // Transpilers are taken in the order PatchOrder.Sort returns, then reduced by
                // OrderedMods to each mod's first appearance. For example, sorted transpilers from
                // A, B, A give "A, then B". A line is written only when two or more mods rewrite
                // the code.
                var transpilers = PatchOrder.Sort(group.Where(p => p.Kind == "transpiler").ToList());
                var tOrder = OrderedMods(transpilers, mod);
                if (tOrder.Count >= 2)
                    lines.Add(method + ": code rewritten by " + string.Join(", then ", tOrder.ToArray())
                              + TieNote(transpilers, mod));

                var cutters = group.Where(p => p.BoolPrefix).Select(mod).Distinct(StringComparer.Ordinal).ToList();
                // The transpiler line has already been added by this point; prefix order and skip
                // lines are reported only where some mod has a bool prefix.
                if (cutters.Count == 0) continue;

                var prefixes = PatchOrder.Sort(group.Where(p => p.Kind == "prefix").ToList());
                var preOrder = OrderedMods(prefixes, mod);
                if (preOrder.Count >= 2)
                    lines.Add(method + ": prefixes run " + string.Join(", then ", preOrder.ToArray()) + TieNote(prefixes, mod));

                foreach (var cutter in cutters.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // cleanedUp is every other mod on the method, sorted ignoring case. cut is the
                    // other mods' transpilers in run order.
                    var cleanedUp = mods.Where(m => m != cutter).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                    var cut = tOrder.Where(m => m != cutter).ToArray();
                    lines.Add(method + ": " + cutter + " can stop the game's own code here"
                              + (cut.Length > 0 ? " (and with it the changes " + string.Join(", ", cut) + " made inside it)" : "")
                              + "; the prefixes and postfixes of " + string.Join(", ", cleanedUp) + " still run");
                }
            }
            return lines;
        }

        private static List<string> OrderedMods(List<PatchRecord> ordered, Func<PatchRecord, string> mod)
        {
            // Keeps each mod at the position of its first patch in the sorted list.
            var order = new List<string>();
            foreach (var p in ordered)
            {
                string m = mod(p);
                if (!order.Contains(m)) order.Add(m);
            }
            return order;
        }

        // Two neighbouring patches of different mods at the same priority, with neither
        // naming the other in before/after, run in the order they were added.
        private static string TieNote(List<PatchRecord> ordered, Func<PatchRecord, string> mod)
        {
            // Only neighbouring pairs in the sorted list are compared, and the first tie found
            // returns at once, so a list gets at most one note. Neighbours from the same mod are
            // skipped because their order involves no other mod.
            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                var a = ordered[i];
                var b = ordered[i + 1];
                if (mod(a) == mod(b)) continue;
                if (a.Priority != b.Priority) continue;
                // The pair counts as explicitly ordered if either patch's Before or After contains
                // the other patch's Owner.
                bool named = Names(a.Before, b.Owner) || Names(a.After, b.Owner) ||
                             Names(b.Before, a.Owner) || Names(b.After, a.Owner);
                if (named) continue;
                return " (" + mod(a) + " and " + mod(b) + " have the same priority, so the one whose patch was"
                       + " added first runs first; that follows load order)";
            }
            return "";
        }

        private static bool Names(string[] ids, string owner)
        {
            // A null id list or a null owner yields false, so patches without ids never count as
            // naming each other.
            return ids != null && owner != null && Array.IndexOf(ids, owner) >= 0;
        }

        // A before/after naming a Harmony ID that has no patch of the same kind on the same
        // method orders nothing.
        public static List<string> OrderRequestsWithoutEffect(IEnumerable<PatchRecord> patches, Func<PatchRecord, string> modOf)
        {
            // The sorted set drops identical lines and returns the rest in ordinal order.
            var lines = new SortedSet<string>(StringComparer.Ordinal);
            var list = patches.Where(p => p.Assembly != null).ToList();
            // Maps each Harmony owner id to the mod of the first patch seen with it. This lets the
            // message name the installed mod behind an id.
            var installed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in list)
                if (p.Owner != null && !installed.ContainsKey(p.Owner)) installed[p.Owner] = modOf(p) ?? p.Assembly;
            // Grouped by target and kind, because before and after only reach patches of the same
            // kind on the same method.
            foreach (var g in list.GroupBy(p => p.TargetKey + "\n" + p.Kind))
            {
                var hasPatch = new HashSet<string>(g.Select(p => p.Owner ?? ""), StringComparer.Ordinal);
                foreach (var p in g)
                {
                    // These anonymous pairs let one loop cover both Before and After, with Word
                    // used in the text.
                    foreach (var side in new[] { new { Word = "before", Ids = p.Before }, new { Word = "after", Ids = p.After } })
                    {
                        if (side.Ids == null) continue;
                        foreach (var id in side.Ids)
                        {
                            // Empty ids, a patch naming its own owner, and ids that have a patch
                            // in this group are skipped; every other id is reported. Example: a
                            // prefix with After = {"x"}, on a method where x has only a postfix,
                            // gives a line with the "is installed" reason.
                            if (string.IsNullOrEmpty(id) || id == p.Owner || hasPatch.Contains(id)) continue;
                            string modHas;
                            string why = installed.TryGetValue(id, out modHas)
                                ? " (" + modHas + " is installed, but before and after only order patches of the same kind, and it has no "
                                  + p.Kind + " on this method)"
                                : " (no installed mod uses that Harmony ID; that mod is probably not installed)";
                            lines.Add(p.Target + ": " + (modOf(p) ?? p.Assembly) + " asks its " + p.Kind + " to run " + side.Word
                                      + " '" + id + "', which has no " + p.Kind + " there, so the request does nothing" + why);
                        }
                    }
                }
            }
            return lines.ToList();
        }

        // How many patches each mod applied, on how many game methods, by kind.
        public static SortedDictionary<string, string> PatchCounts(IEnumerable<PatchRecord> patches, Func<PatchRecord, string> modOf, out Dictionary<string, int> totals)
        {
            var summary = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            totals = new Dictionary<string, int>(StringComparer.Ordinal);
            // Unlike the other patch checks, records without an assembly are kept here and counted
            // together under one placeholder name.
            foreach (var g in patches.GroupBy(p => p.Assembly != null ? (modOf(p) ?? p.Assembly) : "(patch method not found)"))
            {
                var kinds = g.GroupBy(p => p.Kind).OrderBy(k => KindOrder(k.Key)).Select(k => k.Count() + " " + k.Key).ToArray();
                // points counts distinct targets. Example: two prefixes and a postfix over two
                // methods give "3 patches on 2 game methods (2 prefix, 1 postfix)", and totals
                // gets 3 for that mod.
                int points = g.Select(p => p.TargetKey).Distinct().Count();
                totals[g.Key] = g.Count();
                summary[g.Key] = g.Count() + (g.Count() == 1 ? " patch" : " patches") + " on " + points
                                 + (points == 1 ? " game method" : " game methods") + " (" + string.Join(", ", kinds) + ")";
            }
            return summary;
        }

        private static int KindOrder(string kind)
        {
            switch (kind)
            {
                case "prefix": return 0;
                case "postfix": return 1;
                case "transpiler": return 2;
                case "finalizer": return 3;
                // Unknown kinds sort after the four known ones; OrderBy is stable, so they keep
                // their first-seen order.
                default: return 4;
            }
        }

        // A key combination as text: the modifiers in sorted order, then the main key;
        // null when there is no main key.
        public static string Combo(string mainKey, IEnumerable<string> modifiers)
        {
            // The text "None" counts as no key, both for the main key and for modifiers.
            if (string.IsNullOrEmpty(mainKey) || mainKey == "None") return null;
            // Modifiers are deduplicated and sorted ordinally, so the same keys listed in a
            // different order give the same text. Example: main "F" with modifiers {"RightShift",
            // "LeftControl", "LeftControl"} gives "LeftControl + RightShift + F".
            var parts = (modifiers ?? Enumerable.Empty<string>())
                .Where(m => !string.IsNullOrEmpty(m) && m != "None")
                .Distinct(StringComparer.Ordinal)
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
            parts.Add(mainKey);
            return string.Join(" + ", parts.ToArray());
        }

        // The same key combination set in the settings of two or more different mods.
        public static List<Finding> KeyClashes(IEnumerable<KeySetting> keys)
        {
            var findings = new List<Finding>();

            // Grouped on the whole combination rather than on the key alone.
            foreach (var group in keys.Where(k => k.Combo != null).GroupBy(k => k.Combo, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Only the first setting of each mod is kept, so a combination used by several
                // settings of a single mod is not a clash.
                var mods = group.GroupBy(k => k.Mod, StringComparer.Ordinal).Select(m => m.First()).OrderBy(k => k.Mod, StringComparer.OrdinalIgnoreCase).ToList();
                if (mods.Count < 2) continue;
                findings.Add(new Finding
                {
                    Key = "key:" + group.Key,
                    Text = "Same key in two mods: " + group.Key + " is set in "
                           + string.Join(" and ", mods.Select(k => k.Mod + " (" + k.Setting + ")").ToArray())
                           + " - change one of them if both react"
                });
            }
            return findings;
        }

        // Two or more mods writing the same settings file.
        public static List<Finding> SharedSettingsFiles(IEnumerable<KeyValuePair<string, string>> modAndPath)
        {
            var findings = new List<Finding>();
            // Empty paths are dropped, and paths are compared ignoring case. The finding key is
            // lowercased to match, so paths that differ only in case give one finding.
            foreach (var byPath in modAndPath.Where(kv => !string.IsNullOrEmpty(kv.Value))
                                             .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase))
            {
                var mods = byPath.Select(kv => kv.Key).Distinct(StringComparer.Ordinal)
                                 .OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToArray();
                if (mods.Length < 2) continue;
                // The text shows only the file name; the full path goes into the key.
                string file = System.IO.Path.GetFileName(byPath.Key);
                findings.Add(new Finding
                {
                    Key = "cfgfile:" + byPath.Key.ToLowerInvariant(),
                    Text = "Duplicate registration: " + string.Join(" and ", mods) + " write the same settings file " + file
                           + " - their settings overwrite each other"
                });
            }
            return findings;
        }

        // The same handler method registered more than once for the same event and target.
        public static List<Finding> HandlerDoubles(IEnumerable<HandlerRecord> handlers)
        {
            var findings = new List<Finding>();
            // The key includes the target id, so one method registered once for each of two
            // targets is not a double.
            foreach (var g in handlers.GroupBy(h => h.Event + "\n" + h.MethodId + "\n" + h.TargetId.ToString()))
            {
                // n is the number of registrations. Example: three give "handles X 3 times (...) -
                // it runs 3 times each time".
                int n = g.Count();
                if (n < 2) continue;
                var first = g.First();
                findings.Add(new Finding
                {
                    Key = "handler:" + first.Event + ":" + first.MethodId,
                    Text = "Duplicate registration: " + (first.Mod ?? "a mod") + " handles " + first.Event + " " + Times(n)
                           + " (" + first.MethodName + ") - it runs " + Times(n) + " each time"
                });
            }
            return findings;
        }

        private static string Times(int n)
        {
            // Only 2 becomes "twice". HandlerDoubles skips groups under two, so 1 never arrives
            // here.
            return n == 2 ? "twice" : n + " times";
        }

        // The same mod installed twice under different GUIDs: either the same plugin type,
        // or identical file contents in different locations.
        public static List<Finding> SameModTwice(IList<PluginFile> plugins)
        {
            var findings = new List<Finding>();
            // Holds the ids already reported, so plugins matching by both type and hash are
            // reported once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Action<IEnumerable<PluginFile>, string> add = (group, why) => {
                // Entries with the same GUID collapse to one, so a group needs two distinct GUIDs.
                // The GUIDs are sorted ordinally, so the id does not depend on discovery order.
                var members = group.GroupBy(p => p.Guid, StringComparer.Ordinal)
                                   .Select(g => g.First()).OrderBy(p => p.Guid, StringComparer.Ordinal).ToList();
                if (members.Count < 2) return;
                string id = "twice:" + string.Join("|", members.Select(p => p.Guid).ToArray());
                if (!seen.Add(id)) return;
                findings.Add(new Finding
                {
                    Key = id,
                    Text = "Duplicate registration: one mod is installed twice under different IDs (" + why + "): "
                           + string.Join(" and ", members.Select(p => p.Name + " [" + p.Guid + "]").ToArray()) + " - keep one"
                });
            };

            // Type-name matches are checked before hashes, so a set found both ways is labelled
            // "same code".
            foreach (var byType in plugins.Where(p => !string.IsNullOrEmpty(p.TypeName)).GroupBy(p => p.TypeName, StringComparer.Ordinal))
                add(byType, "same code");
            foreach (var byHash in plugins.Where(p => !string.IsNullOrEmpty(p.Hash)).GroupBy(p => p.Hash, StringComparer.Ordinal))
            {
                // Skips a hash group whose files all sit at one location, compared ignoring case.
                if (byHash.Select(p => p.Location).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2) continue;
                add(byHash, "identical files");
            }
            return findings;
        }

        // Files worth fingerprinting: two or more share a size and differ in location.
        public static List<PluginFile> HashCandidates(IList<PluginFile> plugins)
        {
            // Files of zero length or with no location are dropped. A size group is kept only if
            // its files sit at two or more distinct locations, and then every file in it is
            // returned. Example: 10 bytes at a, 10 at b and 20 at c returns the files at a and b.
            return plugins.Where(p => p.Length > 0 && !string.IsNullOrEmpty(p.Location))
                          .GroupBy(p => p.Length).Where(g => g.Select(p => p.Location).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                          .SelectMany(g => g).ToList();
        }

        // One line on where the synced settings come from: the server's (and which are
        // locked), this PC's, or still waiting. null when there are no rows, or while some
        // are still waiting and the patience has not run out.
        public static string SyncLine(IList<SyncRow> rows, bool isHost, double waitedSeconds, double patience)
        {
            if (rows == null || rows.Count == 0) return null;
            Func<IEnumerable<SyncRow>, string> names = r => string.Join(", ", r.Select(x => x.Mod).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray());
            // A host gets one line naming every row, whatever their readiness.
            if (isHost) return "Synced settings: you host this world, so this PC's settings are used for " + names(rows);
            var pending = rows.Where(r => !r.Ready).ToList();
            // Once waitedSeconds reaches patience, pending rows stop holding back the line and are
            // listed as still waiting next to the other rows.
            if (pending.Count > 0 && waitedSeconds < patience) return null;
            var parts = new List<string>();

            var received = rows.Where(r => r.Ready && r.ServerValues).ToList();
            if (received.Count > 0)
            {
                var locked = received.Where(r => r.Locked).ToList();
                // Empty when no row is locked, and a plain note when every received row is locked;
                // otherwise the locked mods are named. Example: three received rows with one
                // locked, A, give " (locked by the server: A)".
                string lockPart = locked.Count == 0 ? "" : locked.Count == received.Count
                    ? " (locked by the server)" : " (locked by the server: " + names(locked) + ")";
                parts.Add("the server's settings for " + names(received) + lockPart);
            }
            var local = rows.Where(r => r.Ready && !r.ServerValues).ToList();
            if (local.Count > 0) parts.Add("this PC's settings for " + names(local) + " (the server sends none)");
            if (pending.Count > 0) parts.Add("still waiting for the server's settings: " + names(pending));

            // Parts appear in a fixed order (server, this PC, waiting) and are joined with "; ".
            // If every row is still pending after patience runs out, only the waiting part
            // appears.
            return "Synced settings: " + string.Join("; ", parts.ToArray());
        }

        // The state of one synced setting.
        public static string SyncState(SyncRow r, bool isHost)
        {
            // The host case is checked first, so readiness is ignored for a host, as in SyncLine.
            if (isHost) return "this PC's settings (host)";
            if (!r.Ready) return "waiting for the server's settings";
            if (r.ServerValues) return "server's settings" + (r.Locked ? ", locked" : ", not locked");
            return "this PC's settings (the server sends none)";
        }

        // An error message from registering a routed RPC under a name that is already taken.
        public static bool IsRoutedRpcClash(string message)
        {
            // Needs both a register marker, with either a dot or a colon, and the text "same key".
            // Matching is ordinal and case-sensitive.
            return !string.IsNullOrEmpty(message)
                   && (message.IndexOf("ZRoutedRpc.Register", StringComparison.Ordinal) >= 0
                       || message.IndexOf("ZRoutedRpc:Register", StringComparison.Ordinal) >= 0)
                   && message.IndexOf("same key", StringComparison.Ordinal) >= 0;
        }

        public static Finding RoutedRpcClash(string mod)
        {
            // A null mod gives the key "rpc:?" and the words "a mod" in the text.
            return new Finding
            {
                Key = "rpc:" + (mod ?? "?"),
                Text = "Duplicate registration: " + (mod ?? "a mod") + " registered a network message name that is already taken"
                       + " - the game refused the second one"
            };
        }

        public static void Section(StringBuilder sb, string title, IEnumerable<string> lines, string none)
        {
            // The lines are enumerated once; the none text appears only when there were no lines,
            // and every section ends with a blank line.
            sb.AppendLine("== " + title + " ==");
            int count = 0;
            foreach (var line in lines)
            {
                sb.AppendLine("  " + line);
                count++;
            }
            if (count == 0) sb.AppendLine("  " + none);
            sb.AppendLine();
        }
    }
}
