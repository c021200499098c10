// Job 24: the guard plug-in, started by the example host beside Obladex and a mod of the tests' own, writes the activity transcript and the report.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Obladex.Content;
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
    }
}
