// The engine-free rules under content, skills, item values and translations.
using System;
using System.Collections.Generic;
using Obladex.Pure;
using Xunit;

namespace Tests
{
    public class ContentRulesTests
    {
        /// <summary>
        /// CheckWrite returns null when a write may go ahead and otherwise a sentence naming the
        /// problem, so each row compares the whole message; the empty dictionary means nothing is
        /// stored yet.
        /// </summary>
        [Theory]
        [InlineData("mod", "k", "v", null)]
        [InlineData("", "k", "v", "the mod id is empty")]
        [InlineData("a/b", "k", "v", "the mod id 'a/b' contains '/'")]
        [InlineData("mod", "", "v", "the key is empty")]
        public void Item_value_writes_check_id_and_key(string mod, string key, string value, string expected)
        {
            Assert.Equal(expected, ItemKeyRules.CheckWrite(mod, key, value, new Dictionary<string, string>()));
        }

        [Fact]
        public void Item_value_sizes_count_each_mod_alone_and_a_rewrite_once()
        {
            // With ASCII characters the length equals the byte count, so a 65-character key is 65
            // bytes and the refusal quotes that figure; the 1025-byte value below is refused the
            // same way with no stored data at all.
            Assert.Contains("65 bytes", ItemKeyRules.CheckWrite("m", new string('k', 65), "v", null));
            Assert.Contains("1025 bytes", ItemKeyRules.CheckWrite("m", "k", new string('v', 1025), null));
            // Stored entries are keyed "mod/key". Only the two "m/" entries belong to mod m:
            // "other/z" has another prefix, and "mm/w" shares the letter but not the "m/" prefix.
            var data = new Dictionary<string, string> { { "m/x", new string('v', 1000) }, { "m/y", new string('v', 1000) }, { "other/z", new string('v', 1000) }, { "mm/w", "v" } };
            // The total sums key bytes plus value bytes over the mod's entries and the new one: x
            // is 1 + 1000, y is 1 + 1000 and the new z is 1 + 100, giving 2103.
            Assert.Contains("2103 bytes", ItemKeyRules.CheckWrite("m", "z", new string('v', 100), data));
            // Rewriting x replaces its old 1001 bytes instead of adding to them, so y's 1001 plus
            // the new 41 makes 1042, which passes.
            Assert.Null(ItemKeyRules.CheckWrite("m", "x", new string('v', 40), data));
            // A null value for z is accepted, although z with 100 bytes was refused above.
            Assert.Null(ItemKeyRules.CheckWrite("m", "z", null, data));
            // Keys strips the "m/" prefix and leaves out the other mods' entries, giving x before
            // y.
            Assert.Equal(new[] { "x", "y" }, ItemKeyRules.Keys("m", data).ToArray());
        }

        /// <summary>
        /// An id splits only into a non-empty namespace and a non-empty name around exactly one
        /// dash, with no spaces; when the split fails, both out values are null.
        /// </summary>
        [Theory]
        [InlineData("Foo-Bar_2", "Foo", "Bar_2")]
        [InlineData("-Bar", null, null)]
        [InlineData("Foo-", null, null)]
        [InlineData("a-b-c", null, null)]
        [InlineData("Fo o-Bar", null, null)]
        [InlineData("", null, null)]
        public void Package_ids_split_into_namespace_and_name(string id, string ns, string name)
        {
            // Rows with a null namespace expect TrySplit to return false.
            Assert.Equal(ns != null, PackageIds.TrySplit(id, out string a, out string b));
            Assert.Equal(ns, a);
            Assert.Equal(name, b);
        }

