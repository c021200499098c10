// The ownership protocol between two games, over a world that only records what it is told.
using System.Collections.Generic;
using Obladex.Pure;
using Xunit;

namespace Tests.Pure
{
    public class OwnershipTests
    {
        /// <summary>
        /// The fake keeps owners in a dictionary where 0 means unowned and a missing entry means
        /// the object is gone. It records every outgoing message as a string and answers every
        /// guard check with Answer.
        /// </summary>
        private sealed class FakeWorld : IOwnershipWorld
        {
            public long LocalPeer { get; set; } = 1;
            public readonly Dictionary<ObjectKey, long> Owners = new Dictionary<ObjectKey, long>();
            public readonly List<string> Sent = new List<string>();
            public OwnershipResult Answer = OwnershipResult.Granted;

            public bool Exists(ObjectKey key) => Owners.ContainsKey(key);
            /// <summary>
            /// Being the owner needs the entry to exist and to hold LocalPeer.
            /// </summary>
            public bool IsOwner(ObjectKey key) => Exists(key) && Owners[key] == LocalPeer;
            public long OwnerOf(ObjectKey key) => Exists(key) ? Owners[key] : 0;
            public void Claim(ObjectKey key) => Owners[key] = LocalPeer;
            public void GiveTo(ObjectKey key, long peer) => Owners[key] = peer;
            public void SendRequest(long toPeer, ObjectKey key, long playerId, long requestId) => Sent.Add("ask " + toPeer + " #" + requestId);
            public void SendReply(long toPeer, long requestId, OwnershipResult result) => Sent.Add("reply " + toPeer + " #" + requestId + " " + result);
            /// <summary>
            /// The arguments are ignored; the verdict is whatever Answer holds.
            /// </summary>
            public OwnershipResult Check(ObjectKey key, long fromPeer, long playerId) => Answer;
        }

        private static readonly ObjectKey Key = new ObjectKey(9, 1);

        [Fact]
        public void Grants_refuses_and_times_out()
        {
            var world = new FakeWorld();
            var protocol = new OwnershipProtocol(world);
            var results = new List<OwnershipResult>();
            System.Action granted = () => results.Add(OwnershipResult.Granted);

            // Unowned: claimed at once. Gone: refused at once.
            world.Owners[Key] = 0;
            // The third argument is the current time and the fourth the timeout, as the deadline
            // case below shows. A return of 0 means the request finished at once, here by claiming
            // the unowned object for peer 1.
            Assert.Equal(0, protocol.Request(Key, 5, 0, 3, granted, results.Add));
            Assert.Equal(1, world.Owners[Key]);
            // Key (9, 2) has no entry, so Gone goes straight to the failure callback.
            protocol.Request(new ObjectKey(9, 2), 5, 0, 3, granted, results.Add);

            // Owned by peer 2: asked; the grant completes only once ownership shows up here.
            world.Owners[Key] = 2;
            // The returned id tags the ask sent to owner 2.
            long id = protocol.Request(Key, 5, 0, 3, granted, results.Add);
            Assert.Equal("ask 2 #" + id, world.Sent[0]);
            // A Granted reply alone leaves the request pending while the world still lists peer 2
            // as owner.
            protocol.OnReply(2, id, OwnershipResult.Granted, 1);
            Assert.Equal(1, protocol.PendingCount);
            world.Owners[Key] = 1;
            // The next Tick sees peer 1 as owner and calls the grant callback.
            protocol.Tick(1.1f);

            // A refusal ends it; an answer from another peer than the one asked is ignored.
            world.Owners[Key] = 2;
            id = protocol.Request(Key, 5, 2, 3, granted, results.Add);
            // Peer 3 was never asked, so its Granted changes nothing; InUse from peer 2 ends the
            // request through the failure callback.
            protocol.OnReply(3, id, OwnershipResult.Granted, 2);
            protocol.OnReply(2, id, OwnershipResult.InUse, 2);

            // No answer: NoAnswer at the deadline (timeouts under 0.5 s count as 0.5 s).
            id = protocol.Request(Key, 5, 10, 0.1f, granted, results.Add);
            // The 0.1 s timeout is raised to 0.5 s, so the deadline is 10 + 0.5 = 10.5: the
            // request is still pending at 10.4 and gets NoAnswer at 10.5.
            protocol.Tick(10.4f);
            Assert.Equal(1, protocol.PendingCount);
            protocol.Tick(10.5f);
            // In order: the claim, the gone object, the grant from peer 2, the refusal and the
            // timeout.
            Assert.Equal(new[] { OwnershipResult.Granted, OwnershipResult.Gone, OwnershipResult.Granted, OwnershipResult.InUse, OwnershipResult.NoAnswer }, results.ToArray());
            Assert.Equal(0, protocol.PendingCount);
        }

        [Fact]
        public void One_retry_after_not_owner_follows_the_object()
        {
            var world = new FakeWorld();
            var protocol = new OwnershipProtocol(world);
            var results = new List<OwnershipResult>();
            world.Owners[Key] = 2;
            long id = protocol.Request(Key, 5, 0, 5, () => results.Add(OwnershipResult.Granted), results.Add);
            protocol.OnReply(2, id, OwnershipResult.NotOwner, 0);
            world.Owners[Key] = 3;                                   // it moved on meanwhile
            // The retry goes out on Tick, not inside OnReply: the owner changed to 3 only after
            // the reply, yet the second ask went to peer 3 under the same request id.
            protocol.Tick(0.3f);
            Assert.Equal("ask 3 #" + id, world.Sent[1]);
            protocol.OnReply(3, id, OwnershipResult.NotOwner, 0.4f);  // a second NotOwner ends it
            // The first NotOwner produced no result; only the final failure is reported.
            Assert.Equal(new[] { OwnershipResult.NotOwner }, results.ToArray());
        }

        [Theory]
        [InlineData(1, false, OwnershipResult.Granted, OwnershipResult.Granted)]
        [InlineData(1, true, OwnershipResult.Granted, OwnershipResult.Held)]
        [InlineData(1, false, OwnershipResult.NoAccess, OwnershipResult.NoAccess)]
        [InlineData(4, false, OwnershipResult.Granted, OwnershipResult.NotOwner)]
        public void The_owner_decides(long owner, bool held, OwnershipResult guard, OwnershipResult expected)
        {
            var world = new FakeWorld { Answer = guard };
            world.Owners[Key] = owner;
            var protocol = new OwnershipProtocol(world);
            // The hold starts at time 0 and asks for 30 s. Clamped to 10 s, it still covers the
            // request at 9.9.
            if (held) Assert.True(protocol.Hold(Key, 0, 30));       // clamped to 10 s
            // Peer 7 asks with request id 42, which the reply echoes.
            protocol.OnRequest(7, Key, 5, 42, 9.9f);
            Assert.Equal("reply 7 #42 " + expected, world.Sent[0]);
            // Only a Granted reply moves ownership to the asking peer; otherwise the owner stays
            // as it was.
            Assert.Equal(expected == OwnershipResult.Granted ? 7 : owner, world.Owners[Key]);
            // At exactly 10 s the hold has ended, so Decide grants again.
            if (held) Assert.Equal(OwnershipResult.Granted, protocol.Decide(Key, 7, 5, 10f));
        }
    }
}
