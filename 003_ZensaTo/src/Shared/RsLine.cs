/*
 * Writes and reads the lines of obladex.log. Format builds "HH:mm:ss [TAG    ] text": the tag is
 * upper-cased, then cut or padded to seven characters, and OneLine flattens the text. TryParse
 * checks the fixed positions that layout produces and splits a line back into time, tag and text.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZensaTo.Shared {
    /// <summary>
    /// One event as written to obladex.log: a local clock time, a tag of at most seven
    /// characters in brackets, then the message on one line.
    /// </summary>
    internal struct RsLine {
        public string Time, Tag, Text;

        public static string Format(DateTime time, string tag, string text) {
            // A null tag becomes INFO. "warning" shows as "WARNING", and a longer tag such as
            // "information" is cut to "INFORMA".
            string shown = (tag ?? "INFO").ToUpperInvariant();
            if (shown.Length > RsTags.Width) shown = shown.Substring(0, RsTags.Width);
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + shown.PadRight(RsTags.Width) + "] " + OneLine(text);
        }

        /// <summary>
        /// The message on one line: line breaks, tabs and control characters become a single
        /// space, and anything past 300 characters is cut with "...".
        /// </summary>
        public static string OneLine(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(Math.Min(text.Length, 300));
            bool gap = false;
            foreach (char c in text) {
                if (c == '\r' || c == '\n' || c == '\t' || char.IsControl(c)) {
                    // A run of breaks or control characters collapses to one space. Leading ones
                    // are dropped, and gap is also set after a typed space, so a break right after
                    // a space adds nothing.
                    if (!gap && sb.Length > 0) { sb.Append(' '); gap = true; }
                } else {
                    sb.Append(c);
                    gap = c == ' ';
                    // On reaching 300 characters, the text is cut to 297 and "..." is added, so
                    // the result is exactly 300 long.
                    if (sb.Length >= 300) { sb.Length = 297; sb.Append("..."); break; }
                }
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads a line written by <see cref="Format"/>: "HH:mm:ss [TAG] text", with the tag's
        /// closing bracket no later than column 18.
        /// </summary>
        public static bool TryParse(string line, out RsLine parsed) {
            parsed = default(RsLine);
            // A time needs colons at positions 2 and 5, a space at 8 and '[' at 9. Format always
            // puts ']' at position 17.
            if (line == null || line.Length < 19 || line[2] != ':' || line[5] != ':' || line[8] != ' ' || line[9] != '[')
                return false;
            int close = line.IndexOf(']', 10);
            if (close < 0 || close > 18) return false;
            parsed.Time = line.Substring(0, 8);
            parsed.Tag = line.Substring(10, close - 10).Trim();
            // The text starts two past ']', skipping the separating space.
            parsed.Text = close + 2 <= line.Length ? line.Substring(Math.Min(close + 2, line.Length)) : "";
            // A tag that is blank after trimming rejects the line.
            return parsed.Tag.Length > 0;
        }
    }
}
