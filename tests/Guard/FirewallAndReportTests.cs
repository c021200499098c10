// Job 24: when a failing patch is switched off (FirewallRules, FirewallDoor) and what the report hides (Report.Private).
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZensaTo.Shared;

namespace Tests.Guard
{
    public class FirewallAndReportTests
    {
        [Fact]
        public void A_failure_message_names_the_patch_and_original_and_narrows_the_candidates()
        {
            string message = "Error while running Demo.Outer+Hook::Prefix (Player). Error: boom\n  at DMD<Cache<T>::Get> (x)";
            // The patch is the text between the leading phrase and the first " (".
            Assert.Equal("Demo.Outer+Hook::Prefix", FirewallRules.PatchOf(message));
            Assert.Equal("Cache<T>::Get", FirewallRules.OriginalOf(message));
            // A name with no "Type::" part gives no patch.
            Assert.Null(FirewallRules.PatchOf("Error while running Prefix (Player)"));
            // Without the leading "Error while running", nothing is read as a patch.
            Assert.Null(FirewallRules.PatchOf("boom in Demo.Hook::Prefix (x)"));
            // A DMD frame with no closing ">" gives no original.
            Assert.Null(FirewallRules.OriginalOf("at DMD<Cache<T>::Get"));

            var candidates = new List<FirewallCandidate>
            {
                new FirewallCandidate { TypeFullName = "Demo.Outer+Hook", Method = "Prefix", OriginalName = "Player::Update", Mod = "b" },
                new FirewallCandidate { TypeFullName = "Demo.Outer+Hook", Method = "Prefix", OriginalName = "Cache<T>::Get", Mod = "A" },
                new FirewallCandidate { TypeFullName = "Other.Hook", Method = "Prefix", OriginalName = "Cache<T>::Get", Mod = "C" },
            };
            // The dotted spelling still matches the nested type Demo.Outer+Hook, and the original
            // then drops both the Player::Update entry and Other.Hook, leaving only A.
            Assert.Equal(new[] { "A" }, FirewallRules.ModsOf(FirewallRules.Pick(candidates, "Demo.Outer.Hook::Prefix", "Cache<T>::Get")));
            // An original that matches nothing keeps every candidate of that patch, so both mods
            // are listed.
            Assert.Equal(new[] { "A", "b" }, FirewallRules.ModsOf(FirewallRules.Pick(candidates, "Demo.Outer+Hook::Prefix", "Nope::Run")));
            // An unknown patch with no original keeps all three candidates.
            Assert.Equal(3, FirewallRules.Pick(candidates, "Unknown::Run", null).Count);
        }

        [Fact]
        public void The_door_opens_once_on_a_burst_or_at_the_session_count()
        {
            var steady = new FirewallDoor();
            // Twenty-one failures 3 s apart, at 0, 3, …, 60 s: a 10 s window never holds five of
            // them, so the door opens only at the twentieth (index 19) and returns false again
            // after that.
            var opened = Enumerable.Range(0, 21).Where(i => steady.Add(i * 3.0)).ToList();
            Assert.Equal(new[] { 19 }, opened);
            Assert.False(steady.OpenedByBurst);

            var burst = new FirewallDoor();
            // Five failures within 4 s open the door on the fifth; the one at 4.5 s returns false
            // because the door is already open.
            Assert.Equal(new[] { false, false, false, false, true, false }, new[] { 0, 1, 2, 3, 4, 4.5 }.Select(t => burst.Add(t)));
            Assert.True(burst.OpenedByBurst);
        }

        [Fact]
        public void Private_hides_the_profile_path_and_the_user_name_between_separators()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string user = Environment.UserName;
            // The profile path is upper-cased, so it must still match when the case differs. The
            // user name sits between backslashes once, and once runs straight into "ish".
            string text = home.ToUpperInvariant() + "/a.log; \\d\\" + user.ToUpperInvariant() + "\\c; " + user + "ish";
            // Only the name bounded by separators becomes %USERNAME%; the one followed by "ish"
            // stays as it is.
            Assert.Equal("%USERPROFILE%/a.log; \\d\\%USERNAME%\\c; " + user + "ish", Report.Private(text));
        }
    }
}
