// Synced state without the engine: the server's authority over edits, the client's copy following it
// through snapshots and deltas, and what the world file keeps across a restart.
using System;
using System.Collections.Generic;
using Obladex.Pure;
using Xunit;

namespace Tests.Pure
{
    public class StateTests
    {
        /// <summary>
        /// Link wires a server and a client together in memory. The server's outgoing bytes collect
        /// in ToClient until Deliver hands them over, while replies to requests come back directly
        /// through Ask.
        /// </summary>
        private sealed class Link
        {
            public readonly List<byte[]> ToClient = new List<byte[]>();
            public readonly List<StateChange> ServerChanges = new List<StateChange>();
            public readonly List<string> Resyncs = new List<string>();
            public readonly StateServer<string> Server;
            public readonly StateClient Client;
            /// <summary>
            /// The client keeps its own core for "a.mod", which the assertions read directly.
            /// </summary>
            public readonly StateStoreCore ClientCore = new StateStoreCore("a.mod", 0, 0);

            public Link(StateWriteAccess access, Func<string, StateChange, StateVerdict> validator = null)
            {
                // The send callback ignores the peer, and the change callback records every
                // applied change.
                Server = new StateServer<string>((peer, bytes) => ToClient.Add(bytes), c => ServerChanges.Add(c), null, null);
                // The server store begins with seed = "1", which a subscribing client should
                // receive.
                Server.AddStore(new StateStoreCore("a.mod", 4, 0), access, true, 1, validator, new Dictionary<string, string> { { "seed", "1" } });
                // The resync callback records each store id for which the client asks for a full
                // copy.
                Client = new StateClient(null, id => Resyncs.Add(id), null, null);
                Client.AddStore(ClientCore);
                Client.OnServerModsKnown(true);
            }

            public StateMessage Ask(StateMessage request, bool admin = false)
            {
                StateMessage reply;
                string error;
                // The request is encoded, run through the server as coming from "peer", and the
                // reply decoded; a decode failure fails with the codec's error.
                Assert.True(StateCodec.TryRead(Server.OnRequest("peer", admin, StateCodec.Write(request)), out reply, out error), error);
                return reply;
            }

            public StateChangeReply Change(string key, string value, bool admin, bool checkExpected = false, string expected = null)
                => (StateChangeReply)Ask(new StateChangeRequest { StoreId = "a.mod", Key = key, NewValue = value, HasExpected = checkExpected, Expected = expected }, admin);

            public void Deliver()
            {
                // Messages go over in the order they were sent, and the list is then cleared so
                // none is delivered twice.
                foreach (var bytes in ToClient) Client.OnStateMessage(bytes);
                ToClient.Clear();
            }
        }

        [Fact]
        public void Client_follows_the_server_in_order()
        {
            var link = new Link(StateWriteAccess.AdminOnly);
            var batch = link.Client.TakeSubscribeBatch();
            var reply = (StateSubscribeReply)link.Ask(new StateSubscribe { StoreIds = batch });
            // The snapshot the server pushed is delivered before OnSubscribeReply, together with
            // the batch that was subscribed.
            link.Deliver();
            link.Client.OnSubscribeReply(batch, reply);
            Assert.Equal("1", link.ClientCore.Get("seed", null));
            // Once subscribed, the client may send requests for the store.
            Assert.Equal(StateRequestGate.Send, link.Client.RequestGate("a.mod"));

            string reason;
            Assert.Equal(StateResult.Applied, link.Server.Set("a.mod", "x", "first", false, null, out reason));
            Assert.Equal(StateResult.Applied, link.Server.Set("a.mod", "x", "second", false, null, out reason));
            // A null value removes seed.
            Assert.Equal(StateResult.Applied, link.Server.Set("a.mod", "seed", null, false, null, out reason));
            // Flush packs the three sets into one delta carrying their final values: x is "second"
            // and seed is removed.
            link.Server.Flush();
            Assert.Single(link.ToClient);                       // one delta for the three sets
            link.Deliver();
            Assert.Equal("second", link.ClientCore.Get("x", null));
            Assert.False(link.ClientCore.Contains("seed"));
            // Three applied sets bring the revision to 3.
            Assert.Equal(3, link.ClientCore.Revision);
            // The change callback still sees every set, both writes to x included.
            Assert.Equal(new[] { "x", "x", "seed" }, link.ServerChanges.ConvertAll(c => c.Key).ToArray());

            // A delta that skips a revision is a gap: the client asks for the whole copy once.
            var late = new StateDelta { StoreId = "a.mod", From = 5, To = 6 };
            // The client stands at revision 3, so a delta from 5 leaves a gap.
            late.Entries.Add(new StateEntry("x", "lost"));
            link.Client.OnStateMessage(StateCodec.Write(late));
            // Even delivered twice, the gap triggers one resync, and the delta's value is not
            // applied.
            link.Client.OnStateMessage(StateCodec.Write(late));
            Assert.Equal(new[] { "a.mod" }, link.Resyncs.ToArray());
            Assert.Equal("second", link.ClientCore.Get("x", null));
        }

