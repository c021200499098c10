// Jobs 8, 9 and 10: mod content put into the game's tables, custom skills, and added words.
using System;
using System.IO;
using Obladex.Content;
using Obladex.Localization;
using Obladex.Pure;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ContentTests
    {
        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>
        /// The prefab name and the shared item name are set separately. The rule tests further down
        /// depend on the two differing: one checks a clash on prefab name, the other a clash on
        /// item name.
        /// </summary>
        private static ItemDrop Item(string name, string itemName)
        {
            var drop = Prefab(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = itemName;
            return drop;
        }

        /// <summary>A table of the game's own items, as the game copies it in with CopyOtherDB.</summary>
        private static ObjectDB Table(params ItemDrop[] items)
        {
            // The items go in as their GameObjects, and recipes are added by the caller. The game
            // then merges this table into the live one through CopyOtherDB.
            var db = Prefab("jobsb_db").AddComponent<ObjectDB>();
            foreach (var item in items) db.m_items.Add(item.gameObject);
            return db;
        }

        [Fact]
        public void Mod_content_lands_in_the_item_table_and_the_world_scene()
        {
            World.Start();
            // The mod the host created from BepInEx/plugins: its bar is in the world's tables and made in the game's smelter.
            var bar = ObjectDB.instance.GetItemPrefab("jobs_Bar");
            // The recipe is expected under the name "Recipe_" plus the prefab name. It must point
            // back at the very same bar prefab, not at a copy.
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.name == "Recipe_jobs_Bar" && r.m_item.gameObject == bar);
            // Finds the smelter's conversion whose output is the bar and takes its input item. The
            // next line checks that input is the game's copper ore.
            var ore = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_conversion.Find(c => c.m_to.gameObject == bar).m_from;
            Assert.Equal("CopperOre", ore.name);
            var wood = Item("jobsb_Wood", "$item_jobsb_wood");
            var hammer = Item("jobsb_Hammer", "$item_jobsb_hammer");
            var menu = hammer.gameObject.AddComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = menu;
            var hammerRecipe = ScriptableObject.CreateInstance<Recipe>();
            hammerRecipe.name = "Recipe_jobsb_Hammer";
            // Stands for the game's own items and recipes. The mod's requirements and its piece
            // table refer to them by prefab name before they exist in the live table.
            var vanilla = Table(wood, hammer);
            vanilla.m_recipes.Add(hammerRecipe);

            // A mod registers its content before the world loads.
            var sword = Item("jobsb_Sword", "$item_jobsb_sword");
            // Registration only records names here. The station "jobsb_forge" is created later,
            // after the copy, yet the assertions below expect the recipe to end up pointing at
            // that forge and at the wood ItemDrop.
            Assert.True(Items.Add(sword.gameObject, new RecipeDef { CraftingStation = "jobsb_forge", Requirements = { new RequirementDef { Item = "jobsb_Wood", Amount = 2 } } }));
            var wall = Prefab("jobsb_wall").AddComponent<Piece>();
            // The piece is tied by name to the hammer's PieceTable, which is still outside the
            // live table. The check on menu.m_pieces below expects it to be found there once the
            // tables are filled.
            Assert.True(Pieces.Add(wall.gameObject, new PieceDef { Table = "jobsb_Hammer", Name = "$piece_jobsb_wall", Requirements = { new RequirementDef { Item = "jobsb_Wood", Amount = 3 } } }));
            // Pieces.Get already returns the registered prefab before any world has loaded.
            Assert.Same(wall.gameObject, Pieces.Get("jobsb_wall"));
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "jobsb_Rested";
            StatusEffects.Add(rested);
            // Takes from, to and smelter as prefab names. All three are resolved later against the
            // copied items and the smelter that wakes with the scene.
            Conversions.AddSmelter("jobsb_Wood", "jobsb_Sword", "jobsb_smelter");

            // The game fills its item table, then the world's scene wakes with its stations.
            ObjectDB.instance.CopyOtherDB(vanilla);
            // These stations only exist once the scene is built after the item copy. Activating
            // the scene object is the step the resolved station and smelter assertions rely on.
            var forge = Prefab("jobsb_forge").AddComponent<CraftingStation>();
            var smelter = Prefab("jobsb_smelter").AddComponent<Smelter>();
            var sceneObject = Prefab("jobsb_scene");
            var scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_nonNetViewPrefabs.Add(forge.gameObject);
            scene.m_nonNetViewPrefabs.Add(smelter.gameObject);
            // Switching the scene object on wakes the ZNetScene that holds the forge and smelter.
            sceneObject.SetActive(true);
            // An edit made in the world applies to the live tables at once.
            Recipes.Disable("Recipe_jobsb_Hammer");

            var db = ObjectDB.instance;
            Assert.Same(sword.gameObject, db.GetItemPrefab("jobsb_Sword"));
            var recipe = db.m_recipes.Find(r => r.name == "Recipe_jobsb_Sword");
            Assert.Same(sword, recipe.m_item);
            Assert.Same(forge, recipe.m_craftingStation);
            // Assert.Single also proves the recipe carries exactly one requirement, the wood,
            // resolved from its name to the ItemDrop.
            Assert.Same(wood, Assert.Single(recipe.m_resources).m_resItem);
            Assert.Equal(2, recipe.m_resources[0].m_amount);
            Assert.False(hammerRecipe.m_enabled);
            Assert.Contains(wall.gameObject, menu.m_pieces);
            Assert.Equal("$piece_jobsb_wall", wall.m_name);
            Assert.Equal(3, Assert.Single(wall.m_resources).m_amount);
            // Status effects are looked up by the hash of their name. The added one must come back
            // as the same instance.
            Assert.Same(rested, db.GetStatusEffect(rested.NameHash()));
            Assert.Same(sword.gameObject, scene.GetPrefab("jobsb_Sword"));
            Assert.Same(wall.gameObject, scene.GetPrefab("jobsb_wall"));
            // The test smelter starts with no conversions, so exactly one entry means the mod's
            // conversion was added once.
            var conversion = Assert.Single(smelter.m_conversion);
            Assert.Same(wood, conversion.m_from);
            Assert.Same(sword, conversion.m_to);

            // A second world load injects again without doubling anything.
            db.CopyOtherDB(vanilla);
            // After the second CopyOtherDB the sword, its recipe and the wall must each appear
            // once. Injection has to skip what is already present.
            Assert.Single(db.m_items, i => i.name == "jobsb_Sword");
            Assert.Single(db.m_recipes, r => r.name == "Recipe_jobsb_Sword");
            Assert.Single(menu.m_pieces);
        }

        [Fact]
        public void Content_that_breaks_the_rules_stays_out_of_the_tables()
        {
            World.Start();
            // A prefab without an ItemDrop is refused as an item, and one without a Piece is
            // refused as a piece.
            Assert.False(Items.Add(Prefab("jobsb_NoDrop")));
            Assert.False(Pieces.Add(Prefab("jobsb_NoPiece")));
            Assert.True(Items.Add(Item("jobsb_Twin", "$item_jobsb_twin").gameObject));
            // A second prefab with an already registered prefab name is refused, even though its
            // item name differs.
            Assert.False(Items.Add(Item("jobsb_Twin", "$item_jobsb_other").gameObject));
            // A clone that kept its source's item name, and a recipe with an unknown cost.
            Assert.True(Items.Add(Item("jobsb_Clone", "$item_jobsb_stone").gameObject));
            // No exception at registration, although the requirement names an item that never
            // exists. The final assertion expects the recipe to be left out of the table.
            Recipes.Add(new RecipeDef { Item = "jobsb_Twin", Requirements = { new RequirementDef { Item = "jobsb_Nothing" } } });
            // A RecipeDef with nothing set, and a conversion with an empty source name, are
            // rejected at once with ArgumentException.
            Assert.Throws<ArgumentException>(() => Recipes.Add(new RecipeDef()));
            Assert.Throws<ArgumentException>(() => Conversions.AddSmelter("", "jobsb_Twin"));

            // The game's table brings an item whose item name equals the clone's. The clone,
            // accepted at registration, is then expected to stay out of the live table.
            ObjectDB.instance.CopyOtherDB(Table(Item("jobsb_Stone", "$item_jobsb_stone")));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("jobsb_Twin"));
            Assert.Null(ObjectDB.instance.GetItemPrefab("jobsb_Clone"));
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_jobsb_Twin");
        }

        [Fact]
        public void A_custom_skill_reaches_every_character_under_its_name()
        {
            World.Start();
            // The count is taken first because other tests may already have added skills. Only the
            // difference of one is checked.
            int before = CustomSkills.Count;
            var skill = CustomSkills.Add(new SkillDefinition { Identifier = "jobsb.smithing", Name = "Smithing" });
            // The skill's value is derived from its identifier, so the same identifier always maps
            // to the same number.
            Assert.Equal(SkillIds.FromIdentifier("jobsb.smithing"), (int)skill);
            Assert.Equal(before + 1, CustomSkills.Count);
            // The local player existed before the skill was added. The NPC's Skills component is
            // made afterwards. Both are expected to know the skill.
            Assert.NotNull(Player.m_localPlayer.GetComponent<Skills>().GetSkillDef(skill));
            var later = new GameObject("jobsb_npc").AddComponent<Skills>();
            Assert.NotNull(later.GetSkillDef(skill));
            UnityEngine.Object.Destroy(later.gameObject);
            // The display name is registered under "$skill_" plus the skill's number.
            Assert.Equal("Smithing", Translations.Localize("$skill_" + (int)skill));
            // Adding the same identifier again returns the existing skill without adding one, even
            // with no Name given.
            Assert.Equal(skill, CustomSkills.Add(new SkillDefinition { Identifier = "jobsb.smithing" }));
            Assert.Equal(before + 1, CustomSkills.Count);
        }

        [Fact]
        public void Words_from_calls_and_mod_files_show_with_English_filling_gaps()
        {
            World.Start();
            // Words added to the fallback language replace their token inside a longer text. The
            // following words are kept, so "$jobsb_hello there" becomes "Hello there".
            Translations.Add(Translations.Fallback, "$jobsb_hello", "Hello");
            Assert.Equal("Hello there", Translations.Localize("$jobsb_hello there"));

            // The files go into a Translations folder beside the test assembly, where LoadModFiles
            // is expected to look.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(ContentTests).Assembly.Location), "Translations");
            // A file in a language-named subfolder counts for that language, whatever its file
            // name. The English file is named by its language instead.
            Directory.CreateDirectory(Path.Combine(folder, "German", "ui"));
            File.WriteAllText(Path.Combine(folder, "German", "ui", "menu.json"), "{\"jobsb_hello\": \"Hallo\"}");
            File.WriteAllText(Path.Combine(folder, "English.json"), "{\"jobsb_bye\": \"Bye\"}");
            // Content that is not JSON is skipped without an exception. That is why the count
            // below is 2 and not 3.
            File.WriteAllText(Path.Combine(folder, "French.json"), "[not words]");
            // The folder is deleted even if the count is wrong, so a later run starts without
            // stale files.
            try { Assert.Equal(2, Translations.LoadModFiles()); }
            finally { Directory.Delete(folder, true); }
            // The loaded words stay available after their files are gone.
            Assert.Equal("Hello Bye", Translations.Localize("$jobsb_hello $jobsb_bye"));

            // Restored to the fallback language in finally, so a failure here does not leave later
            // tests localizing in German.
            Localization.instance.SetupLanguage("German");
            try
            {
                // The key is given here without its leading "$". The final "Hi" check shows it
                // still replaces the "Hello" added earlier under "$jobsb_hello".
                Translations.Add(Translations.Fallback, "jobsb_hello", "Hi");
                // German has its own word for hello, so "Hallo" wins. It has none for bye, so the
                // English "Bye" fills the gap.
                Assert.Equal("Hallo Bye", Translations.Localize("$jobsb_hello $jobsb_bye"));
            }
            finally { Localization.instance.SetupLanguage(Translations.Fallback); }
            Assert.Equal("Hi", Translations.Localize("$jobsb_hello"));
            // An empty key is refused for any language.
            Assert.Throws<ArgumentException>(() => Translations.Add("German", "", "x"));
        }
    }
}
