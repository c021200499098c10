// Job 4: a joining player's mod list is checked by the host, which answers with its own and refuses a mismatch.
using Obladex.Compat;
using Obladex.Content;
using Obladex.Core;
using Obladex.Pure;
using Xunit;

namespace Tests
{
    public class CompatTests
    {
        /// <summary>
        /// The payload is two byte arrays in a row: the Hello, then a HelloExt carrying the content
        /// hashes. The Obladex entry always comes before the extra mods.
        /// </summary>
        private static byte[] HelloWith(SemVer obladex, ContentHashes content, params ModInfo[] mods)
        {
            var hello = new Hello { HandshakeProtocol = HelloCodec.CurrentProtocol, LibraryVersion = obladex };
            hello.Mods.Add(new ModInfo("dalsalix.obladex", "Obladex", obladex, ModRequirement.VersionCheckOnly, VersionMatch.Major));
            hello.Mods.AddRange(mods);
            var package = new ZPackage();
            package.Write(HelloCodec.Write(hello));
            package.Write(HelloExtCodec.Write(new HelloExt { Content = content }));
            return package.GetArray();
        }

        private static Hello ReadHello(WireMessage message)
        {
            Hello hello;
            string error;
            // Only the first byte array of the answer, the Hello, is decoded; on failure the
            // codec's error becomes the assertion message.
            Assert.True(HelloCodec.TryRead(new ZPackage(message.Payload).ReadByteArray(), out hello, out error), error);
            return hello;
        }

        [Fact]
        public void A_matching_player_is_answered_and_a_mismatched_one_refused()
        {
            World.Start();
            // The host's mod from BepInEx/plugins is marked [ObladexMod]: it is announced with its rule.
            Assert.Contains(ModCompat.LocalMods, m => m.Guid == "jobs.mod" && m.Name == "Jobs mod" && m.Version == new SemVer(1, 2, 0)
                && m.Requirement == ModRequirement.EveryoneMustHave && m.Match == VersionMatch.Minor && m.MinimumOtherVersion == new SemVer(1, 1, 0) && m.PackageId == "Jobs-Mod");
            // The player's copy of jobs.mod has the same GUID, version, and rule as the host's.
            var jobsMod = new ModInfo("jobs.mod", "Jobs mod", new SemVer(1, 2, 0), ModRequirement.EveryoneMustHave, VersionMatch.Minor);
            var ok = new Remote(701);
            try
            {
                // Obladex 1.9.0 with the Major rule against the host's 1.2.3, plus content equal
                // to the host's own fingerprint, makes an accepted player.
                ok.Send("obladex.hello", HelloWith(new SemVer(1, 9, 0), ContentModule.Fingerprint, jobsMod));
                World.Frames(2);
                // An accepted player gets the host's own mod list back and no reject.
                Assert.Contains(ReadHello(Assert.Single(ok.Take("obladex.hello"))).Mods, m => m.Guid == "dalsalix.obladex");
                Assert.Empty(ok.Take("obladex.reject"));
                Assert.True(ModCompat.ClientHasObladex(ok.Peer));
                Assert.Equal(new SemVer(1, 9, 0), ModCompat.ClientObladexVersion(ok.Peer));
                // A damaged hello is warned about, not thrown.
                ok.Send("obladex.hello", new byte[] { 1, 2 });
                World.Frames(2);
                // The only assertion is the warning in Log.Recent.
                Assert.Contains(Log.Recent, l => l.Contains("Unreadable mod list from"));
            }
            finally { ok.Close(); }

            var bad = new Remote(702);
            try
            {
                // Its content for the mod differs from the host's.
                var other = new ContentHashes();
                // A count and hash for jobs.mod that differ from the host's.
                other.Owners["jobs.mod"] = new OwnerHash { Count = 9, Hash = 1 };
                // This player sends Obladex 2.0.0, lacks jobs.mod, and has test.both, which the
                // host does not.
                bad.Send("obladex.hello", HelloWith(new SemVer(2, 0, 0), other,
                    new ModInfo("test.both", "Both", new SemVer(1, 0, 0), ModRequirement.EveryoneMustHave, VersionMatch.Exact)));
                World.Frames(2);
                RejectBlock block;
                string error;
                Assert.True(RejectCodec.TryRead(new ZPackage(Assert.Single(bad.Take("obladex.reject")).Payload).ReadByteArray(), out block, out error), error);
                // The four problems come in this order: Obladex's version to change, jobs.mod to
                // install with its package id, test.both to remove, and jobs.mod's content that
                // differs.
                Assert.Collection(block.Problems,
                    p => Assert.Equal(ProblemAction.ChangeVersion, p.Action),
                    p => Assert.Equal((ProblemAction.Install, "jobs.mod", "Jobs-Mod"), (p.Action, p.Guid, p.PackageId)),
                    p => Assert.Equal(ProblemAction.Remove, p.Action),
                    p => Assert.Equal((ProblemAction.ContentDiffers, "jobs.mod"), (p.Action, p.Guid)));
                // The reject carries the host's content hash for jobs.mod, so the player can
                // compare it with its own.
                Assert.Equal(ContentModule.Fingerprint.Owners["jobs.mod"].Hash, block.Ext.Content.Owners["jobs.mod"].Hash);
                // After the reject, the host's side of the connection is closed.
                Assert.False(bad.ServerSide.m_socket.IsConnected());
            }
            finally { bad.Close(); }
        }
    }
}
