// Job 24: the guard plug-in, started by the example host beside Obladex, writes the activity transcript and the report.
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
    public class GuardTests
    {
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

        // With a mod of the test's own: its content, live samples, synced settings and shared handlers.
        // The guard samples every 300 frames.
        private const int Tick = 300;
        private static ContentTestMod _mod;

        private static ContentTestMod Mod()
        {
            World.Start();
            return _mod ?? (_mod = new GameObject("Tests.Content").AddComponent<ContentTestMod>());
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
            Assert.Matches(@"\n  Content test: \d+ items? without an icon: gtests_Sword", Read("activity.txt"));
            Assert.Matches(@"\[ASSETS *\] Content added by mods: .*Content test: \d+ item", Log());
            Assert.Matches(@"\n-?\d+\tgtests_Sword\tContent test\t1\.0\.0\t", Read("seen-content.txt"));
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
            Assert.Matches(@"\[SYNC *\] Synced settings: you host this world, so this PC's settings are used for .*Content test", Log());
            Assert.Contains("== Synced settings ==\n  Synced settings: you host", Read("activity.txt"));
            Assert.Contains("\n  Content test: this PC's settings (host)\n", Read("activity.txt"));
        }

        [Fact]
        public void A_handler_added_twice_gives_the_double_finding()
        {
            var mod = Mod();
            mod.Config.SettingChanged += mod.OnChanged;
            mod.Config.SettingChanged += mod.OnChanged;
            World.Frames(Tick);
            const string finding = "Duplicate registration: Content test handles tests.content.cfg SettingChanged twice (ContentTestMod.OnChanged) - it runs twice each time";
            Assert.Contains("[DOUBLE ] " + finding, Log());
            Assert.Contains("  " + finding + "\n", Read("activity.txt"));
        }
    }

    // Obladex takes the first plug-in by GUID as the maker of what the tests' assembly adds, so this GUID sorts first.
    [BepInPlugin("tests.content", "Content test", "1.0.0")]
    public class ContentTestMod : BaseUnityPlugin
    {
        public void OnChanged(object sender, SettingChangedEventArgs e) { }
    }
}
