// Job 7: a synced-state store served by the host, changed on request and followed by a joined player.
using Obladex.Pure;
using Obladex.State;
using Xunit;

namespace Tests
{
    public class SyncedStateTests
    {
        /// <summary>
        /// Read decodes a message's payload and fails the test with the codec's own error text.
        /// Then it checks the exact message type and returns the message already cast to that type.
        /// </summary>
        private static T Read<T>(WireMessage message) where T : StateMessage
        {
            StateMessage read;
            string error;
            Assert.True(StateCodec.TryRead(message.Payload, out read, out error), error);
            return Assert.IsType<T>(read);
        }

        [Fact]
        public void The_host_serves_a_store_and_a_joined_player_follows_it()
        {
            World.Start();
            // For with a known id returns the same store even without options. ClientWrites Anyone
            // is what lets the joined player's change request below apply.
            var store = SyncedState.For("test.state", new StoreOptions { ClientWrites = StateWriteAccess.Anyone });
            Assert.Same(store, SyncedState.For("test.state"));
            // The store only becomes ready after a frame has run.
            World.Frames(1);
            Assert.True(store.IsReady);
            Assert.Equal(StateResult.Applied, store.Set("k", "v"));
            StateResult? asked = null;
            // Request goes through the request path instead of writing directly, so the answer
            // arrives through the callback after frames have run.
            store.Request("k", "w", (result, why) => asked = result);
            World.Frames(3);
            Assert.Equal(StateResult.Applied, asked);
            Assert.Equal("w", store.Get("k"));
            Assert.Contains(World.Console("obladex state").Split('\n'), line => line.Contains("test.state: ready yes"));

            var remote = new Remote(521);
            try
            {
                // Subscribing as request 1 gets two answers: a snapshot on the state channel and a
                // reply on the request channel. Both must give the same revision.
                remote.Send("obladex/state-req", StateCodec.Write(new StateSubscribe { StoreIds = { "test.state" } }), FrameFlags.Request, 1);
                World.Frames(2);
                var snapshot = Read<StateSnapshot>(Assert.Single(remote.Take("obladex/state")));
                Assert.Equal("w", snapshot.Entries.Find(e => e.Key == "k").Value);
                Assert.Equal(snapshot.Revision, Read<StateSubscribeReply>(Assert.Single(remote.Take("obladex/state-req"))).Stores[0].Revision);

                // A change after subscribing reaches the player as a delta. The delta starts at
                // the snapshot's revision, so the player can tell it follows what it already
                // holds.
                store.Set("k", "x");
                World.Frames(2);
                var delta = Read<StateDelta>(Assert.Single(remote.Take("obladex/state")));
                Assert.Equal(snapshot.Revision, delta.From);
                Assert.Equal("x", delta.Entries[0].Value);

                // Request id 2 keeps this reply apart from the subscribe reply. The store applies
                // the change because any client may write.
                remote.Send("obladex/state-req", StateCodec.Write(new StateChangeRequest { StoreId = "test.state", Key = "j", NewValue = "1" }), FrameFlags.Request, 2);
                World.Frames(2);
                Assert.Equal(StateResult.Applied, Read<StateChangeReply>(Assert.Single(remote.Take("obladex/state-req"))).Result);
                Assert.Equal("1", store.Get("j"));
            }
            finally { remote.Close(); }
        }
    }
}
