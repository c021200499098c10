// Job 3: named channels between peers, registered as another mod would, on the host and a joined player.
using System;
using System.Collections.Generic;
using Obladex.Net;
using Obladex.Pure;
using Xunit;

namespace Tests
{
    public class NetTests
    {
        /// <summary>
        /// One overload packs a string into a package. The other reads a string back from raw
        /// payload bytes.
        /// </summary>
        private static ZPackage Text(string text) { var p = new ZPackage(); p.Write(text); return p; }
        private static string Text(byte[] data) => new ZPackage(data).ReadString();

        /// <summary>
        /// Cached because registering "test/echo" a second time throws, as asserted below. It is
        /// shared across tests in the same run.
        /// </summary>
        private static Channel _echo;
        private static Channel Echo()
        {
            World.Start();
            // The handler answers each request with "echo " plus the request's text.
            return _echo ?? (_echo = RuneNet.RegisterRequests("test/echo", (from, request) => Text("echo " + request.ReadString())));
        }

        [Fact]
        public void Requests_are_answered_on_the_host_and_for_a_joined_player()
        {
            var channel = Echo();
            var answers = new List<string>();
            // The success callback marks replies that came from the local peer. The failure
            // callback records "failed", which must not appear.
            channel.RequestFromServer(Text("hi"), (from, reply) => answers.Add(reply.ReadString() + (from.IsLocal ? " (local)" : "")), () => answers.Add("failed"), 5);
            World.Frames(3);
            // The host answers its own request, so the only answer is marked local.
            Assert.Equal(new[] { "echo hi (local)" }, answers.ToArray());

            var remote = new Remote(501);
            try
            {
                // Sent as a request with correlation id 7. The reply must come back flagged as a
                // response and carrying that same id.
                remote.Send("test/echo", Text("yo").GetArray(), FrameFlags.Request, 7);
                World.Frames(3);
                var reply = Assert.Single(remote.Take("test/echo"));
                Assert.Equal(FrameFlags.Response, reply.Flags);
                Assert.Equal(7u, reply.CorrelationId);
                Assert.Equal("echo yo", Text(reply.Payload));
                Assert.Throws<InvalidOperationException>(() => RuneNet.Register("test/echo", (f, m) => { }));
            }
            finally { remote.Close(); }
        }

        [Fact]
        public void Direction_admin_and_size_rules()
        {
            World.Start();
            var seen = new List<string>();
            // Only a client may send on this channel, and only an admin.
            var toServer = RuneNet.Register("test/admin-in", (from, m) => seen.Add("in " + m.ReadString()), new ChannelOptions { Direction = ChannelDirection.ClientToServer, AdminOnly = true });
            // Only the server may send on this channel, and a message may be at most 1024 bytes.
            var toClients = RuneNet.Register("test/out", (from, m) => seen.Add("out " + m.ReadString()), new ChannelOptions { Direction = ChannelDirection.ServerToClient, MaxMessageBytes = 1024 });
            var remote = new Remote(502);
            try
            {
                NetPeer peer = remote.Peer;
                Assert.Contains(peer, RuneNet.Peers);
                // On the host, the local peer is also the server peer.
                Assert.Equal(RuneNet.LocalPeer, RuneNet.ServerPeer);
                // The sender is not an admin.
                remote.Send("test/admin-in", Text("not admin").GetArray());
                // This message goes against the channel's direction.
                remote.Send("test/out", Text("wrong way").GetArray());
                remote.Send("test/out", new byte[2000]);                       // over the channel's size
                remote.Send("test/nobody", new byte[1]);                       // no such channel here
                World.Frames(2);
                Assert.Empty(seen);
                // Each of the four messages above was refused and counted for this peer, and none
                // reached a handler.
                Assert.Equal(4, peer.Stats.Refused);
                // Putting the peer's host name on the admin list lets the same kind of message
                // through.
                ZNet.instance.GetAdminList().Add(peer.HostName);
                remote.Send("test/admin-in", Text("admin").GetArray());
                World.Frames(2);
                Assert.Equal(new[] { "in admin" }, seen.ToArray());

                // A message larger than one packet leaves through the outbox over later frames.
                var big = new byte[RuneNet.Limits.FragmentPayloadBytes * 3];
                // A fixed seed keeps the random payload the same from run to run.
                new Random(1).NextBytes(big);
                toClients.BroadcastToRemote(new ZPackage(big));
                // Right after the broadcast, part of the message still waits in the peer's outbox.
                Assert.True(peer.Stats.OutboxBytes > 0);
                World.Frames(4);
                // After a few frames the fragments arrive and reassemble to the exact original
                // bytes, and the outbox is empty.
                Assert.Equal(big, Assert.Single(remote.Take("test/out")).Payload);
                Assert.Equal(0, peer.Stats.OutboxBytes);
            }
            finally
            {
                // The admin list belongs to the shared ZNet instance, so it is cleared even if the
                // test failed.
                ZNet.instance.GetAdminList().Clear();
                remote.Close();
            }
        }

        [Fact]
        public void A_closed_connection_is_announced_once_and_forgotten()
        {
            World.Start();
            var gone = new List<NetPeer>();
            Action<NetPeer> onGone = gone.Add;
            RuneNet.PeerDisconnected += onGone;
            try
            {
                var remote = new Remote(503);
                NetPeer peer = remote.Peer;
                // Only the client's socket is closed. The host has to notice the dead connection
                // during the following frames.
                remote.ClientSide.m_socket.Close();                            // dropped without a goodbye
                World.Frames(2);
                remote.Close();
                // The disconnect is announced exactly once, even though Close disconnects the same
                // connection again.
                Assert.Equal(new[] { peer }, gone.ToArray());
                // After the disconnect, the connection no longer maps to a peer, and the old peer
                // reports itself as not connected.
                Assert.Null(RuneNet.Find(remote.ServerSide));
                Assert.False(peer.IsConnected);
            }
            finally { RuneNet.PeerDisconnected -= onGone; }
        }
    }
}
