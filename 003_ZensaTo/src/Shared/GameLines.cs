/*
 * Builds a grouping key for the game's own error lines about missing or broken prefabs, so that
 * several lines about the same object count as one failure. Key tries the Marks in order and
 * returns null for any line that carries none of them.
 */
using System;

namespace ZensaTo.Shared
{
    /// <summary>
    /// The game's own diagnostics for content that is not loaded here.
    /// </summary>
    internal static class GameLines
    {
        // These carry the key of what failed: a missing or broken prefab.
        public const string MarkMissing = "Missing prefab hash: ";
        public const string MarkDestroyedNear = "Destroyed invalid prefab ZDO:";
        /// <summary>
        /// Matched exactly as spelled. A line carrying this mark is keyed by the text after the
        /// last 'prefab hash:', or by the text after the mark when there is none.
        /// </summary>
        public const string MarkDestroyedFar = "Destroyed invalid predab ZDO:";
        public const string MarkLostItem = "Failed to find item prefab ";

        /// <summary>Several lines can name the same object; they are one failure. Null for lines that carry no failure at all, so those stay the noise they are.</summary>
        public static string Key(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }

            foreach (string m in Marks)
            {
                int at;
                at = message.IndexOf(m, StringComparison.Ordinal);
                if (at < 0)
                {
                    continue;
                }

                if (m == MarkDestroyedNear)
                {
                    return m; // no name to compare by; one burst, one report
                }

                if (m == MarkDestroyedFar)
                {
                    int hash;
                    hash = message.LastIndexOf("prefab hash:", StringComparison.Ordinal);
                    return hash < 0 ? m + message.Substring(at + m.Length).Trim() : m + message.Substring(hash + "prefab hash:".Length).Trim();
                }

                // The other marks key on the mark plus the trimmed text after it, so two lines
                // naming the same prefab get the same key.
                return m + message.Substring(at + m.Length).Trim();
            }

            return null;
        }

        /// <summary>
        /// Order matters: the first mark found in the line decides the key.
        /// </summary>
        public static readonly string[] Marks =
        {
            MarkMissing,
            MarkDestroyedNear,
            MarkDestroyedFar,
            MarkLostItem,
        };
    }
}
