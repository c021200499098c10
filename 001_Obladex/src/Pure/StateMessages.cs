/*
 * Turns each message kind into bytes and back again. Write writes a one-byte kind and a one-byte
 * version, then casts the message to the class for its kind and writes that body. TryRead checks
 * the same two header bytes, decodes the body in the same field order and refuses any byte left
 * over. Every length or count read off the wire is range-checked and compared with the bytes still
 * left before anything is allocated, and each decoded store id and key is checked again through
 * StateLimits. The usual read failures come back as an error string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    // The messages that travel between an app using Obladex and the Obladex
    // mod on the server.
    //
    // Every setting the app shares is a (key, value) pair in one of its stores.
    //
    //   app    -> server   Subscribe      "these stores, at most this codec"
    //   server -> app      SubscribeReply  "here they are, at these revisions"
    //   server -> app      Snapshot        a whole store, at one revision
    //   server -> app      Delta           one revision's changes
    //   app    -> server   Change          "set this key, only if this is it now"
    //   server -> app      ChangeReply     "done" or "refused, and why"
    //   app    -> server   Resync          "my copy broke, send it whole"
    //   server -> app      ResyncReply     "whole, here"
    //
    // The wire is one byte of message kind, one byte of codec version, then the
    // body. Numbers a reader is handed can be anything, so any structure whose
    // size can be computed in bytes is bounded before it is allocated.

    internal enum StateMessageKind : byte
    {
        /// <summary>
        /// Each number is the first byte on the wire, so changing one makes peers misread that
        /// kind; TryRead sends any other byte to its unknown-kind error.
        /// </summary>
        Snapshot = 1,
        Delta = 2,
        Subscribe = 3,
        SubscribeReply = 4,
        Change = 5,
        ChangeReply = 6,
        Resync = 7,
        ResyncReply = 8,
    }

    // The stores an app wants, and the newest codec version the app will talk.
    internal sealed class StateSubscribe : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.Subscribe;
        /// <summary>
        /// Sent as one byte; TryRead refuses 0.
        /// </summary>
        public int MaxCodec = StateCodec.Version;
        /// <summary>
        /// Sent in list order; TryRead refuses more than 1024 ids, or any id listed twice.
        /// </summary>
        public List<string> StoreIds = new List<string>();
    }

    internal sealed class StateStoreInfo
    {
        public string StoreId;
        public int Schema;
        public long Revision;

        public StateStoreInfo(string id, int schema, long revision)
        {
            StoreId = id; Schema = schema; Revision = revision;
        }
    }

    internal sealed class StateSubscribeReply : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.SubscribeReply;
        public List<StateStoreInfo> Stores = new List<StateStoreInfo>();
    }

    // Ask to change one key.
    //
    // `Expected` says what the requester believes the value is: `NewValue` is
    // stored only if the key is that now. When `HasExpected` is false the change
    // wins whatever it found.
    internal sealed class StateChangeRequest : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.Change;
        public string StoreId;
        public string Key;
        public string NewValue;     // null removes
        /// <summary>
        /// Sent as its own flag byte, so true with Expected null ("only if the key is absent now")
        /// travels differently from false ("whatever is there").
        /// </summary>
        public bool HasExpected;
        public string Expected;     // null means absent
    }

    internal sealed class StateChangeReply : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.ChangeReply;
        public StateResult Result;
        public string Reason = "";   // says why `Result` is not Applied
        public long Revision;        // the store's revision now
    }

    // Ask for a store whole again. Never incremental — that is the point of it.
    internal sealed class StateResync : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.Resync;
        public string StoreId;
    }

    internal sealed class StateResyncReply : StateMessage
    {
        public override StateMessageKind Kind => StateMessageKind.ResyncReply;
        public StateResult Result;
        public long Revision;
    }

    internal static class StateCodec
    {
        /// <summary>
        /// Every message carries this as its second byte, and TryRead refuses any other value,
        /// whatever MaxCodec a subscriber announced.
        /// </summary>
        public const byte Version = 1;
        public const int MaxIdBytes = 512;
        public const int MaxStateMessageBytes = 4259840;
        public const int MaxRequestMessageBytes = 196608;

        public static byte[] Write(StateMessage m)
        {
            // All text is written as raw Strict bytes behind an explicit length prefix rather than
            // in BinaryWriter's own string format, and BinaryWriter writes its integers
            // little-endian.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Strict))
            {
                w.Write((byte)m.Kind);
                w.Write(Version);
                switch (m.Kind)
                {
                    case StateMessageKind.Snapshot:
                    {
                        var s = (StateSnapshot)m;
                        WriteId(w, s.StoreId); w.Write(s.Schema); w.Write(s.Revision);
                        w.Write(s.Entries.Count);
                        // Snapshot entries have no presence flag, so a null value goes out as
                        // empty text and is read back as empty, not as null.
                        foreach (var e in s.Entries) { WriteKey(w, e.Key); WriteVal(w, e.Value ?? ""); }
                        break;
                    }
                    case StateMessageKind.Delta:
                    {
                        var d = (StateDelta)m;
                        WriteId(w, d.StoreId); w.Write(d.From); w.Write(d.To);
                        w.Write(d.Entries.Count);
                        // Through WriteOptVal, a null value reaches the reader as a removal.
                        foreach (var e in d.Entries) { WriteKey(w, e.Key); WriteOptVal(w, e.Value); }
                        break;
                    }
                    case StateMessageKind.Subscribe:
                    {
                        var s = (StateSubscribe)m;
                        // Only the low byte of MaxCodec is sent.
                        w.Write((byte)s.MaxCodec);
                        w.Write(s.StoreIds.Count);
                        foreach (var id in s.StoreIds) WriteId(w, id);
                        break;
                    }
                    case StateMessageKind.SubscribeReply:
                    {
                        var s = (StateSubscribeReply)m;
                        w.Write(s.Stores.Count);
                        foreach (var i in s.Stores) { WriteId(w, i.StoreId); w.Write(i.Schema); w.Write(i.Revision); }
                        break;
                    }
                    case StateMessageKind.Change:
                    {
                        var r = (StateChangeRequest)m;
                        WriteId(w, r.StoreId); WriteKey(w, r.Key); WriteOptVal(w, r.NewValue);
                        // The flag is written even when false, so the reader always knows whether
                        // an expected value follows.
                        w.Write((byte)(r.HasExpected ? 1 : 0));
                        if (r.HasExpected) WriteOptVal(w, r.Expected);
                        break;
                    }
                    case StateMessageKind.ChangeReply:
                    {
                        var r = (StateChangeReply)m;
                        // The reason goes through StateLimits.BoundReason inside WriteReason
                        // before it is encoded.
                        w.Write((int)r.Result); WriteReason(w, r.Reason); w.Write(r.Revision);
                        break;
                    }
                    case StateMessageKind.Resync:
                        WriteId(w, ((StateResync)m).StoreId);
                        break;
                    case StateMessageKind.ResyncReply:
                    {
                        var r = (StateResyncReply)m;
                        w.Write((int)r.Result); w.Write(r.Revision);
                        break;
                    }
                    default:
                        throw new ArgumentException("unknown message kind " + m.Kind);
                }
                // Flushed so that nothing is still buffered in the writer when ToArray copies the
                // stream.
                w.Flush();
                return ms.ToArray();
            }
        }

        // How many bytes `Write` would produce for a delta.
        public static long DeltaSize(StateDelta d)
        {
            // The 4 covers the kind byte, the version byte and the id's 2-byte length, followed by
            // From, To and the entry count. Each entry adds a 2-byte key length, the key bytes and
            // the presence flag, plus a 4-byte length and the bytes of a value that is present.
            // Example: id "ab" with key "k" set to "xyz" gives 4+2+8+8+4 = 26, plus 2+1+1 = 4,
            // plus 4+3 = 7, so 37 bytes, the same as Write produces.
            long size = 4 + Encoding.UTF8.GetByteCount(d.StoreId ?? "") + 8 + 8 + 4;
            foreach (var e in d.Entries)
            {
                size += 2 + Encoding.UTF8.GetByteCount(e.Key) + 1;
                if (e.Value != null) size += 4 + Encoding.UTF8.GetByteCount(e.Value);
            }
            return size;
        }

        public static bool TryRead(byte[] data, out StateMessage message, out string error)
        {
            message = null; error = null;
            // Fewer than two bytes cannot hold the kind and version header.
            if (data == null || data.Length < 2) { error = "message is truncated"; return false; }
            // EndOfStreamException is an IOException and is caught first, so truncation gets its
            // own text. Invalid UTF-8 raises DecoderFallbackException, an ArgumentException, so it
            // lands in the last catch.
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, false), Strict))
                {
                    byte kind = r.ReadByte();
                    byte ver = r.ReadByte();
                    // The version is checked before the kind, so a message from another codec
                    // version is refused without its kind being looked at.
                    if (ver != Version) { error = "codec version " + ver + " is not " + Version; return false; }
                    switch ((StateMessageKind)kind)
                    {
                        case StateMessageKind.Snapshot:
                            message = ReadSnapshot(r); break;
                        case StateMessageKind.Delta:
                            message = ReadDelta(r); break;
                        case StateMessageKind.Subscribe:
                        {
                            var m = new StateSubscribe { MaxCodec = r.ReadByte() };
                            if (m.MaxCodec < 1) throw new InvalidDataException("codec version 0");
                            // Each id needs at least 3 bytes, so a count of 1024 needs 3072 bytes
                            // left or the read fails as truncated.
                            int n = Count(r, 0, 1024, 3);
                            var ids = new HashSet<string>(StringComparer.Ordinal);
                            for (int i = 0; i < n; i++)
                            {
                                string id = ReadId(r);
                                // Ordinal comparison, so ids that differ only in letter case count
                                // as different stores.
                                if (!ids.Add(id)) throw new InvalidDataException("store " + id + " listed twice");
                                m.StoreIds.Add(id);
                            }
                            message = m;
                            break;
                        }
                        case StateMessageKind.SubscribeReply:
                        {
                            var m = new StateSubscribeReply();
                            int count = Count(r, 0, 1024, 3 + 4 + 8);
                            var ids = new HashSet<string>(StringComparer.Ordinal);
                            for (int i = 0; i < count; i++)
                            {
                                string id = ReadId(r);
                                int schema = r.ReadInt32();
                                long rev = r.ReadInt64();
                                // A negative revision is refused as malformed.
                                if (rev < 0) throw new InvalidDataException("negative revision");
                                if (!ids.Add(id)) throw new InvalidDataException("store " + id + " listed twice");
                                m.Stores.Add(new StateStoreInfo(id, schema, rev));
                            }
                            message = m;
                            break;
                        }
                        case StateMessageKind.Change:
                        {
                            // Object initializer assignments run in the order written, which here
                            // is the wire order: id, key, new value.
                            var m = new StateChangeRequest { StoreId = ReadId(r), Key = ReadKey(r), NewValue = ReadOptVal(r) };
                            byte has = r.ReadByte();
                            // Only 0 and 1 are accepted, so each byte string has a single reading.
                            if (has > 1) throw new InvalidDataException("bad expected flag");
                            m.HasExpected = has == 1;
                            if (m.HasExpected) m.Expected = ReadOptVal(r);
                            message = m;
                            break;
                        }
                        case StateMessageKind.ChangeReply:
                        {
                            // Result, reason and revision are read in this order, the order Write
                            // puts them in.
                            var m = new StateChangeReply { Result = ReadResult(r), Reason = ReadReason(r), Revision = r.ReadInt64() };
                            if (m.Revision < 0) throw new InvalidDataException("negative revision");
                            message = m;
                            break;
                        }
                        case StateMessageKind.Resync:
                            message = new StateResync { StoreId = ReadId(r) };
                            break;
                        case StateMessageKind.ResyncReply:
                        {
                            var m = new StateResyncReply { Result = ReadResult(r), Revision = r.ReadInt64() };
                            if (m.Revision < 0) throw new InvalidDataException("negative revision");
                            message = m;
                            break;
                        }
                        default:
                            error = "unknown message kind " + kind;
                            return false;
                    }
                    // A body that decodes but leaves bytes unread is refused, and the message
                    // already built is discarded.
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    { message = null; error = "trailing bytes"; return false; }
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "message is truncated"; return false; }
            catch (IOException x) { error = x.Message; return false; }
            catch (InvalidDataException x) { error = x.Message; return false; }
            catch (ArgumentException x) { error = x.Message; return false; }
        }

        // ------------------------------------------------------------ bodies ---

        static StateSnapshot ReadSnapshot(BinaryReader r)
        {
            // The id, schema and revision are read in wire order by the initializer.
            var m = new StateSnapshot { StoreId = ReadId(r), Schema = r.ReadInt32(), Revision = r.ReadInt64() };
            if (m.Revision < 0) throw new InvalidDataException("negative revision");
            // An empty snapshot is allowed. Each entry needs at least 7 bytes, so the full 16384
            // entries need 114688 bytes left.
            int count = Count(r, 0, StateLimits.MaxEntries, 2 + 1 + 4);
            string previous = null;
            for (int i = 0; i < count; i++)
            {
                string k = ReadKey(r);
                // Keys must be strictly increasing by ordinal order. One comparison per entry
                // therefore rules out both disorder and duplicates, and StateStoreCore.Snapshot
                // writes keys in exactly this order.
                if (previous != null && string.CompareOrdinal(previous, k) >= 0)
                    throw new InvalidDataException("keys not sorted or listed twice");
                m.Entries.Add(new StateEntry(k, ReadVal(r)));
                previous = k;
            }
            return m;
        }

        static StateDelta ReadDelta(BinaryReader r)
        {
            var m = new StateDelta { StoreId = ReadId(r), From = r.ReadInt64(), To = r.ReadInt64() };
            // From must be 0 or more and To strictly above it; for example 4..4 is refused.
            if (m.From < 0 || m.To <= m.From) throw new InvalidDataException("revisions " + m.From + ".." + m.To + " out of order");
            // At least one entry, so an empty delta is refused; StateStoreCore.TakeDelta returns
            // null rather than build one.
            int count = Count(r, 1, 16384, 2 + 1 + 1);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                string k = ReadKey(r);
                // Duplicates are refused because applying them in order would leave one key's
                // outcome depending on position.
                if (!keys.Add(k)) throw new InvalidDataException("key listed twice");
                m.Entries.Add(new StateEntry(k, ReadOptVal(r)));
            }
            return m;
        }

        // The count has to be plausible before it is used to say anything, and
        // the number of whole entries it promises has to fit in what is left.
        static int Count(BinaryReader r, int min, int max, int minItemBytes)
        {
            int n = r.ReadInt32();
            // A corrupted count, including a negative one, fails here before it is used. The
            // product with minItemBytes is then compared with the bytes left, so a huge count
            // fails as truncated without allocating anything.
            if (n < min || n > max) throw new InvalidDataException("count " + n + " out of range " + min + ".." + max);
            // done in 64 bits, so the product cannot overflow
            if ((long)n * minItemBytes > Left(r)) throw new EndOfStreamException();
            return n;
        }

        /// <summary>
        /// Bytes not yet read in the message.
        /// </summary>
        static long Left(BinaryReader r) { return r.BaseStream.Length - r.BaseStream.Position; }

        static byte[] Bytes(BinaryReader r, int len)
        {
            // Checked before ReadBytes, so a length longer than what is left is refused without
            // allocating a buffer for it; the check after it catches a short read.
            if (len > Left(r)) throw new EndOfStreamException();
            var b = r.ReadBytes(len);
            if (b.Length != len) throw new EndOfStreamException();
            return b;
        }

        static StateResult ReadResult(BinaryReader r)
        {
            int v = r.ReadInt32();
            // Enum.IsDefined on the raw integer rejects any value StateResult does not declare,
            // such as 99.
            if (!Enum.IsDefined(typeof(StateResult), v)) throw new InvalidDataException("unknown result " + v);
            return (StateResult)v;
        }

        static void WriteId(BinaryWriter w, string id)
        {
            // A null id is written as empty text.
            var b = Strict.GetBytes(id ?? "");
            if (b.Length > MaxIdBytes) throw new ArgumentException("store id longer than " + MaxIdBytes + " bytes");
            w.Write(checked((ushort)b.Length));
            w.Write(b);
        }

        // The validity check runs on the string actually read.
        static string ReadId(BinaryReader r)
        {
            // A 2-byte length can claim up to 65535, so it is capped at MaxIdBytes before any
            // bytes are read.
            int len = r.ReadUInt16();
            if (len > MaxIdBytes) throw new InvalidDataException("store id longer than " + MaxIdBytes + " bytes");
            // Strict throws on bytes that are not valid UTF-8.
            string id = Strict.GetString(Bytes(r, len));
            string problem = StateLimits.StoreIdProblem(id);
            if (problem != null) throw new InvalidDataException(problem);
            return id;
        }

        static void WriteKey(BinaryWriter w, string key)
        {
            var b = Strict.GetBytes(key ?? "");
            // Keys are limited to 256 UTF-8 bytes, and the reader enforces the same number.
            if (b.Length > StateLimits.MaxKeyBytes) throw new ArgumentException("key longer than 256 bytes");
            w.Write(checked((ushort)b.Length));
            w.Write(b);
        }

        static string ReadKey(BinaryReader r)
        {
            int len = r.ReadUInt16();
            if (len > StateLimits.MaxKeyBytes) throw new InvalidDataException("key longer than 256 bytes");
            string key = Strict.GetString(Bytes(r, len));
            // Key rules beyond length come from StateLimits.KeyProblem and are applied to the
            // decoded text.
            string problem = StateLimits.KeyProblem(key);
            if (problem != null) throw new InvalidDataException(problem);
            return key;
        }

        static void WriteVal(BinaryWriter w, string value)
        {
            // Strict.GetBytes throws on null, so callers pass empty text or go through
            // WriteOptVal.
            var b = Strict.GetBytes(value);
            if (b.Length > StateLimits.MaxValueBytes) throw new ArgumentException("value longer than 65536 bytes");
            // The length is a signed 4-byte prefix, unlike the 2-byte prefixes used for ids, keys
            // and reasons.
            w.Write(b.Length);
            w.Write(b);
        }

        static string ReadVal(BinaryReader r)
        {
            int len = r.ReadInt32();
            // A negative 32-bit length is refused, as well as one over 65536.
            if (len < 0 || len > StateLimits.MaxValueBytes) throw new InvalidDataException("value length " + len + " out of range");
            return Strict.GetString(Bytes(r, len));
        }

        // null removes

        static void WriteOptVal(BinaryWriter w, string value)
        {
            // A presence byte of 1 is followed by the value; 0 stands alone.
            w.Write((byte)(value != null ? 1 : 0));
            if (value != null) WriteVal(w, value);
        }

        static string ReadOptVal(BinaryReader r)
        {
            byte has = r.ReadByte();
            // Any flag other than 0 or 1 is malformed.
            if (has > 1) throw new InvalidDataException("bad value flag");
            return has == 1 ? ReadVal(r) : null;
        }

        static void WriteReason(BinaryWriter w, string reason)
        {
            // The text goes through StateLimits.BoundReason first, and the reader accepts at most
            // MaxIdBytes bytes of it.
            var b = Strict.GetBytes(StateLimits.BoundReason(reason));
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        static string ReadReason(BinaryReader r)
        {
            int len = r.ReadUInt16();
            // Reasons share the store id cap on read.
            if (len > MaxIdBytes) throw new InvalidDataException("reason longer than " + MaxIdBytes + " bytes");
            return Strict.GetString(Bytes(r, len));
        }

        // Encodes and decodes text, and refuses a byte sequence that is not.
        static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
    }
}
