/*
 * Turns config snapshots and single config edits into length-prefixed little-endian byte frames
 * and back. Every guid, section and key goes through HelloCodec's string framing, so one string
 * limit covers all of them. Writers throw ArgumentException when a count or length passes its cap.
 * Readers catch those failures and return false with an error text for bad counts, oversized
 * fields, truncation or trailing bytes. WriteValue and ReadValue define the per-value layout that
 * both frames share, while ConfigSaveRules picks the text to save and ContentEntry is the value
 * the content fingerprint groups and compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    // Wire codecs for the config snapshot (S->C after hello) and the config edit (C->S).
    // Length-prefixed binary, hand-made, bounded, no Unity references so plain .NET runs it
    // in the unit tests.
    public static class ConfigCodec
    {
        /// <summary>
        /// Checked against each snapshot's own value list: WriteSnapshots throws past it, and
        /// TryReadSnapshots rejects a larger count before reading any value.
        /// </summary>
        public const int MaxValues = 4096;     // across all the mods synced one way
        /// <summary>
        /// Limits a value's UTF-8 byte length, not its character count, so a value made only of
        /// three-byte characters holds at most 21845 of them.
        /// </summary>
        public const int MaxValueBytes = 64 * 1024;

        #region config snapshot (S->C)

        /// <summary>
        /// Layout is an int32 snapshot count, then for each snapshot the guid string, one locked
        /// byte, an int32 value count and each value as WriteValue lays it out. An oversized list,
        /// value or string throws, and the partly written stream is discarded.
        /// </summary>
        public static byte[] WriteSnapshots(IList<ConfigSnapshot> snapshots)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(snapshots.Count);
                foreach (ConfigSnapshot s in snapshots)
                {
                    HelloCodec.WriteString(w, s.ModGuid);
                    w.Write(s.Locked);
                    if (s.Values.Count > MaxValues)
                    {
                        throw new ArgumentException(s.ModGuid + " has more than " + MaxValues + " synced values");
                    }
                    w.Write(s.Values.Count);
                    foreach (ConfigValue v in s.Values)
                    {
                        WriteValue(w, v);
                    }
                }
                // Flushes before ToArray so any bytes the writer still holds reach the stream.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Inverse of WriteSnapshots, and it returns true only when every byte is consumed. On
        /// failure snapshots stays null and error says why. A null data array is reported through
        /// the ArgumentException catch, since MemoryStream rejects null.
        /// </summary>
        public static bool TryReadSnapshots(byte[] data, out List<ConfigSnapshot> snapshots, out string error)
        {
            snapshots = null;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    int modCount = r.ReadInt32();
                    // The count is checked against HelloCodec.MaxMods before it sizes the list, so
                    // a forged count such as int.MaxValue cannot reserve a huge capacity.
                    if (modCount < 0 || modCount > HelloCodec.MaxMods)
                    {
                        error = "mod count out of range";
                        return false;
                    }
                    var result = new List<ConfigSnapshot>(modCount);
                    for (int i = 0; i < modCount; i++)
                    {
                        var snapshot = new ConfigSnapshot();
                        snapshot.ModGuid = HelloCodec.ReadString(r);
                        snapshot.Locked = r.ReadBoolean();
                        int count = r.ReadInt32();
                        if (count < 0 || count > MaxValues)
                        {
                            error = "value count out of range";
                            return false;
                        }
                        for (int j = 0; j < count; j++)
                        {
                            snapshot.Values.Add(ReadValue(r));
                        }
                        result.Add(snapshot);
                    }
                    // Extra bytes after the last value fail the read, so writer and reader must
                    // agree on the exact layout.
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        error = "trailing bytes";
                        return false;
                    }
                    snapshots = result;
                    return true;
                }
            }
            catch (EndOfStreamException)
            {
                // ReadValue and ReadString also throw this when ReadBytes comes back short, so
                // every truncation ends here. This clause must stay ahead of IOException, its base
                // class.
                error = "snapshot is truncated";
                return false;
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
                return false;
            }
            catch (IOException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        #endregion

        #region config edit (C->S)

        /// <summary>
        /// Layout is the guid string followed by exactly one value, with no count, so the reader
        /// expects one value and nothing after it.
        /// </summary>
        public static byte[] WriteEdit(string modGuid, ConfigValue value)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                HelloCodec.WriteString(w, modGuid);
                WriteValue(w, value);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Inverse of WriteEdit. Check the return value before using the outputs, because a
        /// trailing-bytes failure leaves both modGuid and value filled.
        /// </summary>
        public static bool TryReadEdit(byte[] data, out string modGuid, out ConfigValue value, out string error)
        {
            modGuid = null;
            value = null;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    modGuid = HelloCodec.ReadString(r);
                    value = ReadValue(r);
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        error = "trailing bytes";
                        return false;
                    }
                    return true;
                }
            }
            catch (EndOfStreamException)
            {
                error = "edit is truncated";
                return false;
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Writes section and key as HelloCodec strings (512 bytes each at most), then an int32
        /// byte length and the UTF-8 text. A null Value is written as zero bytes and reads back as
        /// an empty string. Example: section "a", key "b" and value "on" take 3+3+4+2 = 12 bytes.
        /// </summary>
        private static void WriteValue(BinaryWriter w, ConfigValue v)
        {
            HelloCodec.WriteString(w, v.Section);
            HelloCodec.WriteString(w, v.Key);
            byte[] text = Encoding.UTF8.GetBytes(v.Value ?? "");
            if (text.Length > MaxValueBytes)
            {
                throw new ArgumentException(v.Section + "/" + v.Key + " value is longer than " + MaxValueBytes + " bytes");
            }
            w.Write(text.Length);
            w.Write(text);
        }

        private static ConfigValue ReadValue(BinaryReader r)
        {
            string section = HelloCodec.ReadString(r);
            string key = HelloCodec.ReadString(r);
            int length = r.ReadInt32();
            // The length is range-checked before ReadBytes, so a negative or huge prefix cannot
            // drive the allocation.
            if (length < 0 || length > MaxValueBytes)
            {
                throw new ArgumentException("value length out of range");
            }
            byte[] text = r.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so a
            // short read is turned into EndOfStreamException here.
            if (text.Length != length)
            {
                throw new EndOfStreamException();
            }
            return new ConfigValue(section, key, Encoding.UTF8.GetString(text));
        }
    }

    // Which config text the save writes. Prefer the player's own text only when server values
    // are applied and the player has a local text; otherwise the text in force is saved.
    public static class ConfigSaveRules
    {
        /// <summary>
        /// A null localText falls back to inForceText even when the other two flags are true.
        /// </summary>
        public static string TextToSave(string inForceText, bool serverValuesApplied, bool hasLocal, string localText)
        {
            if (serverValuesApplied && hasLocal && localText != null)
            {
                return localText;
            }
            return inForceText;
        }
    }

    #region names and hashes

    // One synced entry, named, under the mod that declared it.
    public struct ContentEntry : IEquatable<ContentEntry>
    {
        public string Owner;
        public ContentKind Kind;
        public string Name;

        public ContentEntry(string owner, ContentKind kind, string name)
        {
            Owner = owner;
            Kind = kind;
            Name = name;
        }

        /// <summary>
        /// Owner and Name compare ordinally, so entries that differ only in letter case are
        /// distinct, and Kind must match as well.
        /// </summary>
        public bool Equals(ContentEntry other)
        {
            return Kind == other.Kind && string.Equals(Owner, other.Owner, StringComparison.Ordinal) &&
                   string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ContentEntry && Equals((ContentEntry)obj);
        }

        /// <summary>
        /// Mixes the same three fields Equals uses, with the same ordinal comparer, so equal
        /// entries hash alike as HashSet and Dictionary require. A null string counts as 0.
        /// </summary>
        public override int GetHashCode()
        {
            int h = Owner == null ? 0 : StringComparer.Ordinal.GetHashCode(Owner);
            h = h * 31 + (byte)Kind;
            return h * 31 + (Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name));
        }

        /// <summary>
        /// Leaves Owner out, so two mods' entries of the same kind and name print alike.
        /// </summary>
        public override string ToString()
        {
            return Kind + " " + Name;
        }
    }

    #endregion
}