        [Fact]
        public void Package_links_and_install_folders()
        {
            // The namespace and the name become two path segments. The Thunderstore link ends with
            // a slash and the Hexium one does not, and the Hexium link is null for an id without a
            // dash.
            Assert.EndsWith("/Foo/Bar/", PackageIds.ThunderstoreUrl("Foo-Bar"));
            Assert.EndsWith("/mods/Foo/Bar", PackageIds.HexiumUrl("Foo-Bar"));
            Assert.Null(PackageIds.HexiumUrl("nodash"));
            // FromInstallFolder accepts a folder only when its part after the dash matches the
            // given name exactly, case included; a null name gives null.
            Assert.Equal("Foo-Tools", PackageIds.FromInstallFolder("Foo-Tools", "Tools"));
            Assert.Null(PackageIds.FromInstallFolder("Foo-Tools", "tools"));
            Assert.Null(PackageIds.FromInstallFolder("Foo-Tools", null));
            // Both parts are well formed here, so the refusal comes from the length of 129
            // characters.
            Assert.False(PackageIds.IsValid(new string('a', 120) + "-" + new string('b', 8)));
        }

        /// <summary>
        /// Material returns null when there is nothing to report and otherwise a message containing
        /// the given phrase. A null material is not judged even with a null shader, and a supported
        /// shader that is found passes.
        /// </summary>
        [Theory]
        [InlineData("m", null, true, "has no shader")]
        [InlineData("m", ModelRules.ErrorShader, true, "was not found")]
        [InlineData("m", "JVLmock_Standard", true, "placeholder")]
        [InlineData("m", "Custom/Fur", false, "cannot run")]
        [InlineData("m", "Custom/Fur", true, null)]
        [InlineData(null, null, false, null)]
        public void Model_material_verdicts(string material, string shader, bool supported, string part)
        {
            // "Sword" is only the object name carried into the message.
            string why = ModelRules.Material("Sword", material, shader, supported);
            if (part == null) Assert.Null(why);
            else Assert.Contains(part, why);
        }

        [Fact]
        public void Model_network_view_is_needed_by_items_and_pieces_only()
        {
            // As the messages show, the second flag marks a build piece, the third an item and the
            // fourth that a ZNetView is present; an object that is neither needs no view.
            Assert.Contains("build piece has no ZNetView", ModelRules.Network("wall", true, false, false));
            Assert.Contains("item has no ZNetView", ModelRules.Network("sword", false, true, false));
            Assert.Null(ModelRules.Network("sword", false, true, true));
            Assert.Null(ModelRules.Network("effect", false, false, false));
        }

        [Fact]
        public void Skill_ids_come_from_the_identifier_and_skip_taken_ones()
        {
            // The id depends on the identifier alone, so the same string gives the same id and a
            // change of case gives another.
            int id = SkillIds.FromIdentifier("mod.Fishing");
            Assert.Equal(id, SkillIds.FromIdentifier("mod.Fishing"));
            Assert.NotEqual(id, SkillIds.FromIdentifier("mod.fishing"));
            Assert.True(id >= 0);
            Assert.Throws<ArgumentException>(() => SkillIds.FromIdentifier(""));
            // Ids up to 999 and negative ids fall in the game's range. That check needs no lists,
            // so nulls are passed.
            Assert.Contains("game's own range", SkillIds.Problem(999, null, null));
            Assert.Contains("game's own range", SkillIds.Problem(-5, null, null));
            // When an id is both a game skill and taken, the game-skill message is the one given;
            // a taken id that is not a game skill names its holder instead.
            Assert.Contains("is a game skill", SkillIds.Problem(1000, new[] { 1000 }, new Dictionary<int, string> { { 1000, "x" } }));
            Assert.Contains("already used by x", SkillIds.Problem(1001, new int[0], new Dictionary<int, string> { { 1001, "x" } }));
            Assert.Null(SkillIds.Problem(1002, new int[0], new Dictionary<int, string>()));
        }

        /// <summary>
        /// The language is the segment after "Translations", which is matched without regard to
        /// case, as is the ".json" ending. Extra segments such as ".ui" are allowed. An empty
        /// language, another extension or a missing Translations segment gives null.
        /// </summary>
        [Theory]
        [InlineData("MyMod.Translations.German.json", "German")]
        [InlineData("MyMod.translations.English.ui.JSON", "English")]
        [InlineData("MyMod.Translations..json", null)]
        [InlineData("MyMod.Translations.German.txt", null)]
        [InlineData("MyMod.German.json", null)]
        public void Translation_resources_name_their_language(string resource, string language)
        {
            Assert.Equal(language, TranslationNames.LanguageFromResource(resource));
        }
    }
}
