/*
 * Turns the game's content log lines, built-in asset lists, mod bundle indexes and a saved table
 * of seen content into messages for the player. ParseGameLine reduces a log line to a GameLine,
 * and RemovedLine looks its hash up in the table that ParseSeen reads, MergeSeen updates and
 * FormatSeen writes back, to name the lost content and its mod. Ownership passes fill
 * ContentEntry.Mod in place, only where it is still null, so the first pass to claim an entry
 * keeps it. OwnerSummary, KindCounts and ProblemLines then group the same entries into text.
 * PickVanilla picks a built-in list resource by game version and ParseVanilla reads it into a set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZensaTo.Shared
{
    // What the game's content log lines mean, and which mod an unclaimed asset
    // belongs to.

    internal sealed class ContentEntry
    {
        /// <summary>
        /// Compared against "item", "piece", "prefab", "recipe" and "effect" by KindCounts; entries
        /// of kind "game recipe" are left out of OwnerSummary.
        /// </summary>
        public string Kind;
        public string Name;
        /// <summary>
        /// A hash of 0 counts as no hash: MergeSeen skips such entries.
        /// </summary>
        public int Hash;
        /// <summary>
        /// Null means unclaimed: Own fills only null ones, and OwnerText words null as an unknown
        /// owner.
        /// </summary>
        public string Mod;
        /// <summary>
        /// ProblemLines has wording for "missing ingredient", "makes nothing", "no icon" and
        /// "untranslated"; any other string is printed as it stands.
        /// </summary>
        public List<string> Problems = new List<string>();
    }

    /// <summary>
    /// Kind is one of "missing", "destroyed", "destroyed-near" or "lost-item"; Hash stays 0 when
    /// the text after the prefix is not an integer, and that text, if not empty, goes to Name
    /// instead.
    /// </summary>
    internal sealed class GameLine
    {
        public string Kind;
        public int Hash;
        public string Name;
    }

    /// <summary>
    /// Holds no fields, so every method works only on its arguments, apart from ownership and
    /// MergeSeen, which change the entries and table they are given.
    /// </summary>
    internal static class AssetRules
    {
        // ---------- what the game's own logs say ----------

        public static GameLine ParseGameLine(string message)
        {
            // A null key ends parsing at once, so the caller gets null for any line GameLines.Key
            // does not map.
            string key = GameLines.Key(message);
            if (key == null)
            {
                return null;
            }

            GameLine line = new GameLine();
            string rest;
            // Prefix tests are ordinal and case-sensitive. The two "Destroyed invalid" prefixes
            // differ in one word: only the first has its tail parsed, and the second goes straight
            // to destroyed-near with no hash.
            if (key.StartsWith("Missing prefab hash: ", System.StringComparison.Ordinal))
            {
                line.Kind = "missing";
                rest = key.Substring("Missing prefab hash: ".Length);
            }
            else if (key.StartsWith("Destroyed invalid predab ZDO:", System.StringComparison.Ordinal))
            {
                line.Kind = "destroyed";
                rest = key.Substring("Destroyed invalid predab ZDO:".Length);
            }
            else if (key.StartsWith("Destroyed invalid prefab ZDO:", System.StringComparison.Ordinal))
            {
                line.Kind = "destroyed-near";
                rest = "";
            }
            else
            {
                // Any other key is taken to begin with "Failed to find item prefab ", and only the
                // text after that prefix is parsed.
                line.Kind = "lost-item";
                rest = key.Substring("Failed to find item prefab ".Length);
            }

            int hash;
            // NumberStyles.Integer allows surrounding spaces and a leading sign, so " -1234" gives
            // Hash -1234, while "SwordIron" fails and is kept as Name, leaving Hash 0.
            if (int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out hash))
            {
                line.Hash = hash;
            }
            else if (rest.Length > 0)
            {
                line.Name = rest;
            }

            // A "destroyed" line with no usable number has nothing to look up. It becomes the
            // generic nearby case, which RemovedLine still reports; a hashless "destroyed" line
            // would instead be dropped there.
            if (line.Kind == "destroyed" && line.Hash == 0)
            {
                line.Kind = "destroyed-near";
            }
            return line;
        }

        // ---------- ownership: bundles and instances back to a mod ----------

        public static HashSet<string> ParseVanilla(string text)
        {
            // Ordinal comparison, so membership is case-sensitive and each entry is a whole line.
            HashSet<string> set = new HashSet<string>(System.StringComparer.Ordinal);
            if (text == null)
            {
                return set;
            }
            foreach (string raw in text.Split('\n'))
            {
                // Only the CR of a CRLF ending is removed; other whitespace is kept, so
                // "item\tSword " and "item\tSword" are different entries.
                string line = raw.TrimEnd('\r');
                // Only a '#' at the very start marks a comment; a '#' later in the line is part of
                // the entry.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                set.Add(line);
            }
            return set;
        }

        /// <summary>
        /// Joined with a tab, so ("item", "Sword") gives "item\tSword". Kind and name stay apart as
        /// long as neither contains a tab.
        /// </summary>
        public static string VanillaKey(string kind, string name)
        {
            return kind + "\t" + name;
        }

        // Where a per-version list comes from inside the assembly: the game version as
        // dot-separated digits, so "0.225.4" gives "vanilla-0.225.4.txt".
        public static string VanillaResource(string gameVersion)
        {
            // A null gameVersion gives "vanilla-.txt".
            return "vanilla-" + gameVersion + ".txt";
        }

        // Which resource to use. The exact file for this game version wins. Otherwise the
        // newest one for the same or an older version, and failing that the newest one there is.
        // available holds the names to pick from; only "vanilla-<version>.txt" ones count.
        public static string PickVanilla(
            IEnumerable<string> available, string gameVersion, out bool exact)
        {
            // Names are matched ordinally, so a name starting "Vanilla-" or ending ".TXT" is
            // ignored.
            List<string> lists = available
                .Where(n => n.StartsWith("vanilla-", System.StringComparison.Ordinal) && n.EndsWith(".txt", System.StringComparison.Ordinal))
                .ToList();

            string exactName = VanillaResource(gameVersion);
            // exact tells the caller whether a fallback list was chosen.
            exact = lists.Contains(exactName);
            if (exact)
            {
                return exactName;
            }

            System.Func<string, System.Version> ver = n =>
            {
                // Strips the 8-character "vanilla-" and the 4-character ".txt", then keeps the
                // leading run of digits and dots: "vanilla-0.225.4-beta.txt" gives 0.225.4.
                // Version.TryParse needs at least two parts, so "vanilla-1.txt" and any other
                // unparseable name rank as 0.0, the lowest.
                string v = n.Substring(8, n.Length - 12);
                int end = 0;
                while (end < v.Length && (char.IsDigit(v[end]) || v[end] == '.')) end++;
                System.Version parsed;
                return System.Version.TryParse(v.Substring(0, end), out parsed)
                    ? parsed : new System.Version(0, 0);
            };
            string g = gameVersion ?? "";
            int gEnd = 0;
            while (gEnd < g.Length && (char.IsDigit(g[gEnd]) || g[gEnd] == '.')) gEnd++;
            System.Version game;
            // The game version is cut the same way. If it does not parse, it is treated as higher
            // than any list, so the newest list is chosen.
            if (!System.Version.TryParse(g.Substring(0, gEnd), out game))
            {
                game = new System.Version(int.MaxValue, 0);
            }

            // Version ranks a missing part below 0, so with game "0.225" a list "0.225.0" is newer
            // and not picked here. Example: lists 0.218.0 and 0.225.4 with game 0.220.3 give
            // 0.218.0; with game 0.210.0 none is older, so the newest, 0.225.4, is returned. With
            // no lists the result is null.
            string older = lists
                .Where(n => ver(n) <= game)
                .OrderByDescending(ver)
                .FirstOrDefault();
            return older
                ?? lists.OrderByDescending(ver).FirstOrDefault();
        }

        // Which mod an asset bundle belongs to. Two indexes, tried in this order:
        //
        //   fileToMod      on-disk asset bundles keyed by file name, lower-cased.
        //   resourceToMod  the mods' embedded resources, keyed by a dotted name; a key
        //                  matches when it equals the bundle name or ends with "." and it.
        //
        // source is "file" or "embedded", for the diagnostic; null when neither knows.
        public static string BundleOwner(
            string bundleName,
            IDictionary<string, string> fileToMod,
            IList<KeyValuePair<string, string>> resourceToMod,
            out string source)
        {
            // Reset first, so source is null on every miss.
            source = null;
            if (string.IsNullOrEmpty(bundleName))
            {
                return null;
            }

            string file;
            // Only the bundle name is lower-cased here; a match depends on how fileToMod's keys
            // and comparer were built.
            if (fileToMod.TryGetValue(bundleName.ToLowerInvariant(), out file))
            {
                source = "file";
                return file;
            }

            string wanted = bundleName.ToLowerInvariant();
            // Linear scan in list order, so when several keys match, the first one wins. Requiring
            // "." before the name means bundle "Swords" matches "mymod.assets.swords" but not
            // "bigswords".
            foreach (KeyValuePair<string, string> r in resourceToMod)
            {
                string key = r.Key.ToLowerInvariant();
                if (key == wanted || key.EndsWith("." + wanted, System.StringComparison.Ordinal))
                {
                    source = "embedded";
                    return r.Value;
                }
            }
            return null;
        }

        // The file name of an asset path without folder or extension, lower-cased.
        public static string AssetStem(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
            {
                return null;
            }
            // Example: "Assets\Mods\Sword.Iron.prefab" gives "sword.iron". Only the last extension
            // is cut, and dot > 0 keeps a name like ".cache" whole; a path ending in a slash gives
            // "".
            string s = assetPath.Replace('\\', '/');
            int slash = s.LastIndexOf('/');
            if (slash >= 0)
            {
                s = s.Substring(slash + 1);
            }
            int dot = s.LastIndexOf('.');
            if (dot > 0)
            {
                s = s.Substring(0, dot);
            }
            return s.ToLowerInvariant();
        }

        // Owns unclaimed entries by their lower-cased name matched against asset stems.
        public static void OwnByBundles(IEnumerable<ContentEntry> added,
                                        IEnumerable<KeyValuePair<string, string>> stemAndMod)
        {
            // Stems from AssetStem are lower-case, so the entry name is lower-cased to match:
            // "SwordIron" meets stem "swordiron".
            Own(added, stemAndMod, n => n.ToLowerInvariant());
        }

        // Owns unclaimed entries by their exact name matched against a registry.
        public static void OwnByRegistry(IEnumerable<ContentEntry> added,
                                         IEnumerable<KeyValuePair<string, string>> nameAndMod)
        {
            Own(added, nameAndMod, n => n);
        }

        static void Own(IEnumerable<ContentEntry> added, IEnumerable<KeyValuePair<string, string>> keyAndMod,
                        System.Func<string, string> keyOf)
        {
            // byKey keeps the first mod seen for a key; conflict collects keys that a different
            // mod also claims. The same key and mod repeated is not a conflict.
            Dictionary<string, string> byKey = new Dictionary<string, string>(System.StringComparer.Ordinal);
            HashSet<string> conflict = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in keyAndMod)
            {
                // Pairs with a null part are skipped: a null key cannot go into a Dictionary.
                if (kv.Key == null || kv.Value == null)
                {
                    continue;
                }
                string existing;
                if (byKey.TryGetValue(kv.Key, out existing))
                {
                    // A key two mods both claim is owned by neither.
                    if (existing != kv.Value)
                    {
                        conflict.Add(kv.Key);
                    }
                }
                else
                {
                    byKey[kv.Key] = kv.Value;
                }
            }

            // Claimed entries are left alone, so when both OwnByBundles and OwnByRegistry run,
            // whichever runs first takes precedence.
            foreach (ContentEntry e in added)
            {
                if (e.Mod != null || e.Name == null)
                {
                    continue;
                }
                string key = keyOf(e.Name);
                string mod;
                // Example: "swordiron" claimed by both ModA and ModB leaves the entry unclaimed,
                // and ProblemLines will then call its owner unknown.
                if (!conflict.Contains(key) && byKey.TryGetValue(key, out mod))
                {
                    e.Mod = mod;
                }
            }
        }

        // ---------- what the lines say ----------

        // "3 build pieces", "1 recipe", "1 effect": one part per kind present.
        public static List<string> KindCounts(IEnumerable<ContentEntry> list)
        {
            List<string> parts = new List<string>();
            // Each row holds the kind, its singular and its plural. Row order sets part order, and
            // kinds not in the table add nothing. Example: 3 pieces and 1 recipe give ["3 build
            // pieces", "1 recipe"].
            string[][] kinds = new string[][]
            {
                new string[] { "item", "item", "items" },
                new string[] { "piece", "build piece", "build pieces" },
                new string[] { "prefab", "other object", "other objects" },
                new string[] { "recipe", "recipe", "recipes" },
                new string[] { "effect", "effect", "effects" },
            };
            for (int i = 0; i < kinds.Length; i++)
            {
                string[] kind = kinds[i];
                int n = list.Count(e => e.Kind == kind[0]);
                if (n > 0)
                {
                    parts.Add(Plural(n, kind[1], kind[2]));
                }
            }
            return parts;
        }

        // "ModA 1.0: 12 build pieces; ModB 2.0: 6 build pieces, 1 recipe; and 3 more mods".
        public static string OwnerSummary(IEnumerable<ContentEntry> added, int max)
        {
            // Unclaimed entries and game recipes are dropped, and mods are sorted by name ignoring
            // case.
            List<IGrouping<string, ContentEntry>> byMod = added
                .Where(e => e.Mod != null && e.Kind != "game recipe")
                .GroupBy(e => e.Mod)
                .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> show = byMod.Take(max)
                .Select(g => g.Key + ": " + string.Join(", ", KindCounts(g).ToArray()))
                .ToList();
            // Example: 5 mods with max 2 give two mod parts, then "and 3 more mods". A max of 0
            // gives only that tail, and no owned entries give "".
            if (byMod.Count > max)
            {
                show.Add("and " + Plural(byMod.Count - max, "more mod", "more mods"));
            }
            return string.Join("; ", show.ToArray());
        }

        // A mod is named when we can name it, and called a mod when we cannot.
        public static string OwnerText(string mod)
        {
            return mod ?? "a mod (owner unknown)";
        }

        // Names given to more than one entry, sorted. Empty or null names are skipped.
        public static List<string> DuplicateNames(IEnumerable<string> names)
        {
            // Ordinal grouping, so "Sword" and "sword" are not duplicates; each repeated name is
            // listed once.
            return names
                .Where(n => !string.IsNullOrEmpty(n))
                .GroupBy(n => n, System.StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .OrderBy(n => n, System.StringComparer.Ordinal)
                .ToList();
        }

        // Translation tokens used by more than one item, at least one of them in modItems,
        // each with its items sorted by name. Sorted by token.
        public static List<KeyValuePair<string, List<string>>> SharedTokens(
            IEnumerable<KeyValuePair<string, string>> itemAndToken, ICollection<string> modItems)
        {
            // A group needs two different item names, so one item listed twice with its token does
            // not count. Example: "$item_sword" on built-in "SwordIron" and modded "ModSword"
            // yields ("$item_sword", ["ModSword", "SwordIron"]). modItems' own comparer decides
            // the membership test.
            return itemAndToken
                .Where(kv => !string.IsNullOrEmpty(kv.Value))
                .GroupBy(kv => kv.Value, System.StringComparer.Ordinal)
                .Where(g => g.Select(kv => kv.Key).Distinct().Count() > 1 &&
                            g.Any(kv => modItems.Contains(kv.Key)))
                .OrderBy(g => g.Key, System.StringComparer.Ordinal)
                .Select(g => new KeyValuePair<string, List<string>>(g.Key,
                              g.Select(kv => kv.Key).Distinct()
                                    .OrderBy(n => n, System.StringComparer.Ordinal).ToList()))
                .ToList();
        }

        // True when a token has no translation: the game hands such a token back
        // wrapped in square brackets.
        public static bool Untranslated(string token, string localized)
        {
            // Only tokens starting with '$' are checked; any other token is never untranslated,
            // even with a null text. Example: "$item_axe" returned as "[item_axe]" is true, and as
            // "Axe" is false.
            if (string.IsNullOrEmpty(token) || token[0] != '$')
            {
                return false;
            }
            return localized == null ||
                   (localized.StartsWith("[", System.StringComparison.Ordinal) &&
                    localized.EndsWith("]", System.StringComparison.Ordinal));
        }

        // One line per owner and problem. Missing icons and untranslated names go to infoLines.
        public static List<Finding> ProblemLines(
            IEnumerable<ContentEntry> entries, out List<Finding> infoLines)
        {
            List<Finding> lines = new List<Finding>();
            infoLines = new List<Finding>();
            // One row per entry and problem, grouped by mod and problem. A null Mod joins as empty
            // text, so unowned entries with the same problem form one group, and these sort first
            // because '\n' comes before letters.
            foreach (var group in entries
                .SelectMany(e => e.Problems.Select(p => new { e, p }))
                .GroupBy(x => x.e.Mod + "\n" + x.p, System.StringComparer.Ordinal)
                .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First();
                string problem = first.p;
                // Names are made distinct and sorted, and the head shows three of them: 5 names
                // give "A, B, C and 2 more".
                List<string> names = group.Select(x => x.e.Name)
                    .Distinct(System.StringComparer.Ordinal)
                    .OrderBy(n => n, System.StringComparer.Ordinal).ToList();
                string head = string.Join(", ", names.Take(3).ToArray()) +
                    (names.Count > 3 ? " and " + (names.Count - 3) + " more" : "");
                string owner = OwnerText(first.e.Mod);
                // The first entry's kind is used for the whole group and pluralized by adding "s":
                // 2 items without icons give "2 items without an icon".
                string kind = first.e.Kind;
                // Only "no icon" and "untranslated" go to infoLines; every other problem, unknown
                // ones included, goes to the returned list. The Key reads like "asset:ModA:missing
                // ingredient:recipe", with "?" for an unknown owner.
                bool blocking = true;
                string text;
                switch (problem)
                {
                case "missing ingredient":
                    text = owner + ": " + Plural(names.Count, "recipe", "recipes") +
                           " with a missing ingredient (it costs less or nothing): " + head;
                    break;
                case "makes nothing":
                    text = owner + ": " + Plural(names.Count, "recipe", "recipes") +
                           " that make nothing (hidden in the crafting list): " + head;
                    break;
                case "no icon":
                    blocking = false;
                    text = owner + ": " + Plural(names.Count, kind, kind + "s") +
                           " without an icon: " + head;
                    break;
                case "untranslated":
                    blocking = false;
                    text = owner + ": " + Plural(names.Count, kind, kind + "s") +
                           " with an untranslated name: " + head;
                    break;
                default:
                    text = owner + ": " + problem + ": " + head;
                    break;
                }
                (blocking ? lines : infoLines).Add(new Finding
                {
                    Key = "asset:" + (first.e.Mod ?? "?") + ":" + problem + ":" + kind,
                    Text = text,
                });
            }
            return lines;
        }

        public static string Plural(int n, string one, string many)
        {
            // Only exactly 1 takes the singular: 0 gives "0 recipes".
            return n + " " + (n == 1 ? one : many);
        }

        // ---------- a removed mod's leftovers: map a log line back to words the player understands ----------

        public static Finding RemovedLine(GameLine g, IDictionary<int, SeenEntry> seen, bool host)
        {
            // Apart from destroyed-near, a line with no hash cannot be named, so no finding is
            // made.
            if (g.Hash == 0 && g.Kind != "destroyed-near")
            {
                return null;
            }

            SeenEntry previous = null;
            if (g.Hash != 0)
            {
                // A hash not in seen leaves previous null, and the text falls back to generic
                // wording.
                seen.TryGetValue(g.Hash, out previous);
            }
            string name = previous != null ? "\"" + previous.Name + "\"" : null;
            string mod = previous != null && !string.IsNullOrEmpty(previous.Mod) ? previous.Mod : null;
            string fromMod = mod != null
                ? "mod \"" + mod + "\"" + (string.IsNullOrEmpty(previous.Version) ? "" : " " + previous.Version)
                : null;
            // The key prefers the mod, then the seen name, then the hash digits, so lines for
            // different items of one known mod share "removed:item:ModA", and an unknown hash
            // -1234 gives "removed:obj:-1234".
            string key = mod ?? (previous != null ? previous.Name : g.Hash.ToString(CultureInfo.InvariantCulture));

            switch (g.Kind)
            {
            case "lost-item":
                return new Finding
                {
                    Key = "removed:item:" + key,
                    Text = "Items " + (name != null ? name + " " : "") + "from " +
                           (fromMod ?? "a mod that is no longer installed") +
                           " could not be loaded and will be gone after your next save. " +
                           "Close the game and reinstall the mod to keep them.",
                };
            // A fixed key, ignoring any hash, so all nearby deletions make one finding.
            case "destroyed-near":
                return new Finding
                {
                    Key = "removed:near",
                    Text = "Objects of a mod that is no longer installed are being deleted from this " +
                           "world near you. Close the game and reinstall the mod to keep them.",
                };
            // Covers "missing" and "destroyed"; host changes the wording only for "missing".
            default:
                if (g.Kind == "missing" && !host)
                {
                    // On a client the missing objects come from the server's mods.
                    return new Finding
                    {
                        Key = "removed:obj:" + key,
                        Text = "This world has objects " + (name != null ? name + " " : "") + "from " +
                               (fromMod ?? "a mod you do not have") + " that are not shown: " +
                               "the server uses a mod that is not installed here.",
                    };
                }
                return new Finding
                {
                    Key = "removed:obj:" + key,
                    Text = "Objects " + (name != null ? name + " " : "") + "from " +
                           (fromMod ?? "a mod that is no longer installed") +
                           " are deleted from this world when you come near them. " +
                           "Close the game and reinstall the mod to keep them.",
                };
            }
        }

        // ---------- what we have seen: hash, name and which mod added it ----------

        // hash	name	mod	version	last seen
        public static Dictionary<int, SeenEntry> ParseSeen(string text)
        {
            Dictionary<int, SeenEntry> seen = new Dictionary<int, SeenEntry>();
            if (text == null)
            {
                return seen;
            }
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // A line needs at least five tab fields and an integer hash; others are skipped
                // without notice and extra fields are ignored. A later line with the same hash
                // replaces the earlier one.
                string[] f = line.Split('\t');
                int hash;
                if (f.Length < 5 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hash))
                {
                    continue;
                }
                seen[hash] = new SeenEntry { Hash = hash, Name = f[1], Mod = f[2], Version = f[3], Date = f[4] };
            }
            return seen;
        }

        public static string FormatSeen(IEnumerable<SeenEntry> entries)
        {
            StringBuilder sb = new StringBuilder();
            // The header starts with '#', so ParseSeen skips it when reading the file back.
            sb.Append("# ZensaTo: content added by mods, seen on this PC (hash, name, mod, version, last seen). Used to name a removed mod's objects.\n");
            // Sorted by name, ordinally. Clean keeps each entry on one line with exactly five
            // fields so ParseSeen can read it back, and null fields are written as empty.
            foreach (SeenEntry e in entries.OrderBy(x => x.Name, System.StringComparer.Ordinal))
            {
                sb.Append(e.Hash.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Clean(e.Name)).Append('\t')
                  .Append(Clean(e.Mod)).Append('\t')
                  .Append(Clean(e.Version)).Append('\t')
                  .Append(Clean(e.Date)).Append('\n');
            }
            return sb.ToString();
        }

        public static bool MergeSeen(IDictionary<int, SeenEntry> seen,
                                     IEnumerable<ContentEntry> added,
                                     System.Func<string, string> versionOf,
                                     string date)
        {
            // True when seen gained or changed any entry.
            bool changed = false;
            foreach (ContentEntry a in added)
            {
                // Entries with no hash or no name are skipped: there is nothing to key or show.
                if (a.Hash == 0 || a.Name == null)
                {
                    continue;
                }
                string addedMod = a.Mod ?? "";
                // versionOf is called only for owned entries, and a null result becomes "".
                string addedVersion = a.Mod == null ? "" : versionOf(a.Mod) ?? "";
                SeenEntry existing;
                // The same hash and name updates the entry in place; the same hash with a
                // different name is replaced by a new entry.
                if (seen.TryGetValue(a.Hash, out existing) && existing.Name == a.Name)
                {
                    // An unowned sighting keeps the mod and version learned earlier, so a known
                    // owner is not lost when a later pass cannot find one.
                    string mod = addedMod.Length > 0 ? addedMod : existing.Mod;
                    string ver = addedMod.Length > 0 ? addedVersion : existing.Version;
                    // The date counts too, so passing a new date marks every re-seen entry as
                    // changed.
                    if (existing.Mod != mod || existing.Version != ver || existing.Date != date)
                    {
                        existing.Mod = mod;
                        existing.Version = ver;
                        existing.Date = date;
                        changed = true;
                    }
                }
                else
                {
                    seen[a.Hash] = new SeenEntry { Hash = a.Hash, Name = a.Name, Mod = addedMod, Version = addedVersion, Date = date };
                    changed = true;
                }
            }
            return changed;
        }

        static string Clean(string s)
        {
            // Tabs and line breaks become spaces, and null or empty becomes "".
            return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        // Whole megabytes from 100 MB up, one decimal from 1 MB, otherwise kilobytes (at least 1).
        public static string Size(long bytes)
        {
            // Examples: 209,715,199 bytes gives "199 MB" (whole MB are truncated), 2,621,440 gives
            // "2.5 MB", 1,048,575 gives "1023 KB", and 0 or 500 gives "1 KB".
            if (bytes >= 100L * 1024 * 1024)
            {
                return (bytes / (1024L * 1024)).ToString(CultureInfo.InvariantCulture) + " MB";
            }
            if (bytes >= 1024L * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            return System.Math.Max(1L, bytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
        }
    }

    /// <summary>
    /// One row of the seen file, with fields in column order. Mod and Version are "" when MergeSeen
    /// had no owner for the entry.
    /// </summary>
    internal sealed class SeenEntry
    {
        public int Hash;
        public string Name;
        public string Mod;
        public string Version;
        public string Date;
    }
}
