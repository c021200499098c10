// Job 24: the guard's activity checks (ActivityRules), one test per family.
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZensaTo.Shared;

namespace Tests.Guard
{
    public class ActivityRulesTests
    {
        /// <summary>
        /// Owner is the lower-cased assembly, which is what the order lists name ('a' for A), and
        /// MethodId joins assembly and method, so two calls with the same assembly and method give
        /// the same patch; cut sets BoolPrefix.
        /// </summary>
        static PatchRecord P(string asm, string target, string kind, string method, int prio = 400, int index = 0, string[] after = null, bool cut = false, string[] before = null)
        {
            return new PatchRecord { Assembly = asm, Owner = asm.ToLowerInvariant(), TargetKey = target, Target = target, Kind = kind,
                MethodId = asm + "." + method, MethodName = method, Priority = prio, Index = index, After = after, Before = before, BoolPrefix = cut };
        }

        // A's patches resolve to a mod name; the others fall back to their assembly.
        static string ModOf(PatchRecord p) { return p.Assembly == "A" ? "ModA" : null; }

        [Fact]
        public void Duplicate_patches_name_the_first_target_and_count_the_rest()
        {
            // A record with no assembly, given twice, must give no finding, and B's H on
            // Player.Update is a prefix once and a postfix once, so only ModA's pairs count; they
            // collapse into one line naming Player.Update and '1 more' for ZNet.Awake.
            var none = new PatchRecord { TargetKey = "X", Kind = "prefix", MethodId = "m" };
            var found = ActivityRules.DuplicatePatches(new[] { P("A", "Player.Update", "prefix", "Pre"), P("A", "Player.Update", "prefix", "Pre"),
                P("A", "ZNet.Awake", "postfix", "Post"), P("A", "ZNet.Awake", "postfix", "Post"), P("B", "Player.Update", "prefix", "H"),
                P("B", "Player.Update", "postfix", "H"), none, none }, ModOf);
            Assert.Equal("Duplicate registration: ModA applied the same patch twice to Player.Update (prefix) and 1 more - it runs twice there", Assert.Single(found).Text);
        }

        [Fact]
        public void Shared_targets_give_rewrite_order_ties_and_who_can_skip_the_original()
        {
            // Transpilers order by priority, so B at 500 rewrites before ModA at 400; the
            // Player.Update prefixes tie at 400 and follow Index, while on ZNet.Awake B's after
            // 'a' decides with no tie note. Solo.Run has one mod only and gives no line.
            var lines = ActivityRules.SharedTargets(new[] { P("A", "Player.Update", "transpiler", "T"), P("B", "Player.Update", "transpiler", "T", prio: 500),
                P("A", "Player.Update", "prefix", "C", index: 1, cut: true), P("B", "Player.Update", "prefix", "P", index: 2),
                P("A", "ZNet.Awake", "prefix", "C", cut: true), P("B", "ZNet.Awake", "prefix", "P", after: new[] { "a" }),
                P("A", "Solo.Run", "prefix", "C", cut: true), P("A", "Solo.Run", "transpiler", "T") }, ModOf);
            // ModA's cutting prefix mentions B's changes inside the original only on
            // Player.Update, the one target where B has a transpiler.
            Assert.Equal(new[]
            {
                "Player.Update: code rewritten by B, then ModA",
                "Player.Update: prefixes run ModA, then B (ModA and B have the same priority, so the one whose patch was added first runs first; that follows load order)",
                "Player.Update: ModA can stop the game's own code here (and with it the changes B made inside it); the prefixes and postfixes of B still run",
                "ZNet.Awake: prefixes run ModA, then B",
                "ZNet.Awake: ModA can stop the game's own code here; the prefixes and postfixes of B still run",
            }, lines);
        }

