// Job 24: what the guard notes as live changes (LiveRules).
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZensaTo.Shared;

namespace Tests.Guard
{
    public class LiveRulesTests
    {
        [Fact]
        public void Patch_changes_give_new_clash_and_removed_lines_capped_per_kind()
        {
            // Entries read "method|mod". A is new on Player.Update, where B already was, so it
            // gives a PATCH line and a CLASH line. Old's only entry is gone, so it gives a removed
            // line.
            var events = LiveRules.Patches(new HashSet<string> { "Player.Update|B", "ZNet.Awake|Old" }, new HashSet<string> { "Player.Update|B", "Player.Update|A" });
            Assert.Equal(new[] { "PATCH A patched Player.Update during play", "CLASH A Player.Update is now changed by A and B", "PATCH Old its patches on ZNet.Awake were removed" },
                         events.Select(e => e.Kind + " " + e.Mod + " " + e.Text));
            // Twelve new mods, M10 to M21, each patch X.
            var many = LiveRules.Patches(new HashSet<string>(), new HashSet<string>(Enumerable.Range(10, 12).Select(i => "M" + i + "|X")));
            Assert.Equal(8, many.Count);
            // The eighth event sums up the five patches that are not listed: 12 minus the 7 shown.
            Assert.Equal("and 5 more like this", many[7].Text);
        }

        [Fact]
        public void Objects_report_creations_near_removals_and_owner_changes()
        {
            // Z is 4 only when x is 3, which puts Wall at (3, 4), 5 m from the origin.
            LiveObject O(string name, string kind, long owner = 0, float x = 0) => new LiveObject { Name = name, Kind = kind, Owner = owner, X = x, Z = x == 3 ? 4 : 0 };
            var before = new Dictionary<string, LiveObject> { ["1"] = O("Wall", "piece", x: 3), ["2"] = O("Far", "item", x: 100), ["3"] = O("Chest", "piece", 5), ["4"] = O("Cart", "prefab") };
            var after = new Dictionary<string, LiveObject> { ["3"] = O("Chest", "piece", 7), ["4"] = O("Cart", "prefab", 7), ["5"] = O("Boar", "prefab") };
            after["9"] = O("Door", "piece", x: 12.5f);
            after["9"].CreatedHere = true;
            // Far is gone too, but at 100 m it gives no line. Boar is new but not created here.
            // Cart's owner moves from 0 to 7; neither of these gives a line. Door at 12.5 m is
            // shown as 12 m. Chest's owner changing from 5 to this PC's id 7 reads as a takeover.
            Assert.Equal(new[] { "NEW built Door, 12 m away", "GONE removed Wall, 5 m away", "OWNER Chest: this PC took over (was another player or the server), 0 m away" },
                         LiveRules.Objects(before, after, 0, 0, 8f, 7).Select(e => e.Kind + " " + e.Text));
            // A player who moved too far between samples: vanished objects mean nothing.
            Assert.DoesNotContain(LiveRules.Objects(before, after, 0, 0, 8.5f, 7), e => e.Kind == "GONE");
        }
    }
}
