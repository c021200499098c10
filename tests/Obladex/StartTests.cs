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

        [Theory]
        [InlineData("Session", true)]
        [InlineData("session", false)]
        [InlineData("NoSuchModule", false)]
        public void Patches_IsActive_answers_by_exact_module_name(string module, bool active)
        {
            World.Start();
            Assert.Equal(active, Patches.IsActive(module));
        }
    }
}
