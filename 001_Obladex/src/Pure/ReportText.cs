/*
 * Text helpers for reports: cutting a string to a UTF-8 byte budget, a short hexadecimal hash of a
 * string, and showing configuration values so that text values reveal only their length and hash.
 */
using System.Globalization;
using System.Text;

namespace Obladex.Pure
{
    internal static class ReportText
    {
        // Longest prefix that fits maxBytes as UTF-8, never splitting a character.
        public static string FitUtf8(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            if (maxBytes <= 0)
                return "";
            // No UTF-16 unit takes more than 3 UTF-8 bytes (a surrogate pair takes 4 for two
            // units), so when Length times 3 fits, the whole string fits without counting.
            if (s.Length * 3 <= maxBytes || Encoding.UTF8.GetByteCount(s) <= maxBytes)
                return s;
            int bytes = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int width;
                int units;
                // A valid pair is counted as one 4-byte character, so it is never cut in half.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    width = 4;
                    units = 2;
                }
                else if (char.IsSurrogate(c))
                {
                    width = 3;
                    units = 1;
                }
                else if (c < 0x80)
                {
                    width = 1;
                    units = 1;
                }
                else if (c < 0x800)
                {
                    width = 2;
                    units = 1;
                }
                else
                {
                    width = 3;
                    units = 1;
                }
                // For "aé€" with maxBytes 4: 'a' takes 1, 'é' 2 more for 3, '€' would reach 6, so
                // the result is "aé".
                if (bytes + width > maxBytes)
                    break;
                bytes += width;
                i += units;
            }
            return s.Substring(0, i);
        }

        // Short hash of the text, for showing a value without its content.
        public static string Fingerprint(string s)
        {
            // XORs each UTF-8 byte into the value and then multiplies, wrapping at 32 bits, and
            // prints eight zero-padded lowercase hex digits; null hashes the same as "".
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
            {
                hash ^= b;
                hash *= 16777619;
            }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        public static string ShowValue(ConfigValueKind kind, string value)
        {
            if (value == null)
                return "(none)";
            // Length counts UTF-16 units, not characters.
            if (kind == ConfigValueKind.Text)
                return "<text, " + value.Length + " chars, #" + Fingerprint(value) + ">";
            return value;
        }
    }
}
