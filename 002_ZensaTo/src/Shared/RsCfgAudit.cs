/*
 * Parses a settings file's text into section, key and value entries, tracking the current
 * [section] header. Problems are recorded as it goes: lines without '=', empty keys, a section and
 * key seen twice, and names with forbidden characters. A forbidden character is Unreadable and
 * ends the parse at that line. Entries keeps every setting in file order; Last keeps only the
 * latest entry for each section and key.
 */
using System;
using System.Collections.Generic;

// Reads a .cfg line by line and lists the lines BepInEx would trip over.
namespace ZensaTo.Shared
{
    internal enum CfgProblemKind
    {
        Unreadable,     // BepInEx throws on this line: the file will not load at all
        NotASetting,    // a line with no '='
        Duplicate,      // same section and key twice - BepInEx writes back only the last
        NoName,         // an empty setting name
    }

    internal sealed class CfgProblem
    {
        public CfgProblemKind Kind;
        public int Line;
        public string Section;
        public string Key;
        public string Detail;
    }

    internal sealed class CfgRawEntry
    {
        public string Section;
        public string Key;
        public string Value;
        public int Line;
    }

    internal sealed class CfgText
    {
        public readonly List<CfgRawEntry> Entries = new List<CfgRawEntry>();
        public readonly List<CfgProblem> Problems = new List<CfgProblem>();
        /// <summary>
        /// Keyed by KeyOf(section, key).
        /// </summary>
        public readonly Dictionary<string, CfgRawEntry> Last = new Dictionary<string, CfgRawEntry>(StringComparer.Ordinal);

        /// <summary>
        /// True when Parse stopped at an Unreadable line; nothing after that line was checked.
        /// </summary>
        public bool Fatal
        {
            get
            {
                foreach (CfgProblem p in Problems) if (p.Kind == CfgProblemKind.Unreadable) return true;
                return false;
            }
        }

        static readonly char[] InvalidNameChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>
        /// The text is split on '\n', so neither part can hold one. For that reason the joined key
        /// never mixes up two different pairs.
        /// </summary>
        public static string KeyOf(string section, string key) { return section + "\n" + key; }

        /// <summary>
        /// Returning the result lets Parse stop at the first Unreadable line with one statement.
        /// </summary>
        static CfgText Fail(CfgText result, int line, string section, string key, string detail)
        {
            result.Problems.Add(new CfgProblem { Kind = CfgProblemKind.Unreadable, Line = line, Section = section, Key = key, Detail = detail });
            return result;
        }

        public static CfgText Parse(string text)
        {
            var result = new CfgText();
            if (text == null) return result;
            // Splitting on '\n' alone still handles CRLF files, because Trim removes the trailing
            // '\r'. Reported line numbers start at 1.
            string[] lines = text.Split('\n');
            string section = string.Empty;

            for (int i = 0; i < lines.Length; i++)
            {
                int number = i + 1;
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                // A bracketed line sets the section for every setting until the next header.
                // Settings before any header go to section "".
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // "[]" gives an empty section name, which NameProblem accepts. "[ x ]" keeps "
                    // x " and fails the space check.
                    section = line.Substring(1, line.Length - 2);
                    string bad = NameProblem(section);
                    if (bad != null) return Fail(result, number, section, null, "section name [" + section + "] " + bad);
                    continue;
                }

                // Splits only at the first '=', so "a=b=c" gives key "a" and value "b=c".
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    result.Problems.Add(new CfgProblem { Kind = CfgProblemKind.NotASetting, Line = number, Section = section, Detail = line });
                else
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    // The key is already trimmed, so only the character check can fail here.
                    string bad = NameProblem(key);
                    if (bad != null) return Fail(result, number, section, key, "setting name '" + key + "' " + bad);
                    // NameProblem lets "" pass, so an empty key lands here as a non-fatal NoName.
                    if (key.Length == 0)
                        result.Problems.Add(new CfgProblem { Kind = CfgProblemKind.NoName, Line = number, Section = section, Detail = line });
                    else
                    {
                        var entry = new CfgRawEntry { Section = section, Key = key, Value = value, Line = number };
                        string id = KeyOf(section, key);
                        CfgRawEntry previous;
                        // Both entries stay in Entries, while Last moves to the later one; Detail
                        // points back to the earlier line.
                        if (result.Last.TryGetValue(id, out previous))
                            result.Problems.Add(new CfgProblem
                            {
                                Kind = CfgProblemKind.Duplicate, Line = number, Section = section, Key = key,
                                Detail = "also on line " + previous.Line
                            });
                        result.Last[id] = entry;
                        result.Entries.Add(entry);
                    }
                }
            }
            return result;
        }

        // "" is allowed here; an empty setting name is reported as NoName, not fatal.
        public static string NameProblem(string name)
        {
            if (name == null) return "is missing";
            if (name != name.Trim()) return "starts or ends with a space";
            int at = name.IndexOfAny(InvalidNameChars);
            if (at >= 0)
            {
                char ch = name[at];
                // A tab is named as TAB because a literal tab would be invisible in the log.
                return "contains the character " + (ch == '\t' ? "TAB" : "'" + ch + "'") + ", which BepInEx does not allow";
            }
            return null;
        }
    }
}
