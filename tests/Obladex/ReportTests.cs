// Job 19: the support report with a mod's own section, written, copied and scrubbed of private paths and names.
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Obladex.Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        [Fact]
        public void The_console_writes_a_scrubbed_report_with_a_mods_section()
        {
            World.Start();
            // A joined player, so the report can count one connected peer.
            var remote = new Remote(523);
            try
            {
                // The section text holds the game root path, the remote player's name, a place
                // name and an email address. Each is expected to come out as a placeholder.
                ObladexReport.AddSection("jobs-a", () => "saved " + Paths.GameRootPath + "/saves/x.db by Remote523 in Example, mail sigrun@example.org");
                string shown = World.Console("obladex report local");
                // Matches the console's single line and captures the report path relative to the
                // game root.
                var written = Regex.Match(shown, @"^console: Report written: (BepInEx/Obladex/reports/obladex-report-[\d-]+\.txt) \(\d+ KB\); copied to the clipboard\.$");
                Assert.True(written.Success, shown);
                string text = File.ReadAllText(Path.Combine(Paths.GameRootPath, written.Groups[1].Value));
                // The clipboard holds exactly the written file's text.
                Assert.Equal(text, GUIUtility.systemCopyBuffer);
                Assert.Contains("== Session ==\nKind: Host\nAdmin: yes", text);
                Assert.Contains("Peers connected: 1", text);
                Assert.Contains("== jobs-a ==\nsaved <game>/saves/x.db by <player> in <world>, mail <email>", text);
                // The game root path must not appear anywhere in the report, not only in the mod's
                // section.
                Assert.DoesNotContain(Paths.GameRootPath, text);
            }
            finally
            {
                ObladexReport.RemoveSection("jobs-a");
                remote.Close();
            }
            // Once removed, the section no longer appears in a freshly built report.
            Assert.DoesNotContain("== jobs-a ==", ObladexReport.Build());
        }

        [Fact]
        public void Sections_keep_their_place_and_a_failing_one_is_noted()
        {
            World.Start();
            try
            {
                ObladexReport.AddSection("jobs-a 1", () => "first");
                ObladexReport.AddSection("jobs-a 2", () => throw new InvalidOperationException("no data"));
                ObladexReport.AddSection("jobs-a 3", () => null);
                // Re-adding "jobs-a 1" replaces its text but keeps its first place. A throwing
                // section is shown with its exception type and message. A section returning null
                // gets an empty body.
                ObladexReport.AddSection("jobs-a 1", () => "replaced");
                Assert.Contains("== jobs-a 1 ==\nreplaced\n\n== jobs-a 2 ==\n(this section failed: InvalidOperationException: no data)\n\n== jobs-a 3 ==\n", ObladexReport.Build());
                // An empty section name and a null producer are both rejected when the section is
                // added.
                Assert.Throws<ArgumentException>(() => ObladexReport.AddSection("", () => "x"));
                Assert.Throws<ArgumentNullException>(() => ObladexReport.AddSection("jobs-a 4", null));

                // Two reports written back to back get different paths. Write returns the path
                // relative to the game root.
                string first = ObladexReport.Write("one"), second = ObladexReport.Write("two");
                Assert.NotEqual(first, second);
                Assert.Equal("two", File.ReadAllText(Path.Combine(Paths.GameRootPath, second)));
            }
            finally
            {
                foreach (string name in new[] { "jobs-a 1", "jobs-a 2", "jobs-a 3" }) ObladexReport.RemoveSection(name);
            }
        }
    }
}
