/*
 * Splits a channel message into packets and puts them back together. Wire.Encode compresses a
 * payload from CompressThresholdBytes on when that makes it smaller, then cuts it into fragments of
 * FragmentPayloadBytes, each behind a fixed header. Reassembler takes packets one at a time, checks
 * each header against the limits and its message, asks Admit before it starts a message, and hands
 * back the finished WireMessage; unfinished messages are dropped after ReassemblyTimeoutSeconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Obladex.Pure
{
    /// <summary>
    /// Packet layout, little-endian: byte version, int32 channel hash, uint32 message id, uint32
    /// correlation id, byte flags, uint16 fragment index, uint16 fragment count, int32 sent bytes
    /// (the whole body as sent, after compression), int32 original bytes, then the fragment.
    /// </summary>
    public static class Wire
    {
        public const byte Version = 1;
        public const int HeaderBytes = 26;

        public static List<byte[]> Encode(int channelHash, uint messageId, uint correlation, FrameFlags flags, byte[] payload, WireLimits limits)
        {
            byte[] body = payload ?? new byte[0];
            int original = body.Length;
            if (original > limits.MaxMessageBytes)
                throw new ArgumentException("message of " + original + " bytes is larger than MaxMessageBytes " + limits.MaxMessageBytes);
            flags &= ~FrameFlags.Compressed;
            if (original >= limits.CompressThresholdBytes)
            {
                byte[] packed = Deflate(body);
                if (packed.Length < original)
                {
                    body = packed;
                    flags |= FrameFlags.Compressed;
                }
            }
            int count = FragmentCount(body.Length, limits.FragmentPayloadBytes);
            var packets = new List<byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                int offset = i * limits.FragmentPayloadBytes;
                int length = Math.Min(limits.FragmentPayloadBytes, body.Length - offset);
                var packet = new byte[HeaderBytes + length];
                using (var w = new BinaryWriter(new MemoryStream(packet)))
                {
                    w.Write(Version);
                    w.Write(channelHash);
                    w.Write(messageId);
                    w.Write(correlation);
                    w.Write((byte)flags);
                    w.Write((ushort)i);
                    w.Write((ushort)count);
                    w.Write(body.Length);
                    w.Write(original);
                }
                Buffer.BlockCopy(body, offset, packet, HeaderBytes, length);
                packets.Add(packet);
            }
            return packets;
        }

        /// <summary>An empty body still travels as one packet.</summary>
        internal static int FragmentCount(int bodyBytes, int fragmentBytes)
        {
            return Math.Max(1, (bodyBytes + fragmentBytes - 1) / fragmentBytes);
        }

        internal static byte[] Deflate(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new DeflateStream(ms, CompressionLevel.Fastest, true))
                {
                    z.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>Null when the data does not inflate to exactly the expected size.</summary>
        internal static byte[] Inflate(byte[] data, int expected)
        {
            try
            {
                using (var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    var result = new byte[expected];
                    int read = 0;
                    while (read < expected)
                    {
                        int n = z.Read(result, read, expected - read);
                        if (n == 0) return null;
                        read += n;
                    }
                    // Anything past the expected size means the header lied.
                    if (z.ReadByte() >= 0) return null;
                    return result;
                }
            }
            catch (InvalidDataException) { return null; }
        }
    }

    /// <summary>What one packet did: still waiting, a finished message, or a refusal with a reason.</summary>
    public struct AcceptResult
    {
        public AcceptStatus Status;
        public string Reason;
        public WireMessage Message;

        internal static AcceptResult Waiting() { return new AcceptResult { Status = AcceptStatus.Incomplete }; }
        internal static AcceptResult Reject(string reason) { return new AcceptResult { Status = AcceptStatus.Rejected, Reason = reason }; }
        internal static AcceptResult Done(WireMessage message) { return new AcceptResult { Status = AcceptStatus.Complete, Message = message }; }
    }

    /// <summary>
    /// Puts one sender's packets back together. The pending allowance is taken by each started
    /// message's sent size, so a sender cannot hold more than MaxPendingBytesPerPeer unfinished.
    /// </summary>
    public sealed class Reassembler
    {
        private sealed class Partial
        {
            public int ChannelHash;
            public uint CorrelationId;
            public FrameFlags Flags;
            public int Count;
            public int Sent;
            public int Original;
            public byte[] Body;
            public bool[] Have;
            public int Received;
            public double Started;
        }

        private readonly WireLimits _limits;
        private readonly Dictionary<uint, Partial> _pending = new Dictionary<uint, Partial>();
        private long _pendingBytes;

        /// <summary>Asked once per message before it is started; a reason refuses it, null admits it.</summary>
        public MessageAdmission Admit;

        public Reassembler(WireLimits limits)
        {
            if (limits == null) throw new ArgumentNullException("limits");
            _limits = limits;
        }

        public int PendingMessages { get { return _pending.Count; } }
        public long PendingBytes { get { return _pendingBytes; } }

        public AcceptResult Accept(byte[] data, double now)
        {
            if (data == null || data.Length < Wire.HeaderBytes) return AcceptResult.Reject("truncated packet");
            int channelHash, count, index, sent, original;
            uint messageId, correlation;
            FrameFlags flags;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadByte() != Wire.Version) return AcceptResult.Reject("unknown wire version");
                channelHash = r.ReadInt32();
                messageId = r.ReadUInt32();
                correlation = r.ReadUInt32();
                flags = (FrameFlags)r.ReadByte();
                index = r.ReadUInt16();
                count = r.ReadUInt16();
                sent = r.ReadInt32();
                original = r.ReadInt32();
            }
            if ((flags & ~(FrameFlags.Compressed | FrameFlags.Request | FrameFlags.Response)) != 0)
                return AcceptResult.Reject("unknown flags");
            if (original < 0 || original > _limits.MaxMessageBytes || sent < 0 || sent > _limits.MaxMessageBytes)
                return AcceptResult.Reject("message larger than allowed");
            bool compressed = (flags & FrameFlags.Compressed) != 0;
            if (!compressed && sent != original) return AcceptResult.Reject("sizes do not match");
            if (count > _limits.MaxFragmentCount || count != Wire.FragmentCount(sent, _limits.FragmentPayloadBytes) || index >= count)
                return AcceptResult.Reject("bad fragment count or index");
            int offset = index * _limits.FragmentPayloadBytes;
            int length = Math.Min(_limits.FragmentPayloadBytes, sent - offset);
            if (data.Length - Wire.HeaderBytes != length) return AcceptResult.Reject("fragment size does not match its header");

            if (count == 1)
            {
                string reason = Admit != null ? Admit(channelHash, flags, sent, original) : null;
                if (reason != null) return AcceptResult.Reject(reason);
                var body = new byte[length];
                Buffer.BlockCopy(data, Wire.HeaderBytes, body, 0, length);
                return Finish(channelHash, messageId, correlation, flags, original, body);
            }

            Partial p;
            if (!_pending.TryGetValue(messageId, out p))
            {
                if (_pending.Count >= _limits.MaxPendingMessagesPerPeer) return AcceptResult.Reject("too many unfinished messages");
                if (_pendingBytes + sent > _limits.MaxPendingBytesPerPeer) return AcceptResult.Reject("unfinished messages over the pending allowance");
                string reason = Admit != null ? Admit(channelHash, flags, sent, original) : null;
                if (reason != null) return AcceptResult.Reject(reason);
                p = new Partial
                {
                    ChannelHash = channelHash, CorrelationId = correlation, Flags = flags, Count = count,
                    Sent = sent, Original = original, Body = new byte[sent], Have = new bool[count], Started = now
                };
                _pending[messageId] = p;
                _pendingBytes += sent;
            }
            else if (p.ChannelHash != channelHash || p.CorrelationId != correlation || p.Flags != flags
                     || p.Count != count || p.Sent != sent || p.Original != original || p.Have[index])
            {
                // A fragment that disagrees with its message spoils the whole message.
                Drop(messageId, p);
                return AcceptResult.Reject("fragment does not match its message");
            }
            Buffer.BlockCopy(data, Wire.HeaderBytes, p.Body, offset, length);
            p.Have[index] = true;
            p.Received++;
            if (p.Received < p.Count) return AcceptResult.Waiting();
            Drop(messageId, p);
            return Finish(channelHash, messageId, correlation, flags, original, p.Body);
        }

        private static AcceptResult Finish(int channelHash, uint messageId, uint correlation, FrameFlags flags, int original, byte[] body)
        {
            if ((flags & FrameFlags.Compressed) != 0)
            {
                body = Wire.Inflate(body, original);
                if (body == null) return AcceptResult.Reject("damaged compressed data");
            }
            return AcceptResult.Done(new WireMessage
            {
                ChannelHash = channelHash, MessageId = messageId, CorrelationId = correlation,
                Flags = flags & ~FrameFlags.Compressed, Payload = body
            });
        }

        private void Drop(uint messageId, Partial p)
        {
            _pending.Remove(messageId);
            _pendingBytes -= p.Sent;
        }

        /// <summary>Drops the unfinished messages started more than ReassemblyTimeoutSeconds ago.</summary>
        public void Expire(double now)
        {
            if (_pending.Count == 0) return;
            foreach (var entry in new List<KeyValuePair<uint, Partial>>(_pending))
                if (now - entry.Value.Started > _limits.ReassemblyTimeoutSeconds) Drop(entry.Key, entry.Value);
        }

        public void Clear()
        {
            _pending.Clear();
            _pendingBytes = 0;
        }
    }
}
