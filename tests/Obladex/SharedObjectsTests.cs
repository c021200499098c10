// Job 6: ownership of a game object between the host and a joined player: holds and guards refuse,
// a grant hands the object over, and asking for it back gets it back.
using System.Collections.Generic;
using Obladex.Pure;
using Obladex.Shared;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Ownership is handed around between the host and one joined player. Guards and removed
    /// handlers are cleaned up in the finally block because World.Start runs the host only once per
    /// test run, so every later test shares this state.
    /// </summary>
    public class SharedObjectsTests
    {
        [Fact]
        public void Ownership_moves_between_the_host_and_a_joined_player()
        {
            World.Start();
            var view = new GameObject("test-crate").AddComponent<ZNetView>();
            // A view made on the host counts as the host's own. Asking for something already owned
            // calls the success callback at once, before any frame runs.
            Assert.True(SharedObjects.IsMine(view));
            bool granted = false;
            SharedObjects.RequestOwnership(view, () => granted = true);
            Assert.True(granted);

            // Peer 531 is the id that the guard added below matches.
            var remote = new Remote(531);
            var replies = new List<OwnershipResult>();
            // A reply carries a long and then the result as an int. The long is skipped, so only
            // the results are kept, in arrival order.
            remote.Routed.Register<ZPackage>("Obladex.Own.Reply", (sender, pkg) => { pkg.ReadLong(); replies.Add((OwnershipResult)pkg.ReadInt()); });
            // The joined player hands over what it owns whenever it is asked.
            remote.Routed.Register<ZPackage>("Obladex.Own.Request", (sender, pkg) =>
            {
                // The request holds the object id, then a long the guard sees as the player id
                // (7), then a long that is echoed back in the reply.
                ZDOID id = pkg.ReadZDOID();
                pkg.ReadLong();
                var reply = new ZPackage();
                reply.Write(pkg.ReadLong());
                reply.Write((int)OwnershipResult.Granted);
                // The player takes ownership before it replies, so the host's copy shows the new
                // owner by the time the Granted reply lands.
                ZDOMan.instance.GetZDO(id).SetOwner(sender);
                remote.Routed.InvokeRoutedRPC(sender, "Obladex.Own.Reply", reply);
            });
            // Ask sends one request as the joined player, runs two frames for the host's answer,
            // and returns the newest reply. If no reply came, the index is -1 and the test throws.
            OwnershipResult Ask()
            {
                var request = new ZPackage();
                request.Write(view.GetZDO().m_uid);
                request.Write(7L);
                request.Write(1L);
                remote.Routed.InvokeRoutedRPC(ZNet.instance.GetUID(), "Obladex.Own.Request", request);
                World.Frames(2);
                return replies[replies.Count - 1];
            }
            try
            {
                // The object is released before the guard is added, so each refusal below comes
                // from one cause only.
                Assert.True(SharedObjects.Hold(view, 5));
                Assert.Equal(OwnershipResult.Held, Ask());
                SharedObjects.Release(view);
                // The guard refuses only player 7 from peer 531 and grants everything else. Ask
                // always sends exactly that pair.
                SharedObjects.AddGuard("test", (v, zdo, fromPeer, playerId) => fromPeer == 531 && playerId == 7 ? OwnershipResult.NoAccess : OwnershipResult.Granted);
                Assert.Equal(OwnershipResult.NoAccess, Ask());
                SharedObjects.RemoveGuard("test");
                Assert.Equal(OwnershipResult.Granted, Ask());
                // The Granted result really moved the object: the owner is now peer 531, not the
                // host.
                Assert.Equal(531, view.GetZDO().GetOwner());
                Assert.False(SharedObjects.IsMine(view));

                OwnershipResult? back = null;
                // Both callbacks write to back, so a null after three frames means neither one
                // fired. Three frames cover the request going out and the reply coming in.
                SharedObjects.RequestOwnership(view, () => back = OwnershipResult.Granted, result => back = result);
                World.Frames(3);
                Assert.Equal(OwnershipResult.Granted, back);
                Assert.True(SharedObjects.IsMine(view));
            }
            finally
            {
                // The guard is removed again here in case an assert failed between AddGuard and
                // RemoveGuard.
                SharedObjects.RemoveGuard("test");
                remote.Close();
            }
        }
    }
}
