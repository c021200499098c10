// Job 24: the game's lines about missing content turned into findings (AssetRules), as the guard drains them.
using Xunit;
using ZensaTo.Shared;

namespace Tests.Guard
{
    public class AssetRulesTests
    {
        [Fact]
        public void Game_lines_about_missing_content_name_the_removed_mod_when_seen_before()
        {
            // Besides a header and a line with too few fields, the text holds one tab-separated
            // record: hash -1234, name SwordX, mod ModA, version 1.0, then a date.
            var seen = AssetRules.ParseSeen("# header\n-1234\tSwordX\tModA\t1.0\t2024-01-01\r\nnot\ta\tline\n");
            // Each check passes a game line through ParseGameLine, then RemovedLine with this seen
            // table; the flag says whether this PC hosts the world.
            System.Func<string, bool, Finding> found = (line, host) => AssetRules.RemovedLine(AssetRules.ParseGameLine(line), seen, host);

            var mine = found("Missing prefab hash: -1234", true);
            Assert.Equal("removed:obj:ModA", mine.Key);
            Assert.StartsWith("Objects \"SwordX\" from mod \"ModA\" 1.0 are deleted from this world", mine.Text);
            // Off the host, the same hash is worded as objects not shown rather than deleted.
            Assert.StartsWith("This world has objects \"SwordX\" from mod \"ModA\" 1.0 that are not shown", found("Missing prefab hash: -1234", false).Text);
            // Hash 99 is not in the seen table, so the key carries the raw hash and the text names
            // no mod.
            var unknown = found("Destroyed invalid predab ZDO: 3:4 prefab hash: 99", true);
            Assert.Equal("removed:obj:99", unknown.Key);
            Assert.StartsWith("Objects from a mod that is no longer installed", unknown.Text);
            // With no hash to read, the finding falls back to the key removed:near.
            Assert.Equal("removed:near", found("Destroyed invalid predab ZDO: junk", true).Key);
            Assert.Null(found("Failed to find item prefab SwordIron", true));
            Assert.Null(AssetRules.ParseGameLine("Loading world"));
        }
    }
}
