// Jobs 1, 2 and 22: the plug-in starts every module in the host's server session, and the helpers other mods call.
using System;
using System.Reflection;
using Obladex;
using Obladex.Core;
using Obladex.Pure;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void Awake_starts_every_module_in_a_hosted_session()
        {
            World.Start();
            Assert.DoesNotContain(Log.Recent, line => line.Contains("failed to start") && !line.Contains("JobsA"));
            string modules = World.Console("obladex modules");
            foreach (string module in new[] { "Session", "Net", "Sync", "Content", "UI", "Map", "Spawns", "Admin" })
                Assert.Matches("console:   " + module + " +ON ", modules);
            Assert.DoesNotContain("OFF", modules);

            // Session.Init's ZNet postfix decided the kind when the host's ZNet woke up.
            Assert.True(Patches.IsActive("Session"));
            Assert.Equal(SessionKind.Host, Session.Kind);
            Assert.True(Session.IsServer && Session.HasLocalPlayer && Session.LocalIsAdmin && Session.LocalPlayerHasSpawned);

            // A spec whose target type was not found turns its module off, listed with what is missing.
            Assert.False(Patches.Apply("JobsOff", new[] { new PatchSpec { Method = "Gone" } }));
            Assert.Matches(@"  JobsOff +OFF +0 patches  missing: method \(no type\)\.Gone", Patches.Report());
        }

        [Fact]
        public void A_module_or_handler_that_throws_is_logged_and_the_rest_still_run()
        {
            World.Start();
            var tryModule = typeof(ObladexPlugin).GetMethod("Try", BindingFlags.NonPublic | BindingFlags.Static);
            tryModule.Invoke(null, new object[] { "JobsA", (Action)(() => throw new InvalidOperationException("no start")) });
            Assert.Contains(Log.Recent, line => line.Contains("Module JobsA failed to start") && line.Contains("no start"));

            int ran = 0;
            Action handlers = () => throw new InvalidOperationException("boom");
            handlers += () => ran++;
            SafeEvents.Invoke(handlers, "JobsA.Event");
            Action<int> typed = n => throw new InvalidOperationException("boom");
            typed += n => ran += n;
            SafeEvents.Invoke(typed, 10, "JobsA.Typed");
            SafeEvents.Invoke((Action)null, "JobsA.None");
            Assert.Equal(11, ran);
            Assert.Contains(Log.Recent, line => line.Contains("A handler of JobsA.Typed from Tests failed"));
        }

        [Fact]
        public void Session_kinds_and_the_local_admin()
        {
            // Job 2: the four facts read at ZNet.Awake decide the kind; headless outranks an open server.
            Assert.Equal(SessionKind.None, SessionRules.Decide(false, true, true, false));
            Assert.Equal(SessionKind.Client, SessionRules.Decide(true, false, true, true));
            Assert.Equal(SessionKind.DedicatedServer, SessionRules.Decide(true, true, true, true));
            Assert.Equal(SessionKind.Host, SessionRules.Decide(true, true, true, false));
            Assert.Equal(SessionKind.SinglePlayer, SessionRules.Decide(true, true, false, false));
            Assert.False(SessionRules.IsServer(SessionKind.Client) || SessionRules.HasLocalPlayer(SessionKind.DedicatedServer));
            Assert.True(SessionRules.IsServer(SessionKind.DedicatedServer) && SessionRules.HasLocalPlayer(SessionKind.Client));

            // A client is admin when the admin list holds its full id, or its bare id on Steam only.
            var list = new System.Collections.Generic.List<string> { "Steam:76561", "Local:42" };
            Assert.True(AdminRules.AdminListHas(list, "Local", "42", "Local:42"));
            Assert.True(AdminRules.AdminListHas(new[] { "76561" }, "Steam", "76561", "Steam:76561"));
            Assert.False(AdminRules.AdminListHas(new[] { "42" }, "Local", "42", "Local:42"));
            Assert.False(AdminRules.AdminListHas(list, "Local", "", "Local:42"));
        }
    }
}
