/*
 * Turns pairs of game-state samples into short event lines, and reads those lines back. Objects
 * compares two object snapshots keyed by id. Items, Data and Patches do the same for inventory
 * counts, character data keys and "method|module" patch pairs. Each result list passes through
 * Cap, so one kind of event adds at most eight lines. Line writes an event as a TAB-separated
 * record and Parse splits one back. Clean keeps tabs and line breaks out of the fields so that
 * split stays aligned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZensaTo.Shared {
    /// <summary>
    /// What Live View draws, and which situation produces it.
    ///
    /// <para>It is a pure function of two samples and of the numbers passed in, so a reader of an
    /// event can re-derive it from the two samples alone.</para>
    /// </summary>
    internal static class LiveRules {
        public const string File = "live.txt";

        /// <summary>
        /// 1024 × 1024 = 1,048,576 bytes.
        /// </summary>
        public const long MaxFileBytes = 1024L * 1024;

        /// <summary>An object that vanishes further than this from the player is not reported.</summary>
        public const float RemovedWithin = 40f;

        /// <summary>Beyond this the player moved too far between samples for a missing object to mean anything.</summary>
        public const float StillWithin = 8f;

        /// <summary>At most this many lines per kind of event; the last one then says how many more there were.</summary>
        public const int MaxLinesPerKind = 8;

        /// <summary>
        /// Every event the new sample implies: new objects, then vanished ones, then owner changes.
        /// <paramref name="me"/> is the owner id of this PC.
        /// </summary>
        public static List<LiveEvent> Objects(Dictionary<string, LiveObject> before, Dictionary<string, LiveObject> after,
            float px, float pz, float moved, long me) {
            // The three kinds are collected apart so the output is always ordered created, gone,
            // owners, whatever order the dictionary enumerates in. It also lets each kind be
            // capped on its own.
            var created = new List<LiveEvent>();
            var gone = new List<LiveEvent>();
            var owners = new List<LiveEvent>();

            foreach (var item in after) {
                LiveObject old, now = item.Value;
                // A key missing from the earlier sample is new. Only an object flagged CreatedHere
                // produces a NEW line; any other new key produces nothing.
                if (!before.TryGetValue(item.Key, out old)) {
                    if (now.CreatedHere)
                        created.Add(new LiveEvent {
                            Kind = "NEW", Mod = now.Mod,
                            Text = (now.Kind == "piece" ? "built " + now.Name :
                                    now.Kind == "item" ? now.Name + " is on the ground" :
                                    "created " + now.Name) + Away(now, px, pz),
                        });
                    // A new object has no earlier owner, so the owner comparison below does not
                    // apply to it.
                    continue;
                }
                // An owner of 0 on either side counts as no owner, so gaining or losing one is
                // never reported. Only a change between two nonzero owners becomes an OWNER line.
                if (old.Owner == now.Owner || old.Owner == 0 || now.Owner == 0) continue;
                owners.Add(new LiveEvent {
                    Kind = "OWNER", Mod = now.Mod,
                    Text = now.Name + ": " + (now.Owner == me ? "this PC took over" : "owner is now " + Who(now.Owner, me)) +
                           " (was " + Who(old.Owner, me) + ")" + Away(now, px, pz),
                });
            }

            // Vanished objects are only considered when the player moved at most 8 between
            // samples: a move of 8 still reports, 8.5 reports nothing.
            if (moved <= StillWithin) {
                foreach (var item in before) {
                    if (after.ContainsKey(item.Key)) continue;
                    LiveObject old = item.Value;
                    // Measured from the player's current position to the object's last known spot.
                    // For example, an object 41 away is skipped even if it was closer when it
                    // vanished.
                    if (Distance(old, px, pz) > RemovedWithin) continue;
                    gone.Add(new LiveEvent {
                        Kind = "GONE", Mod = old.Mod,
                        Text = (old.Kind == "piece" ? "removed " : old.Kind == "item" ? "picked up or gone: " : "gone: ") +
                               old.Name + Away(old, px, pz),
                    });
                }
            }

            // Caps are applied per kind, so eight creations cannot push the vanished or owner
            // lines out.
            var events = new List<LiveEvent>();
            events.AddRange(Cap(created));
            events.AddRange(Cap(gone));
            events.AddRange(Cap(owners));
            return events;
        }

        private static string Who(long owner, long me) {
            return owner == me ? "this PC" : "another player or the server";
        }

        private static float Distance(LiveObject o, float px, float pz) {
            return Distance(o.X, o.Z, px, pz);
        }

        internal static float Distance(float x, float z, float px, float pz) {
            // Only X and Z count, so height is ignored: an object at X 3, Z 4 with the player at
            // 0, 0 is 5 away.
            float dx = x - px, dz = z - pz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static string Away(LiveObject o, float px, float pz) {
            // Math.Round rounds halves to even here, so 12.5 shows as "12 m away" and 13.5 as "14
            // m away".
            return ", " + ((int)Math.Round(Distance(o, px, pz))).ToString(CultureInfo.InvariantCulture) + " m away";
        }

        /// <summary>
        /// Inventory count changes between two scans, one line per item name in ordinal order,
        /// attributed to the module <paramref name="modOf"/> names. "now" is the new count.
        /// </summary>
        public static List<LiveEvent> Items(Dictionary<string, int> before, Dictionary<string, int> after, Func<string, string> modOf) {
            var events = new List<LiveEvent>();
            // Takes the union of both scans' names in ordinal order, so the order does not depend
            // on culture. A name missing on one side reads as 0 through TryGetValue's default.
            foreach (string name in before.Keys.Concat(after.Keys).Distinct().OrderBy(n => n, StringComparer.Ordinal)) {
                int was, now;
                before.TryGetValue(name, out was);
                after.TryGetValue(name, out now);
                // Equal counts are skipped, including an item absent on one side and 0 on the
                // other. A change from 3 to 5 reads "+2 ... (now 5)", and 5 to 0 reads "-5 ...
                // (now 0)".
                if (now == was) continue;
                events.Add(new LiveEvent {
                    Kind = "ITEM", Mod = modOf(name),
                    Text = (now > was ? "+" + (now - was) : "-" + (was - now)) + " " + name + " in your inventory (now " + now + ")",
                });
            }
            return Cap(events);
        }

        /// <summary>
        /// Custom character data, grouped by the module name in front of the first '/' of each key.
        /// Keys without such a prefix are left out.
        /// </summary>
        public static List<LiveEvent> Data(Dictionary<string, string> before, Dictionary<string, string> after) {
            // The ignore-case comparer merges module prefixes that differ only in letter case into
            // one event. Events come out in that sorted order.
            var byModule = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string full in before.Keys.Concat(after.Keys).Distinct()) {
                string was, now;
                bool had = before.TryGetValue(full, out was), has = after.TryGetValue(full, out now);
                // A key present on only one side always counts as a change, even when the value is
                // null.
                if (had && has && was == now) continue;
                int slash = full.IndexOf('/');
                // No slash at all (-1) and a leading slash (0, an empty module name) are both
                // excluded.
                if (slash <= 0) continue;
                string module = full.Substring(0, slash);
                List<string> keys;
                if (!byModule.TryGetValue(module, out keys)) byModule[module] = keys = new List<string>();
                // For example, "Foo/level" present only in the later sample adds "level set" under
                // module "Foo".
                keys.Add(full.Substring(slash + 1) + (!has ? " removed" : !had ? " set" : " changed"));
            }
            var events = new List<LiveEvent>();
            foreach (var item in byModule) {
                // Each module's entries are sorted, then only the first three are shown. Five
                // changes give "5 values on your character: a, b, c, ...".
                item.Value.Sort(StringComparer.Ordinal);
                events.Add(new LiveEvent {
                    Kind = "DATA", Mod = item.Key,
                    Text = Plural(item.Value.Count, "value", "values") + " on your character: " +
                           string.Join(", ", item.Value.Take(3).ToArray()) + (item.Value.Count > 3 ? ", ..." : ""),
                });
            }
            return Cap(events);
        }

        /// <summary>
        /// What patching happened since the last scan: a key in <paramref name="after"/> that was
        /// not in <paramref name="before"/> is a patch made during play, and one method now carrying
        /// several modules' patches is reported as a clash. Keys are "method|module".
        /// </summary>
        public static List<LiveEvent> Patches(HashSet<string> before, HashSet<string> after) {
            var events = new List<LiveEvent>();
            // Only pairs that are new since the last scan produce lines, in ordinal order so
            // repeated scans list them the same way.
            foreach (string pair in after.Where(p => !before.Contains(p)).OrderBy(p => p, StringComparer.Ordinal)) {
                string method, mod;
                Split(pair, out method, out mod);
                events.Add(new LiveEvent {
                    Kind = "PATCH", Mod = mod,
                    Text = "patched " + method + " during play",
                });
                // For every new pair, this looks through all current pairs on the same method, not
                // just the new ones. A patch added next to an older one from another module
                // therefore still counts as a clash, and two modules patching anew each get their
                // own CLASH line.
                var other = after.Select(p => { string a, b; Split(p, out a, out b); return a == method && b != mod ? b : null; })
                                 .Where(o => o != null).Distinct().OrderBy(o => o, StringComparer.OrdinalIgnoreCase).ToList();
                if (other.Count > 0)
                    events.Add(new LiveEvent {
                        Kind = "CLASH", Mod = mod,
                        Text = method + " is now changed by " + mod + " and " + string.Join(", ", other.ToArray()),
                    });
            }
            // Each pair that has gone produces its own line, after all the added ones.
            foreach (string pair in before.Where(p => !after.Contains(p)).OrderBy(p => p, StringComparer.Ordinal)) {
                string method, mod;
                Split(pair, out method, out mod);
                events.Add(new LiveEvent {
                    Kind = "PATCH", Mod = mod,
                    Text = "its patches on " + method + " were removed",
                });
            }
            return Cap(events);
        }

        private static void Split(string pair, out string method, out string mod) {
            // The cut is at the last '|', so a method text containing '|' stays whole. Without any
            // '|', the whole pair is the method and the module is empty.
            int cut = pair.LastIndexOf('|');
            method = cut >= 0 ? pair.Substring(0, cut) : pair;
            mod = cut >= 0 ? pair.Substring(cut + 1) : "";
        }

        /// <summary>
        /// A list of eight or fewer is returned as it is. A longer one keeps its first seven and
        /// adds a summary: 12 events become 7 lines plus "and 5 more like this". The summary takes
        /// the first event's kind and an empty module.
        /// </summary>
        public static List<LiveEvent> Cap(List<LiveEvent> list) {
            if (list.Count <= MaxLinesPerKind) return list;
            var capped = list.Take(MaxLinesPerKind - 1).ToList();
            capped.Add(new LiveEvent { Kind = list[0].Kind, Mod = "", Text = "and " + (list.Count - capped.Count) + " more like this" });
            return capped;
        }

        public static string Plural(int n, string one, string many) {
            // Only exactly 1 takes the singular, so 0 reads "0 values".
            return n.ToString() + " " + (n == 1 ? one : many);
        }

        /// <summary>
        /// One event as written to live.txt: local time, kind, owning module, then the sentence,
        /// TAB separated. A blank module field is an event no module owns.
        /// </summary>
        public static string Line(DateTime time, LiveEvent e) {
            // The time always has eight characters in 24-hour form, which Parse relies on to
            // recognise a line.
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + e.Kind + "\t" + Clean(e.Mod) + "\t" + Clean(e.Text);
        }

        /// <summary>
        /// Null becomes empty. Tabs and line breaks become spaces so each record stays on one line
        /// with exactly four fields.
        /// </summary>
        private static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
            return sb.ToString();
        }

        /// <summary>Parse one line of live.txt, or null when it is not one.</summary>
        public static LiveEvent Parse(string line) {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.Split('\t');
            // A line is rejected with fewer than four fields or with a first field not exactly
            // eight characters. Any fields beyond the fourth are ignored.
            if (f.Length < 4 || f[0].Length != 8) return null;
            return new LiveEvent { Time = f[0], Kind = f[1], Mod = f[2], Text = f[3] };
        }
    }
}
