// The packet layer under the net channels: split, compress, put back together, refuse.
using System;
using System.Collections.Generic;
using Obladex.Pure;
using Xunit;

namespace Tests.Pure
{
    /// <summary>
    /// Packets come from Wire.Encode and go through a Reassembler. For each packet, the Reassembler
    /// reports Complete, Incomplete or Rejected, with a reason on refusals.
    /// </summary>
    public class NetWireTests
    {
        /// <summary>
        /// These limits are small, so a few kilobytes already split: bodies of at most 1024 bytes,
        /// compression from 512 bytes, and at most two unfinished messages per peer.
        /// </summary>
        private static WireLimits Limits() => new WireLimits { MaxMessageBytes = 8192, FragmentPayloadBytes = 1024, MaxPendingBytesPerPeer = 8192, MaxPendingMessagesPerPeer = 2, CompressThresholdBytes = 512 };

        private static byte[] Noise(int length)
        {
            var data = new byte[length];
            // Seeding Random with the length makes each buffer the same on every run, and random
            // bytes give deflate nothing to shrink.
            new Random(length).NextBytes(data);
            return data;
        }

        private static AcceptResult Feed(Reassembler r, List<byte[]> packets, double now = 0)
        {
            AcceptResult last = default(AcceptResult);
            // Only the status of the last packet is returned; with no packets, the result is the
            // default one.
            foreach (var p in packets) last = r.Accept(p, now);
            return last;
        }

        [Theory]
        [InlineData(300, false)]     // under the compression threshold: one packet
        [InlineData(5000, false)]    // noise does not compress: five fragments
        [InlineData(6000, true)]     // repeated text compresses
        public void Messages_round_trip(int length, bool compressible)
        {
            var limits = Limits();
            byte[] payload = compressible ? System.Text.Encoding.ASCII.GetBytes(new string('x', length)) : Noise(length);
            // For the 5000-byte case, 4 × 1024 = 4096 leaves 904 bytes for a fifth fragment.
            // Channel 77, correlation id 9 and the Request flag must all come back on the rebuilt
            // message.
            var packets = Wire.Encode(77, 5, 9, FrameFlags.Request, payload, limits);
            var r = new Reassembler(limits);
            // Delivered out of order: the last fragment first.
            packets.Reverse();
            // With the order reversed, the message becomes whole only when the original first
            // fragment arrives last, so reassembly must not depend on arrival order.
            AcceptResult result = Feed(r, packets);
            Assert.Equal(AcceptStatus.Complete, result.Status);
            Assert.Equal(payload, result.Message.Payload);
            Assert.Equal(77, result.Message.ChannelHash);
            Assert.Equal(9u, result.Message.CorrelationId);
            Assert.Equal(FrameFlags.Request, result.Message.Flags);
            // Completing a message frees its pending slot.
            Assert.Equal(0, r.PendingMessages);
            // 6000 identical bytes deflate to well under one fragment body, so a single packet
            // carries them.
            if (compressible) Assert.Single(packets);
        }

        [Fact]
        public void Damaged_or_truncated_packets_are_refused()
        {
            var limits = Limits();
            // 100 bytes is under the 512-byte threshold, so this is one uncompressed packet.
            byte[] one = Wire.Encode(1, 1, 0, FrameFlags.None, Noise(100), limits)[0];
            // The patches rely on the header layout: the version at byte 0, the flags at byte 13
            // and the fragment count at byte 16.
            var cases = new List<byte[]>
            {
                null,
                new byte[Wire.HeaderBytes - 1],
                one.AsSpan(0, one.Length - 1).ToArray(),                                     // body cut short
                Patch(one, 0, 2),                                                             // version
                Patch(one, 13, 0x80),                                                         // unknown flag
                Patch(one, 16, 3),                                                            // count says 3
            };
            // 4000 zero bytes compress into one packet whose body starts right after the header,
            // and the patched byte there breaks the deflate stream.
            var compressed = Wire.Encode(1, 2, 0, FrameFlags.None, new byte[4000], limits)[0];
            cases.Add(Patch(compressed, Wire.HeaderBytes, 0xFF));                            // bad deflate data
            // A fresh Reassembler for each case keeps one refusal from affecting the next.
            foreach (var packet in cases)
                Assert.Equal(AcceptStatus.Rejected, new Reassembler(limits).Accept(packet, 0).Status);
        }

        [Fact]
        public void A_fragment_that_disagrees_spoils_its_message()
        {
            var limits = Limits();
            // 3000 bytes of noise make three fragments of 1024, 1024 and 952 bytes.
            var packets = Wire.Encode(1, 3, 0, FrameFlags.None, Noise(3000), limits);
            var r = new Reassembler(limits);
            Assert.Equal(AcceptStatus.Incomplete, r.Accept(packets[0], 0).Status);
            // Sending the first fragment again is refused, and everything already held for that
            // message is dropped, as the zero counts below show.
            Assert.Equal(AcceptStatus.Rejected, r.Accept(packets[0], 0).Status);           // duplicate
            Assert.Equal(0, r.PendingMessages);
            Assert.Equal(0, r.PendingBytes);
        }

        [Fact]
        public void Admission_limits_and_expiry()
        {
            var limits = Limits();
            var r = new Reassembler(limits);
            var asked = new List<int>();
            // Admit returns null to let a message in, or a reason to refuse it; the reason comes
            // back on the result.
            r.Admit = (channel, flags, sent, original) => { asked.Add(channel); return channel == 13 ? "no" : null; };
            var refused = r.Accept(Wire.Encode(13, 1, 0, FrameFlags.None, new byte[10], limits)[0], 0);
            Assert.Equal("no", refused.Reason);
            // Two unfinished messages fill the allowance; a third is refused before Admit is asked.
            r.Accept(Wire.Encode(1, 2, 0, FrameFlags.None, Noise(2000), limits)[0], 0);
            // The second message starts at time 10, so the two have different ages when Expire
            // runs.
            r.Accept(Wire.Encode(1, 3, 0, FrameFlags.None, Noise(2000), limits)[0], 10);
            Assert.Equal(AcceptStatus.Rejected, r.Accept(Wire.Encode(1, 4, 0, FrameFlags.None, Noise(2000), limits)[0], 10).Status);
            // Admit was asked for the refused channel 13 and for the two admitted messages, but
            // not for the third. The refused message never counted as pending, which is why two
            // more still fit.
            Assert.Equal(new[] { 13, 1, 1 }, asked.ToArray());
            Assert.Equal(2, r.PendingMessages);
            // At time 31, the first message is 31 s old and the second 21 s old, so only the first
            // goes.
            r.Expire(31);                                                                     // the first is over 30 s old
            Assert.Equal(1, r.PendingMessages);
            // 8193 is one byte over MaxMessageBytes, so Encode throws instead of splitting it.
            Assert.Throws<ArgumentException>(() => Wire.Encode(1, 5, 0, FrameFlags.None, new byte[8193], limits));
        }

        private static byte[] Patch(byte[] data, int index, byte value)
        {
            // Cloning leaves the source packet intact for the other cases built from it.
            var copy = (byte[])data.Clone();
            copy[index] = value;
            return copy;
        }
    }
}