        [Fact]
        public void Server_accepts_and_refuses_edits()
        {
            // The validator refuses any change to "bad" and accepts all others.
            var link = new Link(StateWriteAccess.AdminOnly, (peer, change) => change.NewValue == "bad" ? StateVerdict.Refuse("no bad values") : StateVerdict.Accept());
            // Under AdminOnly, an edit from a non-admin is NotAllowed.
            Assert.Equal(StateResult.NotAllowed, link.Change("k", "v", false).Result);
            var applied = link.Change("k", "v", true);
            Assert.Equal(StateResult.Applied, applied.Result);
            // The first applied change on this server gives revision 1.
            Assert.Equal(1, applied.Revision);
            // Expected "other" does not match the stored "v", so the result is Conflict; the next
            // line expects "v", which matches and applies.
            Assert.Equal(StateResult.Conflict, link.Change("k", "w", true, true, "other").Result);
            Assert.Equal(StateResult.Applied, link.Change("k", "w", true, true, "v").Result);
            // Writing the current value again is Unchanged.
            Assert.Equal(StateResult.Unchanged, link.Change("k", "w", true).Result);
            var refused = link.Change("k", "bad", true);
            Assert.Equal(StateResult.Refused, refused.Result);
            // The validator's reason is passed back on the reply.
            Assert.Equal("no bad values", refused.Reason);
            Assert.Equal(StateResult.Malformed, link.Change("", "v", true).Result);   // the codec refuses a bad key
            for (int i = 0; i < 2; i++) link.Change("n" + i, "v", true);              // seed, k, n0, n1: full
            // With seed, k, n0 and n1 stored, a fifth key is not applied.
            Assert.NotEqual(StateResult.Applied, link.Change("n2", "v", true).Result);
            // A store id that the server does not host gives NoServerState.
            Assert.Equal(StateResult.NoServerState, ((StateChangeReply)link.Ask(new StateChangeRequest { StoreId = "other", Key = "k", NewValue = "v" }, true)).Result);

            StateMessage reply;
            string error;
            // A single byte that is no valid request still yields a readable reply: a change reply
            // marked Malformed.
            Assert.True(StateCodec.TryRead(link.Server.OnRequest("peer", true, new byte[] { 5 }), out reply, out error));
            Assert.Equal(StateResult.Malformed, ((StateChangeReply)reply).Result);
            // A resync is only for a peer that subscribed.
            Assert.Equal(StateResult.NoServerState, ((StateResyncReply)link.Ask(new StateResync { StoreId = "a.mod" })).Result);
            // With StateWriteAccess.None, even an admin is NotAllowed.
            Assert.Equal(StateResult.NotAllowed, new Link(StateWriteAccess.None).Change("k", "v", true).Result);
        }

        [Fact]
        public void Persistence_reloads_what_it_saved()
        {
            var file = new KvStore();
            // The last argument is the schema version stored with the data, as the Prepare calls
            // with 1, 2 and 3 show.
            Assert.True(StatePersistence.Write(file, "k", "v=1\n", 2));
            Assert.True(StatePersistence.Write(file, "gone", "x", 2));
            // Writing null for "gone" removes it, so only k remains.
            Assert.True(StatePersistence.Write(file, "gone", null, 2));
            Dictionary<string, string> saved;
            string error;
            // Writing the file out and reading it back through KvCodec shows that '=' and a
            // newline inside a value survive.
            Assert.True(KvCodec.TryRead(KvCodec.Write(file.Data), out saved, out error));

            Dictionary<string, string> values, fileValues;
            List<string> skipped;
            // With the same schema 2, the result is Loaded, and values holds only k, without the
            // schema entry.
            Assert.Equal(PersistLoad.Loaded, StatePersistence.Prepare(saved, 2, null, out values, out fileValues, out skipped, out error));
            Assert.Equal(new Dictionary<string, string> { { "k", "v=1\n" } }, values);

            // Saved by a newer version: loaded, but the file is not written this session.
            Assert.Equal(PersistLoad.NewerSchema, StatePersistence.Prepare(saved, 1, null, out values, out fileValues, out skipped, out error));
            // ApplyLoad with NewerSchema blocks writes for the session: Write returns false and
            // the file keeps "v=1\n".
            StatePersistence.ApplyLoad(file, PersistLoad.NewerSchema, fileValues);
            Assert.False(StatePersistence.Write(file, "k", "changed", 1));
            Assert.Equal("v=1\n", file.Data["k"]);

            // Saved by an older version: refused without a migration, rewritten with one.
            Assert.Equal(PersistLoad.MigrateFailed, StatePersistence.Prepare(saved, 3, null, out values, out fileValues, out skipped, out error));
            var upgraded = new KvStore();
            // The migration receives the saved version 2 and the values to edit in place; here it
            // rewrites k.
            var load = StatePersistence.Prepare(saved, 3, (from, d) => { d["k"] = "from " + from; }, out values, out fileValues, out skipped, out error);
            StatePersistence.ApplyLoad(upgraded, load, fileValues);
            Assert.Equal(PersistLoad.Migrated, load);
            Assert.Equal("from 2", values["k"]);
            // ApplyLoad stores the new version 3 under SchemaKey and marks the store dirty.
            Assert.Equal("3", upgraded.Data[StatePersistence.SchemaKey]);
            Assert.True(upgraded.Dirty);
        }
    }
}
