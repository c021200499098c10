// Jobs 20 and 21: the server answers admin queries, and the admin panel shows its answers.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Obladex.Admin;
using Obladex.Pure;
using Obladex.Sync;
using Obladex.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AdminQueriesTests
    {
        [Fact]
        public void The_host_answers_overview_config_and_report_and_the_panel_shows_them()
        {
            World.Start();
            // The config file and its Size entry, bound at 3, are registered under admin.view, so
            // the config view and the configs tab have an entry to show.
            var file = new ConfigFile(Path.Combine(World.Folder, "admin.view.cfg"), true);
            var size = file.Bind("General", "Size", 3);
            ConfigSync.For("admin.view", file).Add(size);
            ServerOverview overview = null;
            ConfigView view = null;
            string report = null, failed = null;
            // Each request takes a callback for its answer and one for a failure; any failure
            // lands in failed, which must stay null.
            AdminQueries.RequestOverview(o => overview = o, r => failed = r);
            AdminQueries.RequestConfigView(v => view = v, r => failed = r);
            AdminQueries.RequestServerReport(t => report = t, r => failed = r);
            // The answers arrive only after frames run, so the results are checked after
            // World.Frames.
            World.Frames(3);
            Assert.Null(failed);
            Assert.Equal("Player", overview.Peers[0].PlayerName);
            Assert.Contains(view.Mods, m => m.Id == "admin.view" && m.Entries.Exists(e => e.Key == "Size" && e.Value == "3"));
            Assert.False(string.IsNullOrEmpty(report));

            AdminPanel.Open();
            World.Frames(3);
            Assert.True(AdminPanel.IsOpen);
            AdminPanel.ShowTab("obladex.players");
            World.Frames(3);
            // The panel is found by its object name among the children of the game's canvas.
            var window = GameUI.Canvas.Cast<Transform>().First(t => t.gameObject.name == "Obladex.AdminPanel");
            Assert.Contains(window.GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith("#0 Player (this game, the server)"));
            // The configs tab edits a number through its field and Set.
            AdminPanel.ShowTab("obladex.config");
            World.Frames(3);
            // The only input field holding "3" is the Size entry bound above.
            var field = window.GetComponentsInChildren<TMP_InputField>().First(f => f.text == "3");
            field.text = "5";
            // The Set button is looked up among the field's siblings, so it is the button for this
            // entry.
            field.transform.parent.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == "Set").Press();
            World.Frames(3);
            // Size becomes 5 only after the following frames.
            Assert.Equal(5, size.Value);
            AdminPanel.Close();
            Assert.False(AdminPanel.IsOpen);
        }
    }
}
