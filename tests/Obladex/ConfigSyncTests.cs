// Job 5: a mod's config file synced from the host to a joined player, with edits answered by the server.
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Obladex.Pure;
using Obladex.Sync;
using Xunit;

namespace Tests
{
    public class ConfigSyncTests
    {
        /// <summary>
        /// Returns null when the snapshots hold no test.config mod or that mod holds no such key; a
        /// message that cannot be decoded fails the test instead.
        /// </summary>
        private static ConfigValue Value(WireMessage message, string key)
        {
            List<ConfigSnapshot> snapshots;
            string error;
            Assert.True(ConfigCodec.TryReadSnapshots(message.Payload, out snapshots, out error), error);
            var mine = snapshots.Find(s => s.ModGuid == "test.config");
            return mine == null ? null : mine.Values.Find(v => v.Key == key);
        }

        [Fact]
        public void Server_values_reach_a_joined_player_and_edits_are_answered()
        {
            World.Start();
            // Speed is bound at 1.5 and registered under test.config before the player joins.
            var file = new ConfigFile(Path.Combine(World.Folder, "test.config.cfg"), true);
            var speed = file.Bind("General", "Speed", 1.5f);
            var config = ConfigSync.For("test.config", file).Add(speed);
            // A second For with the same GUID returns the same instance rather than a new one.
            Assert.Same(config, ConfigSync.For("test.config", file));
            Assert.True(config.IsReady);
            var remote = new Remote(511);
            try
            {
                // The player's first obladex/config message holds Speed as the text "1.5".
                Assert.Equal("1.5", Value(Assert.Single(remote.Take("obladex/config")), "Speed").Value);

                var answers = new List<ConfigEditResult>();
                // Three edits made here, on the host: a known entry, an unknown key, and an
                // unknown mod. Their answers come back in that order.
                ConfigSync.RequestEdit("test.config", "General", "Speed", "2.5", (result, inForce) => answers.Add(result));
                ConfigSync.RequestEdit("test.config", "General", "Missing", "1", (result, inForce) => answers.Add(result));
                ConfigSync.RequestEdit("other.config", "General", "Speed", "1", (result, inForce) => answers.Add(result));
                World.Frames(4);
                Assert.Equal(new[] { ConfigEditResult.Applied, ConfigEditResult.UnknownEntry, ConfigEditResult.UnknownMod }, answers.ToArray());
                Assert.Equal(2.5f, speed.Value);
                // The applied edit is sent to the joined player again as a fresh snapshot.
                Assert.Equal("2.5", Value(Assert.Single(remote.Take("obladex/config")), "Speed").Value);

                // The edit channel takes admins only: a joined player's edit changes nothing.
                remote.Send("obladex/config-edit", ConfigCodec.WriteEdit("test.config", new ConfigValue("General", "Speed", "9")));
                World.Frames(3);
                Assert.Equal(2.5f, speed.Value);
                // Besides Speed staying 2.5, the player gets no answer on the result channel.
                Assert.Empty(remote.Take("obladex/config-edit-result"));
            }
            finally { remote.Close(); }
        }
    }
}
