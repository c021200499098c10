/*
 * Reduces chosen Unity engine messages to a key for removing repeats. The key is the first marker
 * from Marks found anywhere in the message, plus the trimmed text after it. The two "Destroyed"
 * markers are handled differently.
 */
using System;

// The one list of Unity engine lines that are worth keeping.
namespace ZensaTo.Shared
{
    internal static class GameLines
    {
        public const string MarkMissing = "Missing prefab hash: ";

        // Markers are checked in the order of Marks; the first that matches
        // decides the line's key.
        public const string MarkDestroyedNear = "Destroyed invalid prefab ZDO:";
        public const string MarkDestroyedFar = "Destroyed invalid predab ZDO:";
        public const string MarkLostItem = "Failed to find item prefab ";

        public static readonly string[] Marks =
            { MarkMissing, MarkDestroyedNear, MarkDestroyedFar, MarkLostItem };

        // The hash is what makes two reports different lines; everything after it
        // (position, the previous owner) is details that would let one flood past
        // the cap.
        public static string Key(string message)
        {
            if (string.IsNullOrEmpty(message)) return null;
            foreach (string mark in Marks)
            {
                int at = message.IndexOf(mark, StringComparison.Ordinal);
                if (at < 0) continue;
                // This marker's details are dropped entirely, so all such lines share one key and
                // only the first one is kept.
                if (mark == MarkDestroyedNear) return mark;
                if (mark == MarkDestroyedFar)
                {
                    // Keys on the text after the last "prefab hash:" when there is one. Without
                    // it, the key is the text after the marker.
                    int hash = message.LastIndexOf("prefab hash:", StringComparison.Ordinal);
                    return hash < 0 ? mark + message.Substring(at + mark.Length).Trim()
                                    : mark + message.Substring(hash + "prefab hash:".Length).Trim();
                }
                // For example, "Missing prefab hash: 42 " gives "Missing prefab hash: 42".
                return mark + message.Substring(at + mark.Length).Trim();
            }
            return null;
        }
    }
}
