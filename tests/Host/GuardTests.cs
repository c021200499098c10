// Job 24: the guard plug-in, started by the example host beside Obladex, writes the activity transcript and the report;
// with a mod of the test's own, it names the mod's content, samples the player live, reads synced settings and shared handlers.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Obladex.Content;
using Obladex.Sync;
using UnityEngine;
using Xunit;

namespace Tests
{
    [BepInPlugin("tests.guard", "Guard test", "1.0.0")]
    public class GuardTestPlugin : BaseUnityPlugin
    {
        public void OnChanged(object sender, SettingChangedEventArgs e) { }
    }

    public class GuardTests
    {
        // The guard samples every 300 frames.
        private const int Tick = 300;
        private static GuardTestPlugin _mod;

        private static GuardTestPlugin Mod()
        {
            World.Start();
            return _mod ?? (_mod = new GameObject("Tests.Guard").AddComponent<GuardTestPlugin>());
        }

        private static string Read(string file) => File.ReadAllText(Path.Combine(World.Folder, "BepInEx", "ZensaTo", file)).Replace("\r", "");

        private static string Log() => File.ReadAllText(Path.Combine(World.Folder, "BepInEx", "obladex.log"));

        [Fact]
        public void A_mods_item_shows_under_the_mods_name_with_its_problem()
        {
            Mod();
            if (ObjectDB.instance.m_items.Count == 0)
            {
                // The world's item table holds the game's own items once the world loads.
                var wood = new GameObject("Wood");
                wood.SetActive(false);
                wood.AddComponent<ItemDrop>();
                var table = wood.AddComponent<ObjectDB>();
                table.m_items.Add(wood);
                ObjectDB.instance.CopyOtherDB(table);
            }
            var sword = new GameObject("gtests_Sword");
            sword.SetActive(false);
            sword.AddComponent<ItemDrop>();
            Assert.True(Items.Add(sword));
            World.Frames(Tick);
            Assert.Matches(@"\n  Guard test: \d+ items? without an icon: gtests_Sword", Read("activity.txt"));
            Assert.Matches(@"\[ASSETS *\] Content added by mods: .*Guard test: \d+ item", Log());
            Assert.Matches(@"\n-?\d+\tgtests_Sword\tGuard test\t1\.0\.0\t", Read("seen-content.txt"));
        }

        [Fact]
        public void An_inventory_change_shows_in_live_txt()
        {
            Mod();
            World.Frames(Tick);
            Player.m_localPlayer.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = new GameObject("gtests_Coin"), m_stack = 3 });
            World.Frames(Tick);
            Assert.Matches(@"\d\d:\d\d:\d\d\tITEM\t\t\+3 gtests_Coin in your inventory \(now 3\)\n", Read("live.txt"));
        }

        [Fact]
        public void A_synced_config_shows_in_the_synced_settings_line()
        {
            ConfigSync.For(Mod());
            World.Frames(Tick);
            Assert.Matches(@"\[SYNC *\] Synced settings: you host this world, so this PC's settings are used for .*Guard test", Log());
            Assert.Contains("== Synced settings ==\n  Synced settings: you host", Read("activity.txt"));
            Assert.Contains("\n  Guard test: this PC's settings (host)\n", Read("activity.txt"));
        }

        [Fact]
        public void A_handler_added_twice_gives_the_double_finding()
        {
            var mod = Mod();
            mod.Config.SettingChanged += mod.OnChanged;
            mod.Config.SettingChanged += mod.OnChanged;
            World.Frames(Tick);
            const string finding = "Duplicate registration: Guard test handles tests.guard.cfg SettingChanged twice (GuardTestPlugin.OnChanged) - it runs twice each time";
            Assert.Contains("[DOUBLE ] " + finding, Log());
            Assert.Contains("  " + finding + "\n", Read("activity.txt"));
        }
        [Fact]
        public void The_guard_writes_activity_and_report_and_attributes_a_mods_logged_error()
        {
            World.Start();
            World.Frames(2);
            // A mod's call that Obladex rejects and logs as an error through its BepInEx log source.
            Assert.False(Items.Add(new GameObject("gtests_NoDrop")));
            World.Frames(2);

            string here = Path.Combine(World.Folder, "BepInEx", "ZensaTo");
            string activity = File.ReadAllText(Path.Combine(here, "activity.txt"));
            Assert.Contains("== Loaded mods ==\n  Obladex 1.2.3 [dalsalix.obladex]\n  ZensaTo 1.6.0 [dalsalix.zensato]\n", activity.Replace("\r", ""));
            Assert.Matches(@"Obladex: \d+ patches on \d+ game methods \(", activity);
            Assert.Contains("ZNet.Awake <- postfix Obladex.Session.ZNetAwakePostfix (Obladex)", activity);
            string errors = activity.Substring(activity.IndexOf("== Errors =="));
            Assert.Contains("Obladex: 'gtests_NoDrop' has no ItemDrop; not an item.", errors.Substring(0, errors.IndexOf("== Loader ==")));

            string report = File.ReadAllText(Directory.GetFiles(here, "report-*.txt").Single());
            Assert.Matches(@"\[MODS +\] 2 mods loaded, \d+ patches", report);
            Assert.Matches(@"\[ERROR +\] Obladex: 'gtests_NoDrop' has no ItemDrop", report);
            Assert.Contains(activity, report);
        }
    }
}
