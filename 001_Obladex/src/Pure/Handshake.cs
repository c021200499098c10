/*
 * Holds the handshake pieces. LoopbackQueue holds items under a byte budget until TakeAll or Clear
 * empties it. Hello is the handshake content, and HelloCodec turns a Hello into a little-endian
 * byte frame and back. HelloCodec's WriteString and ReadString are also the string framing
 * ConfigCodec uses, so MaxStringBytes bounds every string in both kinds of frame. HelloExt carries
 * the optional content report and join policy that ContentCheck works from. Its SinceVersion is
 * the library version from which a report is expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    /// <summary>
    /// A FIFO bounded by the sum of payload lengths, not by item count. Items with no payload cost
    /// nothing and are always accepted.
    /// </summary>
    public sealed class LoopbackQueue
    {
        private readonly long _maxBytes;
        private long _bytes;
        private readonly Queue<Item> _items = new Queue<Item>();

        public LoopbackQueue(long maxBytes)
        {
            if (maxBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maxBytes");
            }
            _maxBytes = maxBytes;
        }

        public int Count { get { return _items.Count; } }
        public long Bytes { get { return _bytes; } }

        public bool TryEnqueue(Item item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            long payloadBytes = item.Payload == null ? 0 : item.Payload.Length;
            // Example: with a 10-byte budget, a 6-byte payload fits, a 5-byte one is refused (11 >
            // 10), and a 4-byte one still fits (exactly 10). A payload larger than the whole
            // budget can never be queued.
            if (_bytes + payloadBytes > _maxBytes)
            {
                return false;
            }
            _items.Enqueue(item);
            _bytes += payloadBytes;
            return true;
        }

        public List<Item> TakeAll()
        {
            // The returned list keeps queue order. The byte total resets with the queue, so the
            // full budget is available again.
            var result = new List<Item>(_items);
            _items.Clear();
            _bytes = 0;
            return result;
        }

        public void Clear()
        {
            _items.Clear();
            _bytes = 0;
        }

        public sealed class Item
        {
            public int ChannelHash;
            public uint CorrelationId;
            public FrameFlags Flags;
            public byte[] Payload;
            public bool ToServer;
        }
    }

    #region hello

    // What a hello carries: the handshake protocol, the library version, and the sending
    // game's mod list with each mod's rules.
    public sealed class Hello
    {
        public int HandshakeProtocol;
        public SemVer LibraryVersion;
        public List<ModInfo> Mods = new List<ModInfo>();
    }

    // Hello to bytes, and bytes back. Reading never throws: a frame that does not follow this
    // grammar is reported as an error.
    public static class HelloCodec
    {
        public const int CurrentProtocol = 1;
        public const int MaxMods = 1024;
        /// <summary>
        /// Caps a string's UTF-8 bytes, and both writer and reader check it. It fits well inside
        /// the two-byte length prefix.
        /// </summary>
        public const int MaxStringBytes = 512;

        /// <summary>
        /// Layout: int32 protocol, three int32 version parts and an int32 mod count. Each mod then
        /// adds guid and name strings, its version, a requirement byte, a match byte, a presence
        /// byte, and the minimum version when present. Mods past MaxMods are left out instead of
        /// throwing, so the count always passes the reader's range check. Example: a hello with no
        /// mods is 20 bytes.
        /// </summary>
        public static byte[] Write(Hello hello)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(hello.HandshakeProtocol);
                WriteVersion(w, hello.LibraryVersion);
                int count = Math.Min(hello.Mods.Count, MaxMods);
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ModInfo m = hello.Mods[i];
                    WriteString(w, m.Guid);
                    WriteString(w, m.Name);
                    WriteVersion(w, m.Version);
                    w.Write((byte)m.Requirement);
                    w.Write((byte)m.Match);
                    w.Write(m.MinimumOtherVersion.HasValue);
                    if (m.MinimumOtherVersion.HasValue)
                    {
                        WriteVersion(w, m.MinimumOtherVersion.Value);
                    }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A null data array is reported through the ArgumentException catch, since MemoryStream
        /// rejects null.
        /// </summary>
        public static bool TryRead(byte[] data, out Hello hello, out string error)
        {
            hello = null;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    var result = new Hello();
                    result.HandshakeProtocol = r.ReadInt32();
                    result.LibraryVersion = ReadVersion(r);
                    int count = r.ReadInt32();
                    if (count < 0 || count > MaxMods)
                    {
                        error = "mod count " + count + " out of range";
                        return false;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        string guid = ReadString(r);
                        string name = ReadString(r);
                        SemVer version = ReadVersion(r);
                        byte requirement = r.ReadByte();
                        byte match = r.ReadByte();
                        // Rule bytes beyond the ranges this reader accepts are refused rather than
                        // cast to undefined enum values.
                        if (requirement > 4 || match > 3)
                        {
                            error = "unknown rule for " + guid;
                            return false;
                        }
                        SemVer? minimum = null;
                        if (r.ReadBoolean())
                        {
                            minimum = ReadVersion(r);
                        }
                        if (string.IsNullOrEmpty(guid))
                        {
                            error = "empty mod guid";
                            return false;
                        }
                        result.Mods.Add(new ModInfo(guid, name, version, (ModRequirement)requirement,
                            (VersionMatch)match, minimum));
                    }
                    // Any unread bytes make the frame invalid, so a frame with a longer layout is
                    // refused rather than half-read.
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        error = "trailing bytes";
                        return false;
                    }
                    hello = result;
                    return true;
                }
            }
            catch (EndOfStreamException)
            {
                // This clause stays ahead of IOException, its base class, so truncation gets its
                // own message.
                error = "hello is truncated";
                return false;
            }
            catch (IOException ex)
            {
                error = ex.Message;
                return false;
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static void WriteVersion(BinaryWriter w, SemVer v)
        {
            w.Write(v.Major);
            w.Write(v.Minor);
            w.Write(v.Patch);
        }

        private static SemVer ReadVersion(BinaryReader r)
        {
            // C# evaluates arguments left to right, so the three reads land in Major, Minor and
            // Patch in the order WriteVersion wrote them.
            return new SemVer(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        }

        public static void WriteString(BinaryWriter w, string s)
        {
            // Writes a two-byte little-endian length, then the UTF-8 bytes. Null is written as an
            // empty string and reads back as "". Example: "ab" becomes 02 00 61 62.
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            if (bytes.Length > MaxStringBytes)
            {
                throw new ArgumentException("string longer than " + MaxStringBytes + " bytes");
            }
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        public static string ReadString(BinaryReader r)
        {
            int length = r.ReadUInt16();
            // The limit is checked before ReadBytes, so a large prefix cannot force a big
            // allocation, and a short read means the stream ended.
            if (length > MaxStringBytes)
            {
                throw new ArgumentException("string longer than " + MaxStringBytes + " bytes");
            }
            byte[] bytes = r.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
    #endregion

    // The optional hello sections from 1.1.0 on: a content report and the join policy.
    public sealed class HelloExt
    {
        /// <summary>
        /// Decide treats a missing report from a client below this version as expected, and from a
        /// client at or above it as a protocol error.
        /// </summary>
        public static readonly SemVer SinceVersion = new SemVer(1, 1, 0);

        public HelloExtKind Kind;
        public ContentHashes Content;
        // declaring mod -> package id
        public Dictionary<string, string> PackageIds;
        // entry names per declaring mod; truncated flags a shortened list
        public List<ContentEntry> ContentNames;
        public bool ContentNamesTruncated;

        // the server's join policy; null on the client's own report
        public ContentMismatchPolicy? Policy;
    }
}
