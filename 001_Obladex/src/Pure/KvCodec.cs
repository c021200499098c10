/*
 * Turns a string dictionary into a line-based text and parses it back. Write checks limits, sorts
 * keys ordinally and escapes each pair. TryRead reverses that: FindSeparator locates each split
 * and TryUnescape undoes the escapes. TryRead reports the first bad line instead of throwing.
 * Escape and TryUnescape must stay in step, so every sequence Escape emits is one TryUnescape
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    // A key=value file format: a header line, then escaped lines sorted by key so two writes of
    // the same set are byte-identical. Plain .NET so the unit tests reach it.
    public static class KvCodec
    {
        public const string Header = "obladex-kv 1";
        public const int MaxEntries = 100000;
        public const int MaxKeyChars = 512;
        public const int MaxValueChars = 1024 * 1024;

        /// <summary>
        /// Throws on null data, too many entries, an empty or overlong key, or an overlong value. A
        /// null value is written as empty. Example: {"b":"2","a=x":"1\n"} gives the header line,
        /// then a\=x=1\n, then b=2.
        /// </summary>
        public static string Write(IDictionary<string, string> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Count > MaxEntries)
            {
                throw new ArgumentException("more than " + MaxEntries + " entries");
            }
            var keys = new List<string>(data.Keys);
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || key.Length > MaxKeyChars)
                {
                    throw new ArgumentException("key is empty or longer than " + MaxKeyChars);
                }
                string value = data[key] ?? "";
                if (value.Length > MaxValueChars)
                {
                    throw new ArgumentException("value of '" + key + "' is longer than " + MaxValueChars);
                }
                Escape(sb, key, true);
                sb.Append('=');
                Escape(sb, value, false);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static bool TryRead(string text, out Dictionary<string, string> data, out string error)
        {
            data = null;
            error = null;
            if (text == null)
            {
                error = "no text";
                return false;
            }
            // CRLF is folded to LF first, so either line ending parses alike. The header line must
            // match exactly, with nothing after it.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0] != Header)
            {
                error = "missing header '" + Header + "'";
                return false;
            }
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                // Skipping blank lines also absorbs the empty piece after the final newline that
                // Write emits.
                if (line.Length == 0)
                {
                    continue;
                }
                int separator = FindSeparator(line);
                if (separator <= 0)
                {
                    error = "line " + (i + 1) + " has no key";
                    return false;
                }
                string key;
                string value;
                if (!TryUnescape(line.Substring(0, separator), out key) ||
                    !TryUnescape(line.Substring(separator + 1), out value))
                {
                    error = "line " + (i + 1) + " has a bad escape";
                    return false;
                }
                // Lengths are checked on the unescaped text, the same text Write measured.
                if (key.Length > MaxKeyChars || value.Length > MaxValueChars)
                {
                    error = "line " + (i + 1) + " is too long";
                    return false;
                }
                if (result.Count >= MaxEntries)
                {
                    error = "more than " + MaxEntries + " entries";
                    return false;
                }
                // When a key repeats, the later line's value wins.
                result[key] = value;
            }
            data = result;
            return true;
        }

        /// <summary>
        /// '=' is escaped only in keys. The reader splits at the first unescaped '=', so any '='
        /// after it already belongs to the value.
        /// </summary>
        private static void Escape(StringBuilder sb, string s, bool isKey)
        {
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '=':
                        if (isKey)
                        {
                            sb.Append("\\=");
                        }
                        else
                        {
                            sb.Append('=');
                        }
                        break;
                    default: sb.Append(c); break;
                }
            }
        }

        private static int FindSeparator(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                // A backslash skips the character after it, so an escaped '=' in a key is never
                // taken as the separator.
                if (line[i] == '\\')
                {
                    i++;
                    continue;
                }
                if (line[i] == '=')
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool TryUnescape(string s, out string result)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                // A lone trailing backslash, or one before anything other than a backslash, n, r
                // or =, makes the whole line invalid.
                if (++i >= s.Length)
                {
                    result = null;
                    return false;
                }
                switch (s[i])
                {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case '=': sb.Append('='); break;
                    default:
                        result = null;
                        return false;
                }
            }
            result = sb.ToString();
            return true;
        }
    }
}