        [Fact]
        public void Order_requests_without_a_same_kind_patch_are_reported_with_the_reason()
        {
            // Of ModA's before list, 'b' names B, which has only a postfix, and 'gone' names no
            // owner; 'a' is ModA's own ID and the empty entry gives nothing. C's after 'a' meets a
            // real ModA prefix, so it is not reported either.
            var lines = ActivityRules.OrderRequestsWithoutEffect(new[] { P("A", "M", "prefix", "P", before: new[] { "b", "gone", "a", "" }),
                P("B", "M", "postfix", "P"), P("C", "M", "prefix", "P", after: new[] { "a" }) }, ModOf);
            Assert.Equal(2, lines.Count);
            Assert.Equal("M: ModA asks its prefix to run before 'b', which has no prefix there, so the request does nothing (B is installed, but before"
                         + " and after only order patches of the same kind, and it has no prefix on this method)", lines[0]);
            Assert.EndsWith("before 'gone', which has no prefix there, so the request does nothing (no installed mod uses that Harmony ID; that mod is probably not installed)", lines[1]);
        }

        [Fact]
        public void Key_clashes_need_the_same_combination_in_two_mods()
        {
            // Each line is mod|setting|key|modifiers. Open and Map differ only in modifier order,
            // a repeat and a None, so they must count as one combination; Close and Other share G
            // inside one mod, and the two Off entries have no main key, so neither pair clashes.
            var keys = new[] { "A|Open|F|RightShift,LeftControl,LeftControl", "B|Map|F|LeftControl,RightShift,None", "A|Close|G|", "A|Other|G|",
                               "B|Off|None|LeftAlt", "C|Off||LeftAlt" }.Select(s => s.Split('|'))
                .Select(f => new KeySetting { Mod = f[0], Setting = f[1], Combo = ActivityRules.Combo(f[2], f[3].Split(',')) });
            Assert.Equal("Same key in two mods: LeftControl + RightShift + F is set in A (Open) and B (Map) - change one of them if both react",
                         Assert.Single(ActivityRules.KeyClashes(keys)).Text);
        }

        [Fact]
        public void Shared_settings_files_compare_paths_ignoring_case_and_skip_empty_ones()
        {
            // B's and A's paths differ only in case and make the single finding, with the mods
            // named A then B and the file by its name alone; A's own file is unshared, and C and D
            // have no path.
            var found = ActivityRules.SharedSettingsFiles(new[] { "B=/cfg/Shared.cfg", "A=/CFG/shared.cfg", "A=/cfg/own.cfg", "C=", "D=" }
                .Select(s => new KeyValuePair<string, string>(s.Split('=')[0], s.Split('=')[1])));
            Assert.Equal("Duplicate registration: A and B write the same settings file Shared.cfg - their settings overwrite each other", Assert.Single(found).Text);
        }

        [Fact]
        public void Same_mod_twice_by_type_or_by_identical_files_elsewhere()
        {
            // guid, type, location, size, hash
            var plugins = new[] { "x.one One.P /p/one.dll 10 h1", "x.one.copy One.P /p/c/one.dll 10 h1", "y Y.P /p/y.dll 20 h2", "z Z.P /p/z.dll 20 h2",
                                  "w W.P /p/w.dll 30 h3", "v V.P /P/W.dll 30 h3" }.Select(s => s.Split(' '))
                .Select(f => new PluginFile { Guid = f[0], Name = f[0].ToUpperInvariant(), TypeName = f[1], Location = f[2], Length = long.Parse(f[3]), Hash = f[4] }).ToList();
            // Only files sharing a size at different locations are worth hashing.
            Assert.Equal(new[] { "x.one", "x.one.copy", "y", "z" }, ActivityRules.HashCandidates(plugins).Select(p => p.Guid));
            // The x pair shares TypeName One.P and is reported as the same code, while y and z
            // differ in type but match in size and hash; w and v sit at paths that differ only in
            // case, so the test expects them to count as one location, neither hashed nor
            // reported.
            Assert.Equal(new[]
            {
                "Duplicate registration: one mod is installed twice under different IDs (same code): X.ONE [x.one] and X.ONE.COPY [x.one.copy] - keep one",
                "Duplicate registration: one mod is installed twice under different IDs (identical files): Y [y] and Z [z] - keep one",
            }, ActivityRules.SameModTwice(plugins).Select(f => f.Text));
        }
    }
}
