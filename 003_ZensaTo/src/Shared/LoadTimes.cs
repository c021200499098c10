/*
 * Works out how long each module took to start from timestamped BepInEx log messages. Compute
 * walks the (ticks, message) pairs in order. A message TryParseLoading accepts opens an interval,
 * the timestamp of the very next line closes it, and the completion line ends the walk. IsMarker
 * tells a caller which messages Compute needs. Seconds, Summary and Lines turn the resulting list
 * into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZensaTo.Shared {
    /// <summary>
    /// One module's load time: its name and GUID as the log gives them, and how long its Awake took.
    /// </summary>
    internal sealed class ModLoadTime {
        public string Name;
        /// <summary>
        /// Null when the loading line carries no parenthesised GUID, or an empty one.
        /// </summary>
        public string Guid;
        public double Ms;
    }

    /// <summary>
    /// How long each module's Awake took, read from the log lines BepInEx already writes
    /// around it and the ticks between their timestamps.
    ///
    /// <para>"Loading [name]" opens the interval and the next log line closes it. Reading stops
    /// at the chainloader's completion line.</para>
    /// </summary>
    internal static class LoadTimes {
        public const string LoadingPrefix = "Loading [";
        public const string CompletePrefix = "Chainloader startup complete";

        /// <summary>A line <see cref="Compute"/> relies on: a module's start or the completion line.</summary>
        public static bool IsMarker(string message) {
            return message != null && (message.StartsWith(LoadingPrefix, StringComparison.Ordinal)
                                       || message.StartsWith(CompletePrefix, StringComparison.Ordinal));
        }

        public static bool TryParseLoading(string message, out string name, out string guid) {
            name = null; guid = null;
            if (message == null || !message.StartsWith(LoadingPrefix, StringComparison.Ordinal)) return false;
            // Handles the shape "Loading [Foo] (bar)". The GUID starts three past "] (" and drops
            // the final ')', giving name "Foo" and GUID "bar".
            int split = message.LastIndexOf("] (", StringComparison.Ordinal);
            if (split > 0 && message.EndsWith(")", StringComparison.Ordinal)) {
                guid = message.Substring(split + 3, message.Length - split - 4).Trim();
                if (guid.Length == 0) guid = null;
            } else {
                // Without the bracketed GUID part, the name ends at the last ']': "Loading [Foo]"
                // gives name "Foo" and a null GUID.
                split = message.LastIndexOf(']');
                if (split < 0) return false;
            }
            name = message.Substring(LoadingPrefix.Length, split - LoadingPrefix.Length).Trim();
            // A blank name rejects the line, so it opens no interval.
            return name.Length > 0;
        }

        /// <summary>
        /// Every module's Awake time, in the order BepInEx loaded the modules. One timestamp per
        /// line is enough: "Loading" opens the interval, the next line closes it.
        /// </summary>
        public static List<ModLoadTime> Compute(IList<KeyValuePair<long, string>> lines, long ticksPerSecond) {
            var times = new List<ModLoadTime>();
            // A missing list or a tick rate of zero or less yields an empty list, so the division
            // below never sees zero.
            if (lines == null || ticksPerSecond <= 0) return times;
            ModLoadTime open = null;
            long openTicks = 0;
            foreach (var line in lines) {
                // Whatever line comes next closes the pending module, whether it is another
                // Loading line or the completion line, before that line is examined itself.
                if (open != null) {
                    // With 10,000,000 ticks per second, a gap of 2,500,000 ticks gives 250 ms. A
                    // negative gap, from out-of-order stamps, is clamped to 0.
                    open.Ms = (line.Key - openTicks) * 1000.0 / ticksPerSecond;
                    if (open.Ms < 0) open.Ms = 0;
                    times.Add(open);
                    open = null;
                }
                // This break runs after the closing step above, so the last module is timed up to
                // the completion line. A Loading line with no line after it is never closed and is
                // left out.
                if (line.Value != null && line.Value.StartsWith(CompletePrefix, StringComparison.Ordinal)) break;
                string name, guid;
                if (TryParseLoading(line.Value, out name, out guid)) {
                    open = new ModLoadTime { Name = name, Guid = guid };
                    openTicks = line.Key;
                }
            }
            return times;
        }

        /// <summary>127567 reads as "127.6 s", 950 as "950 ms".</summary>
        public static string Seconds(double ms) {
            // 1000 ms or more shows in seconds with one decimal. Anything less is rounded to whole
            // milliseconds, so 999.6 still shows as "1000 ms".
            return ms >= 1000 ? (ms / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " s"
                              : ((int)Math.Round(ms)).ToString(CultureInfo.InvariantCulture) + " ms";
        }

        /// <summary>
        /// One summary line: the total and the slowest module, or null when there are no numbers.
        /// </summary>
        public static string Summary(IList<ModLoadTime> times) {
            if (times == null || times.Count == 0) return null;
            double total = 0;
            ModLoadTime slowest = null;
            foreach (ModLoadTime t in times) {
                total += t.Ms;
                // The strict comparison keeps the earliest module when two times are equal.
                if (slowest == null || t.Ms > slowest.Ms) slowest = t;
            }
            return "mods started in " + Seconds(total) + ", slowest " + slowest.Name + " " + Seconds(slowest.Ms);
        }

        public static List<string> Lines(IList<ModLoadTime> times) {
            var lines = new List<string>();
            if (times == null) return lines;
            for (int i = 0; i < times.Count; i++)
                lines.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ". " + times[i].Name + ": " + Seconds(times[i].Ms));
            return lines;
        }
    }
}
