/*
 * Checks a plugin settings file that has already been read into a CfgText against the settings the
 * mod has bound, and turns what it finds into report lines. Lines first reports the reader's own
 * problems from raw.Problems, then calls Check. Check looks each entry of raw.Last up among the
 * bound settings: a known entry has its value tested by CheckValue, an unknown one goes to
 * NearName for a likely intended setting, and the rest are only counted. Every value shown passes
 * through Shown, which masks it when its setting name looks secret, and through Short, which keeps
 * it to one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZensaTo.Shared
{
    /// <summary>
    /// What a setting has to look like for the number to mean anything.
    /// </summary>
    internal static class CfgValues
    {
        /// <summary>
        /// Put in place of the value whenever Shown masks a setting whose name looks secret.
        /// </summary>
        public const string Hidden = "(hidden)";

        /// <summary>BepInEx drops a value it cannot read as a whole or the mod rejects outright. Kept quiet on purpose.</summary>
        public static List<CfgFinding> Check(CfgText raw, IList<BoundSetting> bound, out int unusedCount)
        {
            List<CfgFinding> findings;
            findings = new List<CfgFinding>();
            unusedCount = 0;
            Dictionary<string, BoundSetting> byKey;
            string warning;
            string near;
            // Null input gives an empty list, with unusedCount left at 0.
            if (raw == null || bound == null)
            {
                return findings;
            }

            // Keys are built with CfgText.KeyOf so that they compare with the keys of raw.Last.
            // The comparison is ordinal, so a difference in capitals misses here and is left to
            // NearName. When two bound settings produce the same key, the later one wins.
            byKey = new Dictionary<string, BoundSetting>(StringComparer.Ordinal);
            foreach (BoundSetting b in bound)
            {
                byKey[CfgText.KeyOf(b.Section, b.Key)] = b;
            }

            // Only raw.Last is walked, so each key is judged once, by the entry raw.Last holds for
            // it; duplicates are reported separately in Lines.
            foreach (KeyValuePair<string, CfgRawEntry> kv in raw.Last)
            {
                CfgRawEntry r;
                r = kv.Value;
                BoundSetting setting;

                if (byKey.TryGetValue(kv.Key, out setting))
                {
                    warning = CheckValue(r.Value, setting);
                    if (warning != null)
                    {
                        findings.Add(new CfgFinding { Section = r.Section, Key = r.Key, Message = warning });
                    }

                    // A known setting never falls through to the name checks, even when its value
                    // passes.
                    continue;
                }

                // An entry with no bound setting is either explained by NearName or counted in
                // unusedCount; an unused entry gets no line of its own.
                near = NearName(r, bound);
                if (near != null)
                {
                    findings.Add(new CfgFinding { Section = r.Section, Key = r.Key, Message = near });
                }
                else
                {
                    unusedCount++;
                }
            }

            return findings;
        }

        /// <summary>
        /// Settings whose value is a password or similar and must never be shown. Matched on the name, not by whether the value looks like a secret.
        /// </summary>
        private static readonly string[] SecretWords =
        {
            "password", "passwd", "passphrase", "token", "secret", "webhook", "apikey", "api_key", "api key", "credential", "privatekey",
        };

        /// <summary>
        /// This is a case-insensitive substring match, so 'DiscordWebhookUrl' counts as secret and
        /// so does 'TokenCount'. A null name is not secret.
        /// </summary>
        public static bool IsSecret(string name)
        {
            if (name == null)
            {
                return false;
            }

            foreach (string word in SecretWords)
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Masking goes by the setting name and never by the value.
        /// </summary>
        private static string Shown(string key, string value)
        {
            return IsSecret(key) ? Hidden : Short(value);
        }

        /// <summary>
        /// Builds the report lines for one file: the reader's problems come first, in raw.Problems
        /// order, then Check's findings. unusedCount is passed straight through from Check. A
        /// problem kind that has no case here adds nothing.
        /// </summary>
        public static List<string> Lines(string file, CfgText raw, IList<BoundSetting> bound, out int unusedCount)
        {
            List<string> lines;
            lines = new List<string>();

            foreach (CfgProblem pr in raw.Problems)
            {
                switch (pr.Kind)
                {
                    case CfgProblemKind.NotASetting:
                        // Here Detail is the whole line, so it serves as both the name and the
                        // value, and a line that mentions a secret word is hidden entirely.
                        lines.Add(file + " line " + pr.Line + ": '" + Shown(pr.Detail, pr.Detail) + "' is not a setting; BepInEx skips this line");
                        break;
                    case CfgProblemKind.Duplicate:
                        lines.Add("[" + pr.Section + "] " + pr.Key + " is set twice (line " + pr.Line + ", " + pr.Detail + "); only the last one counts");
                        break;
                    case CfgProblemKind.NoName:
                        lines.Add(file + " line " + pr.Line + ": '" + Shown(pr.Detail, pr.Detail) + "' has no setting name");
                        break;
                }
            }

            foreach (CfgFinding f in Check(raw, bound, out unusedCount))
            {
                lines.Add("[" + f.Section + "] " + f.Key + " " + f.Message);
            }

            return lines;
        }

        /// <summary>
        /// Returns null when the text is acceptable, and otherwise a message starting with '=' that
        /// is printed after the section and key. The checks run in order: conversion, enum
        /// membership, a finite number, then the mod's own IsAllowed test, and the first failure
        /// wins. For example, 'abc' for an int setting fails conversion and reads "= 'abc' cannot
        /// be read as a whole number; ...".
        /// </summary>
        public static string CheckValue(string text, BoundSetting b)
        {
            object converted;
            string shown;
            string current;
            shown = Shown(b.Key, text);
            current = Shown(b.Key, b.Current);
            try
            {
                converted = b.Convert(text);
            }
            catch (Exception)
            {
                return "= '" + shown + "' cannot be read as " + TypeWord(b.SettingType) + "; BepInEx ignored it and the mod uses " + current;
            }

            Type type = b.SettingType;
            // Flags enums are skipped because a combination of flags is a valid value without
            // being a defined name.
            if (type != null && type.IsEnum && converted != null && !type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, converted))
            {
                return "= '" + shown + "' is not one of the choices (" + Short(string.Join(", ", Enum.GetNames(type))) + ")";
            }

            if (converted is float || converted is double)
            {
                double d;
                d = Convert.ToDouble(converted, CultureInfo.InvariantCulture);
                // A value that converted can still be NaN or infinite, and both are reported.
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    return "= '" + shown + "' is not a real number";
                }
            }

            if (b.IsAllowed != null)
            {
                bool ok;
                try
                {
                    ok = b.IsAllowed(converted);
                }
                catch (Exception)
                {
                    // A test that throws is treated as passing, so only a clear rejection is
                    // reported.
                    ok = true;
                }

                if (!ok)
                {
                    return "= '" + shown + "' is outside the allowed values (" + Short(b.AllowedText) + "); the mod uses " + current;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes three guesses, tried in order, and returns at the first that succeeds. First, a
        /// setting of this exact name in exactly one other section. Second, the same section and
        /// key ignoring capitals. Third, a single closest name in the same section within edit
        /// distance 2. Null means no guess, and Check then counts the entry as unused.
        /// </summary>
        private static string NearName(CfgRawEntry r, IList<BoundSetting> bound)
        {
            // A setting with exactly this name, but under a section the mod does not look in.
            List<BoundSetting> anySection;
            anySection = bound.Where(b => string.Equals(b.Key, r.Key, StringComparison.Ordinal) && !string.Equals(b.Section, r.Section, StringComparison.Ordinal)).ToList();
            // When two or more other sections hold the name there is no single place to point to,
            // so this guess is skipped.
            if (anySection.Count == 1)
            {
                BoundSetting b;
                b = anySection[0];
                return "= " + Shown(r.Key, r.Value) + " does nothing: the mod has no such setting in [" + r.Section + "]. It reads " + r.Key + " from [" + b.Section + "] (set to " + Shown(r.Key, b.Current) + " there). Probably left over from an older version of the mod, or put in the wrong section: delete it, or move the value to [" + b.Section + "] if you meant it";
            }

            // Same name as a setting, but the mod reads it with other capitals.
            foreach (BoundSetting b in bound)
            {
                if (string.Equals(b.Section, r.Section, StringComparison.OrdinalIgnoreCase) && string.Equals(b.Key, r.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return "is ignored: names are case-sensitive and the mod reads '" + b.Key + "'";
                }
            }

            // Short names are too easily close to another by chance.
            if (r.Key.Length < 6)
            {
                return null;
            }

            BoundSetting best;
            best = null;
            int bestDistance;
            bestDistance = int.MaxValue;
            int tied;
            tied = 0;
            // Only keys of at least six characters in the same section, matched ordinally, are
            // compared, and both are lowercased first. For example, 'MaxStakSize' against
            // 'MaxStackSize' scores 1. If another key also scored 1, tied becomes 2 and no name is
            // suggested.
            foreach (BoundSetting b in bound)
            {
                if (!string.Equals(b.Section, r.Section, StringComparison.Ordinal) || b.Key.Length < 6)
                {
                    continue;
                }

                int d;
                d = Distance(b.Key.ToLowerInvariant(), r.Key.ToLowerInvariant(), 2);
                if (d < bestDistance)
                {
                    best = b;
                    bestDistance = d;
                    tied = 1;
                }
                else if (d == bestDistance)
                {
                    tied++;
                }
            }

            if (best != null && bestDistance <= 2 && tied == 1)
            {
                return "is ignored: no setting has that name; did you mean '" + best.Key + "'?";
            }

            return null;
        }

        /// <summary>
        /// Computes the edit distance (insertions, deletions and substitutions) and stops early:
        /// any result above limit comes back as limit + 1. A length gap above limit settles it at
        /// once. Otherwise two rows are kept and swapped, and once every cell of a row exceeds
        /// limit no later row can come lower, so it returns. For example, 'kitten' against
        /// 'sitting' with limit 2 returns 3.
        /// </summary>
        public static int Distance(string a, string b, int limit)
        {
            if (Math.Abs(a.Length - b.Length) > limit)
            {
                return limit + 1;
            }

            int[] previous;
            int[] current;
            previous = new int[b.Length + 1];
            current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                int rowMin;
                rowMin = current[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost;
                    cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                    if (current[j] < rowMin)
                    {
                        rowMin = current[j];
                    }
                }

                if (rowMin > limit)
                {
                    return limit + 1;
                }

                int[] swap;
                swap = previous;
                previous = current;
                current = swap;
            }

            // After the final swap, the last row computed sits in previous.
            return previous[b.Length];
        }

        /// <summary>
        /// Gives the words for the type named in the cannot-be-read message; a type not listed here
        /// falls back to its short name.
        /// </summary>
        private static string TypeWord(Type t)
        {
            if (t == null)
            {
                return "a value";
            }

            if (t == typeof(bool))
            {
                return "true/false";
            }

            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte))
            {
                return "a whole number";
            }

            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
            {
                return "a number";
            }

            if (t.IsEnum)
            {
                return "one of the choices (" + Short(string.Join(", ", Enum.GetNames(t))) + ")";
            }

            return t.Name;
        }

        /// <summary>
        /// Null becomes an empty string. After RsLine.OneLine, text over 60 characters keeps its
        /// first 57 characters and gains '...', so the result is at most 60 characters long.
        /// </summary>
        public static string Short(string s)
        {
            if (s == null)
            {
                return "";
            }

            s = RsLine.OneLine(s);
            if (s.Length <= 60)
            {
                return s;
            }

            return s.Substring(0, 57) + "...";
        }
    }
}
