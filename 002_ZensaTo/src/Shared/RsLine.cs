/*
 * Builds and reads the fixed-layout lines of the shared log. Format produces "HH:mm:ss [TAG    ]
 * text": the tag is upper-cased, then cut or padded to RsTags.Width, and the text is flattened by
 * OneLine. TryParse splits such a line back into its time, tag and text.
 */
using System;
using System.Globalization;
using System.Text;

// The format of the one shared log.
namespace ZensaTo.Shared
{
    // One line of obladex.log, split into the three things it holds.
    internal struct RsLine
    {
        public string Time;
        public string Tag;
        public string Text;

        public static string Format(DateTime time, string tag, string text)
        {
            string t = (tag ?? RsTags.Info).ToUpperInvariant();
            // A null tag becomes INFO, and a longer tag is cut so the text column always starts at
            // the same place.
            if (t.Length > RsTags.Width) t = t.Substring(0, RsTags.Width);
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + t.PadRight(RsTags.Width) + "] " + OneLine(text);
        }

        public static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(Math.Min(text.Length, 300));
            bool gap = false;
            foreach (char ch in text)
            {
                // Line breaks, tabs and other control characters are not written out; a run of
                // them becomes one space, and none is added at the start.
                if (ch == '\r' || ch == '\n' || ch == '\t' || char.IsControl(ch))
                {
                    if (!gap && sb.Length > 0) { sb.Append(' '); gap = true; }
                    continue;
                }
                sb.Append(ch);
                gap = ch == ' ';
                // Caps the text at 300 characters: 297 kept plus "...", so a flooding message
                // cannot stretch one log line without limit.
                if (sb.Length >= 300) { sb.Length = 297; sb.Append("..."); break; }
            }
            return sb.ToString().TrimEnd();
        }

        public static bool TryParse(string line, out RsLine parsed)
        {
            parsed = default(RsLine);
            // hh:mm:ss [TAG    ] text
            if (line == null || line.Length < 19 || line[2] != ':' || line[5] != ':'
                || line[8] != ' ' || line[9] != '[') return false;
            int close = line.IndexOf(']', 10);
            // The ']' must fall no later than one past the padded tag, so a ']' inside the text is
            // not taken as the tag's end.
            if (close < 0 || close > 10 + RsTags.Width + 1) return false;
            parsed.Time = line.Substring(0, 8);
            parsed.Tag = line.Substring(10, close - 10).Trim();
            // Skips the "] " so that Text starts at the first character of the message.
            parsed.Text = close + 2 <= line.Length ? line.Substring(Math.Min(close + 2, line.Length)) : string.Empty;
            return parsed.Tag.Length > 0;
        }
    }
}
