/*
 * Reads a config file line by line and notes each problem without changing the file. Sections and
 * "key = value" pairs are collected into Entries, and Last keeps the latest line per section and
 * key. Problems that make the whole file unreadable stop the read at once, and Fatal reports
 * whether that happened. NameProblem decides which section and setting names cause such a stop.
 */
using System;
using System.Collections.Generic;

namespace ZensaTo.Shared
{
    // What is wrong with a config file, found by reading it the way BepInEx reads it.
    internal enum CfgProblemKind
    {
        /// <summary>
        /// Parse stops at the first Unreadable problem, so there is at most one, and it is the last
        /// in Problems.
        /// </summary>
        Unreadable,
        /// <summary>
        /// A non-blank line that is neither a comment nor a section and has no '='. "[General] #
        /// note" lands here because it does not end with ']'.
        /// </summary>
        NotASetting,
        /// <summary>
        /// A line with '=' and nothing before it, such as "= 5".
        /// </summary>
        NoName,
        /// <summary>
        /// A later line repeats a section and key; Last then holds the later one.
        /// </summary>
        Duplicate,
    }

    // One problem in a config file.
    //   Kind       what is wrong; Unreadable means BepInEx rejects the whole file.
    //   Line       1-based line number.
    //   Section    the section the line is in.
    //   Key        the setting's name, when it has one.
    //   Detail     text for the player.
    internal sealed class CfgProblem
    {
        public CfgProblemKind Kind;
        public int Line;
        public string Section;
        public string Key;
        public string Detail;
    }

    // One "key = value" line as written in the file.
    internal sealed class CfgRawEntry
    {
        public string Section;
        public string Key;
        public string Value;
        public int Line;
    }

    internal sealed class CfgText
    {
        /// <summary>
        /// Every accepted setting in file order, repeats included.
        /// </summary>
        public readonly List<CfgRawEntry> Entries = new List<CfgRawEntry>();

        /// <summary>
        /// In line order, since lines are read top to bottom.
        /// </summary>
        public readonly List<CfgProblem> Problems = new List<CfgProblem>();

        // The last entry per section and key.
        public readonly Dictionary<string, CfgRawEntry> Last =
            new Dictionary<string, CfgRawEntry>(StringComparer.Ordinal);

        // Characters BepInEx does not allow in a section or setting name.
        private static readonly char[] InvalidNameChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        // True when BepInEx would reject the whole file.
        public bool Fatal
        {
            get
            {
                foreach (CfgProblem p in Problems)
                {
                    if (p.Kind == CfgProblemKind.Unreadable)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // The key into Last for a section and setting name.
        public static string KeyOf(string section, string key)
        {
            return section + "\n" + key;
        }

        // Reads a config file; stops at the first problem that makes the whole file unreadable.
        public static CfgText Parse(string text)
        {
            CfgText cfg = new CfgText();
            if (text == null)
            {
                return cfg;
            }

            // Trim also removes the CR of CRLF endings. Line numbers count every line, blanks and
            // comments included.
            string[] lines = text.Split('\n');
            // Settings before the first header get the section "".
            string section = string.Empty;
            for (int i = 0; i < lines.Length; i++)
            {
                int number = i + 1;
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    // The inner text is not trimmed: "[ General ]" gives " General ", which
                    // NameProblem rejects, making the file Unreadable.
                    section = line.Substring(1, line.Length - 2);
                    string reason = NameProblem(section);
                    if (reason != null)
                    {
                        cfg.Problems.Add(new CfgProblem
                        {
                            Kind = CfgProblemKind.Unreadable, Line = number, Section = section,
                            Detail = "section name [" + section + "] " + reason,
                        });
                        return cfg;
                    }
                    continue;
                }

                // Split only at the first '=', so "a = b = c" gives key "a" and value "b = c".
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                {
                    cfg.Problems.Add(new CfgProblem
                    {
                        Kind = CfgProblemKind.NotASetting, Line = number, Section = section,
                        Detail = line,
                    });
                    continue;
                }

                string key = parts[0].Trim();
                string value = parts[1].Trim();
                // The key is already trimmed and holds no '=', so this check catches characters
                // such as '"', '[' or TAB.
                string problem = NameProblem(key);
                if (problem != null)
                {
                    cfg.Problems.Add(new CfgProblem
                    {
                        Kind = CfgProblemKind.Unreadable, Line = number, Section = section, Key = key,
                        Detail = "setting name '" + key + "' " + problem,
                    });
                    return cfg;
                }
                // An empty key passes NameProblem, so "= 5" ends up as NoName rather than
                // Unreadable.
                if (key.Length == 0)
                {
                    cfg.Problems.Add(new CfgProblem
                    {
                        Kind = CfgProblemKind.NoName, Line = number, Section = section, Detail = line,
                    });
                    continue;
                }

                CfgRawEntry e = new CfgRawEntry { Section = section, Key = key, Value = value, Line = number };
                string identity = section + "\n" + key;
                CfgRawEntry earlier;
                if (cfg.Last.TryGetValue(identity, out earlier))
                {
                    cfg.Problems.Add(new CfgProblem
                    {
                        Kind = CfgProblemKind.Duplicate, Line = number, Section = section, Key = key,
                        Detail = "also on line " + earlier.Line.ToString(),
                    });
                }
                cfg.Last[identity] = e;
                cfg.Entries.Add(e);
            }
            return cfg;
        }

        // Why a name would make BepInEx reject the whole file; null when it is accepted.
        public static string NameProblem(string name)
        {
            if (name == null)
            {
                return "is missing";
            }
            // Any leading or trailing whitespace counts, not just spaces.
            if (name != name.Trim())
            {
                return "starts or ends with a space";
            }
            int bad = name.IndexOfAny(InvalidNameChars);
            if (bad >= 0)
            {
                char c = name[bad];
                // TAB is spelled out because the character itself would not show.
                return "contains the character " + (c == '\t' ? "TAB" : "'" + c + "'") +
                       ", which BepInEx does not allow";
            }
            return null;
        }
    }
}
