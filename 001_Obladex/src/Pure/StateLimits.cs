/*
 * Sets size and shape limits for keyed string stores and checks store ids, keys, values and
 * reasons against them, measuring byte sizes in strict UTF-8. Checks return a reason text or a
 * StateResult rather than throwing, so a caller can say why input was refused. StateEntry,
 * StateSnapshot and StateDelta are the store protocol's messages, told apart by Kind.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    /// <summary>
    /// Limits for state stores.
    /// Every number that matters is here, so a limit never hides behind
    /// a literal somewhere else.
    /// </summary>
    public static class StateLimits
    {
        /// <summary>Longest allowed store id, in characters.</summary>
        public const int MaxStoreIdChars = 128;

        /// <summary>Longest allowed key, in UTF-8 bytes.</summary>
        public const int MaxKeyBytes = 256;

        /// <summary>Longest allowed value, in UTF-8 bytes (64 KiB).</summary>
        public const int MaxValueBytes = 64 * 1024;

        /// <summary>Most entries a store may hold.</summary>
        public const int MaxEntries = 16 * 1024;

        /// <summary>Largest store, in bytes.</summary>
        public const int MaxStoreBytes = 4 * 1024 * 1024;

        /// <summary>Most bytes all stores on this peer may hold together.</summary>
        public const int MaxTotalBytes = 16 * 1024 * 1024;

        /// <summary>Bytes a store counts for an entry beyond its key and value.</summary>
        public const int EntryOverheadBytes = 8;

        /// <summary>Most stores one peer may hold at the same time.</summary>
        public const int MaxStores = 1024;

        /// <summary>Longest stored reason, in characters.</summary>
        public const int MaxReasonChars = 256;

        /// <summary>Largest stored reason, in UTF-8 bytes.</summary>
        public const int MaxReasonBytes = 512;

        /// <summary>
        /// Throws on invalid text such as a lone surrogate instead of substituting it, and writes
        /// no byte order mark.
        /// </summary>
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        /// <summary>Null when the id is usable.</summary>
        public static string StoreIdProblem(string id)
        {
            if (string.IsNullOrEmpty(id)) return "the store id is empty";
            if (id.Length > MaxStoreIdChars)
                return "the store id is longer than " + MaxStoreIdChars + " characters";
            // Only ASCII letters, digits, '.', '_' and '-' pass; 'é' is refused although
            // char.IsLetter would accept it.
            foreach (char c in id)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                      || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-'))
                    return "the store id '" + id + "' has a character other than A-Z, a-z, 0-9, '.', '_' and '-'";
            return null;
        }

        /// <summary>Null when the key is usable on the wire; non-empty, at most 256 bytes of text.</summary>
        public static string KeyProblem(string key)
        {
            if (string.IsNullOrEmpty(key)) return "the key is empty";
            // Keys starting with U+0001 are reserved.
            if (key[0] == '\u0001') return "keys starting with U+0001 are reserved";
            // Measured in bytes: 100 copies of "日" are 300 bytes, over the 256 limit.
            int bytes = TextBytes(key);
            if (bytes < 0) return "the key is not valid Unicode text";
            if (bytes > MaxKeyBytes) return "the key is " + bytes + " UTF-8 bytes, over " + MaxKeyBytes;
            return null;
        }

        /// <summary>UTF-8 byte count, or -1 for text that is not valid Unicode.</summary>
        internal static int TextBytes(string text)
        {
            if (text == null) return 0;
            // The strict encoding throws an ArgumentException-derived error for unpaired
            // surrogates, mapped to -1 so callers test the sign.
            try { return Strict.GetByteCount(text); }
            catch (ArgumentException) { return -1; }
        }

        internal static StateResult ValueCheck(string value, out string reason)
        {
            reason = "";
            // A null value passes with Applied and an empty reason.
            if (value == null) return StateResult.Applied;
            // Each UTF-16 char encodes to at least one UTF-8 byte, so a string longer than the
            // limit is too large without encoding it.
            if (value.Length > MaxValueBytes)
            {
                reason = "the value is over " + MaxValueBytes + " bytes";
                return StateResult.TooLarge;
            }
            int bytes = TextBytes(value);
            if (bytes < 0) { reason = "the value is not valid Unicode text"; return StateResult.Refused; }
            // Example: 40,000 'é' pass the length test but encode to 80,000 bytes, giving TooLarge
            // with the byte count.
            if (bytes > MaxValueBytes)
            {
                reason = "the value is " + bytes + " UTF-8 bytes, over " + MaxValueBytes;
                return StateResult.TooLarge;
            }
            return StateResult.Applied;
        }

        /// <summary>
        /// Cuts a reason to at most <see cref="MaxReasonChars"/> characters and
        /// <see cref="MaxReasonBytes"/> UTF-8 bytes; lone surrogates become U+FFFD.
        /// </summary>
        internal static string BoundReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "";
            StringBuilder sb = new StringBuilder();
            int bytes = 0, chars = 0;
            for (int i = 0; i < reason.Length; i++)
            {
                char c = reason[i];
                string unit;
                // A valid pair is taken whole, so the cut never splits a character; a lone
                // surrogate becomes U+FFFD, one char and three bytes.
                if (char.IsHighSurrogate(c) && i + 1 < reason.Length && char.IsLowSurrogate(reason[i + 1]))
                { unit = reason.Substring(i, 2); i++; }
                else if (char.IsSurrogate(c)) unit = "\uFFFD";
                else unit = c.ToString();
                int unitBytes = Strict.GetByteCount(unit);
                // Stops at the first unit over either limit. Each "€" costs 3 bytes, so 170 fit at
                // 510 bytes and the 171st would reach 513.
                if (bytes + unitBytes > MaxReasonBytes || chars + unit.Length > MaxReasonChars) break;
                sb.Append(unit);
                bytes += unitBytes;
                chars += unit.Length;
            }
            return sb.ToString();
        }
    }

    /// <summary>One key and its value, as carried inside a snapshot or a change.</summary>
    internal sealed class StateEntry
    {
        public string Key;
        public string Value;

        public StateEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>A message exchanged in the store protocol.</summary>
    internal abstract class StateMessage
    {
        /// <summary>Which kind of message this is.</summary>
        /// <remarks>
        /// Write and TryRead both switch on Kind, and Write casts the message to the class that belongs
        /// to its kind, so each subclass overrides Kind with its own value.
        /// </remarks>
        public abstract StateMessageKind Kind { get; }
    }

    /// <summary>
    /// The whole store at one revision.
    /// </summary>
    internal sealed class StateSnapshot : StateMessage
    {
        public string StoreId;
        public int Schema;
        public long Revision;
        public List<StateEntry> Entries = new List<StateEntry>();
        public override StateMessageKind Kind { get { return StateMessageKind.Snapshot; } }
    }

    /// <summary>
    /// The entries that changed between two revisions of a store.
    /// </summary>
    internal sealed class StateDelta : StateMessage
    {
        public string StoreId;
        public long From;
        public long To;
        public List<StateEntry> Entries = new List<StateEntry>();
        public override StateMessageKind Kind { get { return StateMessageKind.Delta; } }
    }
}
