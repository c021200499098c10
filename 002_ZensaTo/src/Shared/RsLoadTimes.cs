/*
 * Parses BepInEx's "Loading [...]" lines and turns timestamped marker lines into per-mod start
 * times, then formats them. Compute walks the (tick, message) pairs in arrival order. Each mod's
 * time runs from its Loading line to whatever line comes next, and the walk ends at the
 * startup-complete line. Summary and Lines turn the result into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// How long each mod took to start, from the lines BepInEx itself prints. No
// patch - BepInEx's own "Loading [Name x.y.z]" lines are timed and the gaps
// between them measured; the output is a line per mod plus one summary line.
namespace ZensaTo.Shared
{
    internal sealed class ModLoadTime
    {
        public string Name;
        public string Guid;
        public double Ms;
    }

    internal static class LoadTimes
    {
        // BepInEx prints this before each plugin it starts.
        public const string LoadingPrefix = "Loading [";
        // The last line BepInEx prints once all plugins are started.
        public const string CompletePrefix = "Chainloader startup complete";

        public static bool IsMarker(string message)
        {
            return message != null
                && (message.StartsWith(LoadingPrefix, StringComparison.Ordinal)
                    || message.StartsWith(CompletePrefix, StringComparison.Ordinal));
        }

        // "Loading [Valheim Plus 0.9.12.3]" / with a guid: "Loading [Valheim Plus 0.9.12.3] (dalsalix.valheimplus)"
        public static bool TryParseLoading(string message, out string name, out string guid)
        {
            name = null; guid = null;
            if (message == null || !message.StartsWith(LoadingPrefix, StringComparison.Ordinal)) return false;
            // Uses the guid form only when the message also ends with ')'. For "Loading [A 1.0]
            // (x.y)", end is the index of "] (", the guid is "x.y" and the name is "A 1.0".
            int end = message.LastIndexOf("] (", StringComparison.Ordinal);
            if (end > 0 && message.EndsWith(")", StringComparison.Ordinal))
            {
                guid = message.Substring(end + 3, message.Length - end - 4).Trim();
                if (guid.Length == 0) guid = null;
            }
            else
            {
                // Without a guid, the name runs up to the last ']'. A message with no ']' is
                // rejected.
                end = message.LastIndexOf(']');
                if (end < 0) return false;
            }
            name = message.Substring(LoadingPrefix.Length, end - LoadingPrefix.Length).Trim();
            return name.Length > 0;
        }

        // ticksPerSecond is Stopwatch.Frequency from whichever run wrote the
        // pairs - the difference of two readings is stable, its absolute value
        // is not.
        public static List<ModLoadTime> Compute(IList<KeyValuePair<long, string>> lines, long ticksPerSecond)
        {
            var times = new List<ModLoadTime>();
            // A non-positive frequency would divide by zero or flip signs, so it gives an empty
            // list.
            if (lines == null || ticksPerSecond <= 0) return times;
            ModLoadTime current = null;
            long since = 0;
            foreach (KeyValuePair<long, string> line in lines)
            {
                if (current != null)
                {
                    // For ticks 1000 then 3500 at a frequency of 10000, the mod took 2500 * 1000 /
                    // 10000 = 250 ms.
                    current.Ms = (line.Key - since) * 1000.0 / ticksPerSecond;
                    // Negative gaps are clamped to 0.
                    if (current.Ms < 0) current.Ms = 0;
                    times.Add(current);
                    current = null;
                }
                // The open mod was already timed above, so the complete line closes it before the
                // walk ends. A Loading line that comes last in the list gets no entry.
                if (line.Value != null && line.Value.StartsWith(CompletePrefix, StringComparison.Ordinal)) break;
                string name, guid;
                if (TryParseLoading(line.Value, out name, out guid))
                {
                    current = new ModLoadTime { Name = name, Guid = guid };
                    since = line.Key;
                }
            }
            return times;
        }

        public static string Seconds(double ms)
        {
            // Under a second, rounds to whole milliseconds; 999.6 shows as "1000 ms". From 1000
            // up, shows one decimal of seconds, so 1534 gives "1.5 s".
            if (ms < 1000) return ((int)Math.Round(ms)).ToString(CultureInfo.InvariantCulture) + " ms";
            return (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        public static string Summary(IList<ModLoadTime> times)
        {
            if (times == null || times.Count == 0) return null;
            double total = 0;
            ModLoadTime slowest = null;
            foreach (ModLoadTime t in times)
            {
                total += t.Ms;
                // On a tie, the earlier mod stays the slowest.
                if (slowest == null || t.Ms > slowest.Ms) slowest = t;
            }
            // The total is the sum of the per-mod gaps.
            return "mods started in " + Seconds(total) + ", slowest " + slowest.Name + " " + Seconds(slowest.Ms);
        }

        // One line per mod, in start order.
        public static List<string> Lines(IList<ModLoadTime> times)
        {
            var lines = new List<string>();
            if (times == null) return lines;
            for (int i = 0; i < times.Count; i++)
                lines.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ". " + times[i].Name + ": " + Seconds(times[i].Ms));
            return lines;
        }
    }
}
