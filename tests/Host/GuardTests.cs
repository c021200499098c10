// Job 24: the guard plug-in, started by the example host beside Obladex, writes the activity transcript and the report.
using System.IO;
using System.Linq;
using Obladex.Content;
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
            Assert.Contains("== Loaded mods ==\n  Obladex 1.2.3 [dalsalix.obladex]\n  Jobs mod 1.2.0 [jobs.mod]\n  ZensaTo 1.6.0 [dalsalix.zensato]\n", activity.Replace("\r", ""));
            Assert.Matches(@"Obladex: \d+ patches on \d+ game methods \(", activity);
            Assert.Contains("ZNet.Awake <- postfix Obladex.Session.ZNetAwakePostfix (Obladex)", activity);
            string errors = activity.Substring(activity.IndexOf("== Errors =="));
            Assert.Contains("Obladex: 'gtests_NoDrop' has no ItemDrop; not an item.", errors.Substring(0, errors.IndexOf("== Loader ==")));

            string report = File.ReadAllText(Directory.GetFiles(here, "report-*.txt").Single());
            Assert.Matches(@"\[MODS +\] 3 mods loaded, \d+ patches", report);
            Assert.Matches(@"\[ERROR +\] Obladex: 'gtests_NoDrop' has no ItemDrop", report);
            Assert.Contains(activity, report);
        }
    }
}
