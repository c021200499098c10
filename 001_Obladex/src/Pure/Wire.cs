/*
 * Sets the limits for messages sent as fragments and reassembled at the other end, and checks that
 * those limits agree with each other. Also defines the record handed up once a message is
 * complete.
 */
using System;

namespace Obladex.Pure
{
    /// <summary>The connection around the channel: bounded messages, fragmented
    /// delivery, and a deadline on everything it holds.</summary>
    public sealed class WireLimits
    {
        /// <summary>A whole message, however many packets it crosses the wire in.</summary>
        public int MaxMessageBytes = 16 * 1024 * 1024;
        public int FragmentPayloadBytes = 48 * 1024;
        public int MaxPendingBytesPerPeer = 32 * 1024 * 1024;
        public int MaxPendingMessagesPerPeer = 32;
        public double ReassemblyTimeoutSeconds = 30.0;
        public int CompressThresholdBytes = 2048;

        public int MaxFragmentCount
        {
            // The ceiling of MaxMessageBytes / FragmentPayloadBytes, plus one. With the defaults,
            // 16777216 / 49152 is 341.33, which rounds up to 342 and gives 343.
            get { return (MaxMessageBytes + FragmentPayloadBytes - 1) / FragmentPayloadBytes + 1; }
        }

        public void Validate()
        {
            if (MaxMessageBytes < 1024) throw new ArgumentException("MaxMessageBytes must be at least 1024");
            if (FragmentPayloadBytes < 1024 || FragmentPayloadBytes > 400 * 1024)
                throw new ArgumentException("FragmentPayloadBytes must be 1 KiB to 400 KiB");
            // A peer's pending allowance must hold at least one whole message.
            if (MaxPendingBytesPerPeer < MaxMessageBytes)
                throw new ArgumentException("MaxPendingBytesPerPeer must be at least MaxMessageBytes");
            // The fragment count has to fit in a ushort, whose maximum is 65535.
            if (MaxFragmentCount > ushort.MaxValue)
                throw new ArgumentException("Too many fragments for MaxMessageBytes/FragmentPayloadBytes");
        }
    }

    /// <summary>A message taken off the network, possibly stitched together from
    /// several fragments or decompressed on the way. The channel never sees more
    /// than the original payload bytes.</summary>
    public sealed class WireMessage
    {
        public int ChannelHash;
        public uint MessageId;
        /// <summary>The ticket a reply carries back.</summary>
        public uint CorrelationId;
        public FrameFlags Flags;
        public byte[] Payload;
    }
}
