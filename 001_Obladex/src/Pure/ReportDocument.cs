/*
 * Text helpers around a report. ReportDocument collects sections and lines and applies the byte
 * cap only in ToText, through Cap. ReportFiles names a report by UTC time, resolves clashes
 * through an existence test the caller supplies, and picks the oldest matching names to delete.
 * RecentLines is a locked ring buffer of the latest log lines, and TrafficCounter keeps plain
 * totals. The classes share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obladex.Pure
{
    /// <summary>
    /// Builds the text of a report. Every absent value is written as an explicit
    /// "(none)", so an absent config entry is never mistaken for an empty one in
    /// the middle of a log.
    /// </summary>
    internal sealed class ReportDocument
    {
        /// <summary>A report over one MiB is cut down.</summary>
        public const int MaxBytes = 1024 * 1024;

        /// <summary>
        /// Each element is one line without its terminator; Line splits multi-line text to keep it
        /// so.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public int LineCount { get { return _lines.Count; } }

        public void Section(string name)
        {
            // A blank line separates sections, but none precedes the first.
            if (_lines.Count > 0) _lines.Add("");
            _lines.Add("== " + name + " ==");
        }

        public void Line(string text)
        {
            if (text == null) { _lines.Add(""); return; }
            // CRLF is replaced first so it makes one break, not two; a lone CR then also counts as
            // a break.
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                _lines.Add(line);
        }

        public void Line(string label, object value)
        {
            // Invariant culture keeps output the same on every machine, so 1.5 never prints as
            // "1,5".
            Line(label + ": " + (value == null ? "(none)" : Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        public string ToText()
        {
            // The appended "\n" makes the text end with a newline, which Cap's split turns into a
            // trailing empty element.
            return Cap(string.Join("\n", _lines.ToArray()) + "\n", MaxBytes);
        }

        /// <summary>Cuts the text to at most <paramref name="maxBytes"/>, whole lines only.</summary>
        public static string Cap(string text, int maxBytes = MaxBytes)
        {
            text = text ?? "";
            if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;

            string[] lines = text.Split('\n');
            // Example: maxBytes 100 gives budget 52. Lines of 30 bytes cost 31 with their newline,
            // so the first fits at 31, the second would reach 62, and kept stays at 1.
            int budget = Math.Max(0, maxBytes - 48); // room for the marker line and a broken UTF-8 tail
            StringBuilder sb = new StringBuilder();
            int bytes = 0;
            int kept = 0;
            while (kept < lines.Length)
            {
                int added = Encoding.UTF8.GetByteCount(lines[kept]) + 1;
                if (bytes + added > budget) break;
                sb.Append(lines[kept]).Append('\n');
                bytes += added;
                kept++;
            }
            // Only reached when even the first line exceeds the budget; one byte is held back for
            // its newline.
            if (kept == 0 && lines.Length > 0)
            {
                // A single enormous line: keep a head of it rather than nothing.
                sb.Append(ReportText.FitUtf8(lines[0], budget - 1)).Append('\n');
                kept = 1;
            }
            // The count includes the empty element left by a trailing newline.
            sb.Append("... cut: ").Append(lines.Length - kept).Append(" more lines\n");
            // This last pass bounds the whole result, marker included, by maxBytes.
            return ReportText.FitUtf8(sb.ToString(), maxBytes);
        }
    }

    /// <summary>
    /// File names for generated reports, and the rules for keeping the newest few:
    ///   obladex-report-20260706-142503.txt
    /// </summary>
    internal static class ReportFiles
    {
        public const string Prefix = "obladex-report-";

        /// <summary>
        /// The run suffix takes 1 to 6 digits. Names from Unique with "-2" to "-999" match it, but
        /// its eight-character GUID fallback never does, so those files are never pruned.
        /// </summary>
        private static readonly Regex NamePattern = new Regex(
            @"^obladex-report-(\d{8})-(\d{6})(?:-(\d{1,6}))?\.txt$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string FileName(DateTime utc)
        {
            // Resolution is one second, so two reports in the same second collide; Unique handles
            // that.
            return Prefix + utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
        }

        /// <summary>
        /// Clock times repeat. If <paramref name="name"/> already exists, the
        /// caller gets name-2.txt and so on instead of overwriting a report.
        /// </summary>
        public static string Unique(string name, Func<string, bool> exists)
        {
            // With a null test the name comes back unchanged.
            if (exists == null || !exists(name)) return name;
            string stem = name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4) : name;
            for (int n = 2; n < 1000; n++)
            {
                string candidate = stem + "-" + n + ".txt";
                if (!exists(candidate)) return candidate;
            }
            return stem + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
        }

        public static bool IsReportName(string name)
        {
            return name != null && NamePattern.IsMatch(name);
        }

        /// <summary>
        /// The reports to delete so that at most <paramref name="keep"/> remain.
        /// Only names in our own format are eligible, newest are kept.
        /// </summary>
        public static List<string> ToDelete(IEnumerable<string> names, int keep)
        {
            List<KeyValuePair<string, string>> dated = new List<KeyValuePair<string, string>>();
            if (names != null)
                foreach (string name in names)
                {
                    Match m = name == null ? null : NamePattern.Match(name);
                    if (m == null || !m.Success) continue;
                    // A name without a run number sorts as run 1.
                    string run = m.Groups[3].Success ? m.Groups[3].Value.PadLeft(6, '0') : "000001";
                    dated.Add(new KeyValuePair<string, string>(m.Groups[1].Value + m.Groups[2].Value + run, name));
                }
            // yyyyMMdd + HHmmss + run: oldest first.
            dated.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            List<string> stale = new List<string>();
            // If keep exceeds the count, drop is negative and nothing is listed; a negative keep
            // counts as zero, so every report is listed.
            int drop = dated.Count - Math.Max(0, keep);
            for (int i = 0; i < drop; i++) stale.Add(dated[i].Value);
            return stale;
        }
    }

    /// <summary>
    /// The last log lines, kept in memory. Safe to use from several threads.
    /// </summary>
    internal sealed class RecentLines
    {
        /// <summary>
        /// _next is the slot written next and _count the filled slots, up to capacity; once full,
        /// each Add overwrites the oldest line.
        /// </summary>
        private readonly string[] _ring;
        private int _next;
        private int _count;
        private readonly object _lock = new object();

        public RecentLines(int capacity)
        {
            // At least one slot, so the modulo never divides by zero.
            _ring = new string[Math.Max(1, capacity)];
        }

        public int Capacity { get { return _ring.Length; } }

        public int Count { get { lock (_lock) return _count; } }

        public void Add(string line)
        {
            lock (_lock)
            {
                _ring[_next] = line ?? "";
                _next = (_next + 1) % _ring.Length;
                if (_count < _ring.Length) _count++;
            }
        }

        public List<string> ToList()
        {
            lock (_lock)
            {
                List<string> result = new List<string>(_count);
                // Example: capacity 3 after five adds gives _next 2 and _count 3. Reading starts
                // at slot 2 with the third line, then slots 0 and 1 with the fourth and fifth.
                int oldest = (_next - _count + _ring.Length) % _ring.Length;
                for (int i = 0; i < _count; i++) result.Add(_ring[(oldest + i) % _ring.Length]);
                return result;
            }
        }

        public void Clear()
        {
            lock (_lock) { _next = 0; _count = 0; Array.Clear(_ring, 0, _ring.Length); }
        }
    }

    /// <summary>
    /// Message and byte counts over a network connection, sent and received
    /// counted apart, plus refused messages.
    /// </summary>
    internal sealed class TrafficCounter
    {
        public long MessagesSent;
        public long BytesSent;
        public long MessagesReceived;
        public long BytesReceived;
        public long Refused;

        /// <summary>
        /// A negative size adds no bytes but still counts the message.
        /// </summary>
        public void Sent(int bytes) { MessagesSent++; BytesSent += Math.Max(0, bytes); }
        public void Received(int bytes) { MessagesReceived++; BytesReceived += Math.Max(0, bytes); }
        public void Refuse() { Refused++; }
    }
}
