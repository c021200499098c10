/*
 * Masks sensitive text in two stages, after e-mail addresses are masked whole. The first stage
 * replaces secrets registered one at a time through Add, each with its own placeholder. The second
 * runs fixed patterns for platform IDs, file paths and IPv4 and IPv6 addresses. Add only compiles and stores patterns;
 * nothing is replaced until Clean runs, and Clean uses every secret added before it. The secret
 * list is per instance, while the generic patterns are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Obladex.Pure
{
    /// <summary>
    /// Takes raw secrets out of report text.
    /// </summary>
    internal sealed class ReportScrubber
    {
        // Each secret gets a pattern that also rejects letters or digits on
        // either side. "Admin" must not cut "Administrators" in two.
        public const int MinSecretLength = 3;

        // The stop-word list keeps ordinary words from being cut out of text.
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "server", "local", "admin", "admins", "client", "clients", "player",
            "players", "host", "world", "game", "user", "report", "obladex",
            "mod", "mods", "none", "true", "false", "unknown", "steam", "value", "values", "config",
            "version", "session", "peer", "peers", "net", "ping", "the", "and",
            "not", "yes", "path", "text", "chars", "bepinex", "plugins",
            "general", "warning", "error", "info", "debug", "section", "key", "id", "ip",
        };

        // Platform identifiers often carry their own prefix, so a known prefix
        // followed by letters or digits is recognisable as one.
        private static readonly Regex[] PlatformPatterns = new[]
        {
            new Regex(@"\b(?:Steam|Xbox|PlayFab|PSN|None)_[A-Za-z0-9]+", RegexOptions.CultureInvariant),
            new Regex(@"\b7656119\d{10}\b", RegexOptions.CultureInvariant), // SteamID64
            new Regex(@"\b\d{15,20}\b", RegexOptions.CultureInvariant), // Xbox id or another long number id
            new Regex(@"\b[0-9A-F]{16}\b", RegexOptions.CultureInvariant), // PlayFab hex id
        };
        /// <summary>
        /// Paired by index with PlatformPatterns, so both arrays must keep the same length and
        /// order. The SteamID64 pattern runs before the plain long-number one: 76561190000000001
        /// has 17 digits and would otherwise become "&lt;id&gt;".
        /// </summary>
        private static readonly string[] PlatformPlaceholders = { "<platform-id>", "<steam-id>", "<id>", "<playfab-id>" };

        private static readonly Regex Email = new Regex(
            @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
        private static readonly Regex WindowsPath = new Regex(
            @"\b[A-Za-z]:[\\/]\S*", RegexOptions.CultureInvariant);
        private static readonly Regex UncPath = new Regex(
            @"\\\\\S+", RegexOptions.CultureInvariant);
        private static readonly Regex HomePath = new Regex(
            @"/(?:home|Users|root)/\S*", RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookarounds reject a dot or word character on either side, so the four numbers must
        /// stand alone. An optional port is swallowed into the match.
        /// </summary>
        private static readonly Regex IPv4 = new Regex(
            @"(?<![\w.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?::\d{1,5})?(?![\w.])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Groups may be empty, so a compressed form such as 2001:db8::1 matches; Clean's evaluator
        /// drops runs of bare colons.
        /// </summary>
        private static readonly Regex IPv6 = new Regex(
            @"(?<![\w:])(?:[0-9A-Fa-f]{0,4}:){3,7}[0-9A-Fa-f]{0,4}(?![\w:])", RegexOptions.CultureInvariant);

        private sealed class Secret
        {
            public string Text;
            public string Placeholder;
            public Regex Pattern;
        }

        private readonly List<Secret> _secrets = new List<Secret>();

        /// <summary>Adds a secret to hide. Returns false for values that would over-cut text or are already known.</summary>
        public bool Add(string secret, string placeholder)
        {
            if (secret == null) return false;
            secret = secret.Trim();
            // Trimming comes before the checks, so "  ab " counts as two characters and is
            // refused. Stop words compare ignoring case, so "ADMIN" is refused too.
            if (secret.Length < MinSecretLength || StopWords.Contains(secret)) return false;
            // Duplicates are found ignoring case, as the patterns match; the placeholder
            // registered first for a text stays.
            foreach (Secret existing in _secrets)
                if (string.Equals(existing.Text, secret, StringComparison.OrdinalIgnoreCase)) return false;

            string core = Regex.Escape(secret);
            // A guard is added only on an end that is itself a word character. For "Bob" both
            // apply, so "Bobby" is untouched; for "#abc!" neither does, so "x#abc!y" is still cut.
            if (IsWordChar(secret[0])) core = "(?<!\\w)" + core;
            if (IsWordChar(secret[secret.Length - 1])) core += "(?!\\w)";
            _secrets.Add(new Secret
            {
                Text = secret,
                Placeholder = placeholder ?? "<removed>",
                Pattern = new Regex(core, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            });
            return true;
        }

        public int Count { get { return _secrets.Count; } }

        /// <summary>
        /// Masks e-mail addresses, so a secret inside one cannot leave the rest showing, then
        /// replaces every known secret, then runs the generic patterns.
        /// Longer secrets go first so one secret never cuts another in two.
        /// </summary>
        public string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";

            // Sorting a copy keeps _secrets in insertion order. With "Smith" and "Joe Smith", the
            // longer goes first; otherwise "Smith" would be replaced alone, leaving "Joe
            // <placeholder>".
            text = Email.Replace(text, "<email>");
            List<Secret> ordered = new List<Secret>(_secrets);
            ordered.Sort(delegate (Secret a, Secret b) { return b.Text.Length.CompareTo(a.Text.Length); });

            foreach (Secret secret in ordered)
            {
                string replacement = secret.Placeholder;
                // The evaluator returns the placeholder as literal text; passed as a replacement
                // string, a "$" in it would be read as a substitution token.
                text = secret.Pattern.Replace(text, delegate (Match m) { return replacement; });
            }

            for (int i = 0; i < PlatformPatterns.Length; i++)
                text = PlatformPatterns[i].Replace(text, PlatformPlaceholders[i]);

            text = WindowsPath.Replace(text, "<path>");
            text = UncPath.Replace(text, "<path>");
            text = HomePath.Replace(text, "<path>");
            text = IPv4.Replace(text, delegate (Match m)
            {
                for (int i = 1; i <= 4; i++)
                    if (int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) > 255) return m.Value;
                return "<ip>";
            });
            text = IPv6.Replace(text, delegate (Match m)
            {
                // A run of colons alone is not an address.
                int digits = 0;
                string v = m.Value;
                // Counts non-colon characters: "2001:db8::1" has 8 and is masked, ":::" has none
                // and stays.
                for (int i = 0; i < v.Length; i++) if (v[i] != ':') digits++;
                return digits == 0 ? m.Value : "<ip>";
            });

            return text;
        }

        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
    }
}
