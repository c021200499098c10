/*
 * Checks writes of per-mod values on an item, where all mods share one string dictionary and each
 * stored key is the mod id, '/', and the name the mod chose. CheckWrite validates the id and the
 * key and value sizes, then the mod's total, using ModBytes to measure what the mod already
 * stores. Keys lists a mod's names by the same prefix rule. The checks return an error message, or
 * null when the write is allowed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    // The limits and key rules for the values mods store on items: each mod's keys sit under its own prefix.
    internal static class ItemKeyRules
    {
        /// <summary>
        /// UTF-8 byte limits: a key name without its prefix, one value, and the sum of a mod's
        /// names and values on one item.
        /// </summary>
        internal const int MaxKeyBytes = 64;
        internal const int MaxValueBytes = 1024;
        internal const int MaxBytesPerMod = 2048;

        // A mod id must not contain '/', so a mod's keys stay under its own prefix.
        internal static string CheckModId(string modId)
        {
            if (string.IsNullOrEmpty(modId)) return "the mod id is empty";
            // Example: mod "a/b" would get prefix "a/b/", which starts with "a/", so mod "a" would
            // count and list those keys as its own.
            if (modId.IndexOf('/') >= 0) return "the mod id '" + modId + "' contains '/'";
            return null;
        }

        internal static string Prefix(string modId) { return modId + "/"; }

        // Whether this write keeps a mod within its budget. A null value is a delete, which cannot overflow.
        internal static string CheckWrite(string modId, string key, string value, IDictionary<string, string> current)
        {
            var modIdProblem = CheckModId(modId);
            if (modIdProblem != null) return modIdProblem;
            if (string.IsNullOrEmpty(key)) return "the key is empty";
            var keyBytes = Encoding.UTF8.GetByteCount(key);
            // Short trims only this message; the value message below quotes the full key, which by
            // then is at most 64 bytes.
            if (keyBytes > MaxKeyBytes) return "the key '" + Short(key) + "' is " + keyBytes + " bytes, more than " + MaxKeyBytes;
            // A delete returns before the value and total checks.
            if (value == null) return null;
            var valueBytes = Encoding.UTF8.GetByteCount(value);
            if (valueBytes > MaxValueBytes) return "the value of '" + key + "' is " + valueBytes + " bytes, more than " + MaxValueBytes;
            // The key being written is left out of the existing total and added back at its new
            // size. Example: x and y with 1000-byte values total 2002; writing z with 100 bytes
            // gives 2002 + 1 + 100 = 2103, over 2048, while rewriting x with 40 bytes gives 1001 +
            // 1 + 40 = 1042.
            var total = ModBytes(modId, current, key) + keyBytes + valueBytes;
            if (total > MaxBytesPerMod) return "the mod's values on this item would be " + total + " bytes, more than " + MaxBytesPerMod;
            return null;
        }

        // A mod's bytes on the item, leaving out the key being rewritten so it is measured once.
        internal static int ModBytes(string modId, IDictionary<string, string> current, string except)
        {
            if (current == null) return 0;
            var prefix = Prefix(modId);
            var bytes = 0;
            foreach (var pair in current)
                if (pair.Key != null && pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Names are counted without the prefix, as CheckWrite counts the new key, and
                    // a null value counts as zero.
                    var name = pair.Key.Substring(prefix.Length);
                    if (except != null && string.Equals(name, except, StringComparison.Ordinal)) continue;
                    bytes += Encoding.UTF8.GetByteCount(name) + (pair.Value == null ? 0 : Encoding.UTF8.GetByteCount(pair.Value));
                }
            return bytes;
        }

        // A mod's keys on the item, by the name it chose (the prefix removed).
        internal static List<string> Keys(string modId, IDictionary<string, string> current)
        {
            // A null dictionary gives an empty list; otherwise the order follows the dictionary's
            // enumeration.
            var result = new List<string>();
            if (current == null) return result;
            var prefix = Prefix(modId);
            foreach (var key in current.Keys)
                if (key != null && key.StartsWith(prefix, StringComparison.Ordinal)) result.Add(key.Substring(prefix.Length));
            return result;
        }

        internal static string StackWarning(string modId, string itemName, int maxStack)
        {
            return "ItemValues: " + modId + " wrote a value on '" + itemName + "', which stacks up to " + maxStack + "; the game merges stacks without looking at item values, so the values of a merged stack are lost. Use ItemValues on items that do not stack.";
        }

        static string Short(string s)
        {
            // Keeps the first 40 characters and marks the cut with "...".
            return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
        }
    }
}
