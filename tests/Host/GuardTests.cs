// Job 24: the guard plug-in, started by the example host beside Obladex and a mod of the tests' own, writes the activity transcript and the report.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Obladex.Content;
using Obladex.Sync;
using UnityEngine;
using Xunit;
using ZensaTo.Shared;

namespace Tests
{
    /// <summary>A mod the host loads at start: its Awake fails, and its prefix fails once patched in.</summary>
    [BepInPlugin("tests.guard", "Guard test", "1.0.0")]
    public class GuardTestMod : BaseUnityPlugin
    {
        internal static GuardTestMod Instance;

        void Awake()
        {
            Instance = this;
            throw new InvalidOperationException("gtests awake failed");
        }

        internal void Error(string text) => Logger.LogError(text);

        internal static void Prefix() => throw new InvalidOperationException("gtests prefix failed");
    }

    public class GuardTests
    {
        [Fact]
        public void The_guard_writes_activity_and_report_and_attributes_a_mods_logged_error()
        {
            World.Start();
            World.Frames(2);
            // A mod's call that Obladex rejects and logs as an error through its BepInEx log source.
            Assert.False(Items.Add(new GameObject("gtests_NoDrop")));
            // The game's line about an object whose mod is gone, on this PC that hosts the world.
            Debug.Log("Missing prefab hash: 4242");
            // The test mod patches two game methods after start, one of them twice.
            var harmony = new Harmony("tests.guard");
            var prefix = new HarmonyMethod(typeof(GuardTestMod), nameof(GuardTestMod.Prefix));
            MethodInfo inUse = AccessTools.Method(typeof(Container), nameof(Container.IsInUse)), name = AccessTools.Method(typeof(PlayerProfile), nameof(PlayerProfile.GetName));
            harmony.Patch(inUse, prefix);
            harmony.Patch(inUse, prefix);
            harmony.Patch(name, prefix);
            World.Frames(300);
            // The game's log of a failure inside a method that only the test mod patches.
            Debug.LogError("NullReferenceException: Object reference not set to an instance of an object\n  at (wrapper dynamic-method) Container.DMD<Container::IsInUse>(Container)");
            World.Frames(1);

            string here = Path.Combine(World.Folder, "BepInEx", "ZensaTo");
            string activity = File.ReadAllText(Path.Combine(here, "activity.txt")).Replace("\r", "");
            Assert.Contains("== Loaded mods ==\n  Obladex 1.2.3 [dalsalix.obladex]\n  Guard test 1.0.0 [tests.guard]\n  Jobs mod 1.2.0 [jobs.mod]\n  ZensaTo 1.6.0 [dalsalix.zensato]\n", activity);
            Assert.Matches(@"Obladex: \d+ patches on \d+ game methods \(", activity);
            Assert.Contains("Guard test: 3 patches on 2 game methods (3 prefix)", activity);
            Assert.Contains("ZNet.Awake <- postfix Obladex.Session.ZNetAwakePostfix (Obladex)", activity);
            Assert.Contains("PlayerProfile.GetName <- prefix Tests.GuardTestMod.Prefix (Guard test)", activity);
            Assert.Contains("Duplicate registration: Guard test applied the same patch twice to Container.IsInUse (prefix) - it runs twice there", activity);
            Assert.Contains("Objects from a mod that is no longer installed are deleted from this world when you come near them.", activity);
            string errors = activity.Substring(activity.IndexOf("== Errors =="));
            errors = errors.Substring(0, errors.IndexOf("== Loader =="));
            Assert.Contains("Obladex: 'gtests_NoDrop' has no ItemDrop; not an item.", errors);
            Assert.Contains("Guard test: InvalidOperationException in Tests.GuardTestMod.Awake", errors);
            Assert.Contains("Guard test: NullReferenceException in Container.IsInUse", errors);
            string live = File.ReadAllText(Path.Combine(here, "live.txt"));
            Assert.Contains("\tPATCH\tGuard test\tpatched PlayerProfile.GetName during play", live);
            Assert.DoesNotContain("Obladex", live);

            // The prefix fails on every call; its errors, as a caller that catches them logs them, switch it off.
            for (int i = 0; i < FirewallRules.BurstCount; i++)
            {
                var e = Assert.Throws<TargetInvocationException>(() => name.Invoke(new PlayerProfile("Ann", 1), null));
                GuardTestMod.Instance.Error(FirewallRules.ErrorPrefix + typeof(GuardTestMod).FullName + "::Prefix (PlayerProfile). Error: " + e.InnerException.Message
                                            + "\n  at (wrapper dynamic-method) PlayerProfile.DMD<PlayerProfile::GetName>(PlayerProfile)");
            }
            World.Frames(1);
            Assert.Equal("Ann", name.Invoke(new PlayerProfile("Ann", 1), null));

            string report = File.ReadAllText(Directory.GetFiles(here, "report-*.txt").Single());
            Assert.Matches(@"\[MODS +\] 4 mods loaded, \d+ patches", report);
            Assert.Matches(@"\[ERROR +\] Obladex: 'gtests_NoDrop' has no ItemDrop", report);
            Assert.Contains("[BREAKER] Guard test: its patch on PlayerProfile::GetName failed 5 times (5 within 10 s) and is switched off", report);
            Assert.Contains(File.ReadAllText(Path.Combine(here, "activity.txt")), report);
            // The report's BepInEx-log section holds LogOutput.log's error lines.
            Assert.Contains("\n[Error:Unity Log] System.InvalidOperationException: gtests awake failed", report);
            Assert.Contains("\n[Error:Guard test] " + FirewallRules.ErrorPrefix + "Tests.GuardTestMod::Prefix", report);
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
