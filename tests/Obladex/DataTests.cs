// Jobs 15, 16 and 17: map pins, saved player / world / item data, and world generation lists.
using System;
using System.Collections.Generic;
using System.IO;
using Obladex.Data;
using Obladex.Map;
using Obladex.Pure;
using Obladex.Worldgen;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        private static GameObject Prefab(string name)
        {
            // Inactive, so the spawn and vegetation prefabs made from it never wake on their own.
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>
        /// The place where data for a mod id is expected: the persistent data path, then
        /// obladex_worlds, then the loaded world's uid, then the stem given by
        /// StatePersistence.FileStem with ".kv" added.
        /// </summary>
        private static string WorldFile(string modId)
            => Path.Combine(Application.persistentDataPath, "obladex_worlds", ZNet.World.m_uid.ToString(), StatePersistence.FileStem(modId) + ".kv");

        [Fact]
        public void Pins_go_on_the_loaded_map_and_wait_for_the_next_one()
        {
            World.Start();
            var icon = new Sprite();
            // With save set to true, the pin's name, type, flag and icon are expected to be passed
            // through unchanged.
            var pin = MapPins.Add(new Vector3(1, 2, 3), "jobsb camp", icon, Minimap.PinType.Icon1, save: true);
            Assert.Contains(pin, Minimap.instance.GetPins());
            // Compares the three values as one tuple, so a single assertion covers name, type and
            // save flag.
            Assert.Equal(("jobsb camp", Minimap.PinType.Icon1, true), (pin.m_name, pin.m_type, pin.m_save));
            Assert.Same(icon, pin.m_icon);
            MapPins.Remove(pin);
            Assert.DoesNotContain(pin, Minimap.instance.GetPins());

            // The map goes away with the world: pins are refused until the next map has loaded.
            var holder = Minimap.instance.gameObject;
            // Only the Minimap component is destroyed. Its GameObject is kept so a new map can be
            // added to the same object below.
            UnityEngine.Object.Destroy(Minimap.instance);
            Assert.False(MapPins.IsReady);
            // With no map loaded, Add returns null instead of queueing the pin.
            Assert.Null(MapPins.Add(Vector3.zero, "jobsb early"));
            Minimap.PinData onReady = null;
            // The handler adds its pin from inside MapReady. The pin must land on the new map,
            // which must already be usable when the event fires.
            Action ready = () => onReady = MapPins.Add(Vector3.one, "jobsb ready");
            MapPins.MapReady += ready;
            // Adding the component is what is expected to raise MapReady. The handler is removed
            // in finally because the event is static and would outlive this test.
            try { holder.AddComponent<Minimap>(); }
            finally { MapPins.MapReady -= ready; }
            Assert.Contains(onReady, Minimap.instance.GetPins());
        }

        [Fact]
        public void Player_world_and_item_values_are_kept_with_the_game_saves()
        {
            World.Start();
            // Runs while the profile is being saved and adds a value for the player being saved.
            // It shows up among the loaded keys below.
            Action<Player> saving = p => PlayerData.For("jobsb", p).Set("saved", true);
            Player loaded = null;
            Action<Player> onLoad = p => loaded = p;
            PlayerData.Saving += saving;
            PlayerData.Loaded += onLoad;
            // A second, fresh Player that the saved profile is loaded into. It proves the values
            // travel through the save and not through memory.
            var again = new GameObject("jobsb_player").AddComponent<Player>();
            try
            {
                // The one-argument form is written here. It is later read back through the fresh
                // player after the profile save and load.
                Assert.True(PlayerData.For("jobsb").Set("level", 3));
                // The same mod id always yields the same world-data object.
                Assert.Same(WorldData.For("jobsb.mod"), WorldData.For("jobsb.mod"));
                Assert.True(WorldData.For("jobsb.mod").Set("boss", "down"));
                // This single profile save is expected to store both the player values and the
                // world file read further down.
                Game.instance.SavePlayerProfile();

                Game.instance.GetPlayerProfile().LoadPlayerData(again);
                Assert.Same(again, loaded);
                var theirs = PlayerData.For("jobsb", again);
                Assert.Equal(3, theirs.GetInt("level", 0));
                Assert.True(theirs.GetBool("saved", false));
                // Exactly the key set directly and the key added by the Saving handler, nothing
                // else.
                Assert.Equal(new[] { "level", "saved" }, theirs.Keys.ToArray());
                Dictionary<string, string> saved;
                string why;
                // The reason from TryRead is passed as the assertion message, so a failed parse
                // shows why.
                Assert.True(KvCodec.TryRead(File.ReadAllText(WorldFile("jobsb.mod")), out saved, out why), why);
                Assert.Equal("down", saved["boss"]);
            }
            finally
            {
                // Static events and the extra player are cleaned up even if an assertion failed,
                // so later tests see neither.
                PlayerData.Saving -= saving;
                PlayerData.Loaded -= onLoad;
                UnityEngine.Object.Destroy(again.gameObject);
            }

            var sword = new ItemDrop.ItemData();
            var values = ItemValues.For("jobsb", sword);
            Assert.True(values.Set("charge", 2.5f));
            // Item values live in the item's m_customData under the mod id and key joined by "/",
            // stored as text.
            Assert.Equal("2.5", sword.m_customData["jobsb/charge"]);
            // A cloned item carries the value, so it survives copying the item.
            Assert.Equal(2.5f, ItemValues.For("jobsb", sword.Clone()).GetFloat("charge", 0f));
            // A value of 1025 characters is refused, and Set reports that with false.
            Assert.False(values.Set("big", new string('v', 1025)));
            Assert.True(values.Remove("charge"));
            // Removing the only value leaves m_customData empty, with no other entry left behind.
            Assert.Empty(sword.m_customData);
        }

        [Fact]
        public void An_unreadable_world_file_is_kept_aside_and_bad_ids_are_refused()
        {
            World.Start();
            string file = WorldFile("jobsb.broken");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A leading control character, which the test expects KvCodec not to accept.
            File.WriteAllText(file, "\u0001 not key value text");
            var broken = WorldData.For("jobsb.broken");
            // The unreadable file yields defaults, and a copy named with ".unreadable" is expected
            // beside it, so it is not simply overwritten.
            Assert.Equal("none", broken.Get("k", "none"));
            Assert.True(File.Exists(file + ".unreadable"));
            Assert.True(broken.Set("k", "v"));
            // The world save writes fresh, readable content over the path of the broken file.
            ZNet.instance.Save();
            Dictionary<string, string> saved;
            string why;
            Assert.True(KvCodec.TryRead(File.ReadAllText(file), out saved, out why), why);
            Assert.Equal("v", saved["k"]);

            // Ids starting "obladex.state." are refused. So are ids containing "/", the character
            // that separates mod id and key in item custom-data names.
            Assert.Throws<ArgumentException>(() => WorldData.For("obladex.state.jobsb"));
            Assert.Throws<ArgumentException>(() => PlayerData.For("jobsb/x"));
            Assert.Throws<ArgumentException>(() => ItemValues.For("jobsb/x", new ItemDrop.ItemData()));
            // A plain ItemData with nothing set is not reported as stackable.
            Assert.False(ItemValues.IsStackable(new ItemDrop.ItemData()));
        }

        [Fact]
        public void Added_spawns_and_vegetation_join_the_world_and_edits_reach_the_games_own()
        {
            World.Start();
            // The host's world: its zone system and a zone's spawn system.
            var zones = ZoneSystem.instance;
            // Picks the host's own spawn system by its object name from all SpawnSystem instances.
            var spawner = System.Array.Find(UnityEngine.Object.FindObjectsOfType<SpawnSystem>(), s => s.name == "_ZoneCtrl");
            var wolf = new SpawnSystem.SpawnData { m_name = "jobsb_wolf", m_prefab = Prefab("jobsb_wolf"), m_maxSpawned = 2 };
            Assert.True(Spawns.Add(wolf));
            // The end of the test expects edits to skip entries added through Add: the wolf keeps
            // 2 and the bush keeps 3. They reach only entries that belong to the game's lists.
            Spawns.Edit(s => { if (s.m_name.StartsWith("jobsb_")) s.m_maxSpawned += 10; });
            var bush = new ZoneSystem.ZoneVegetation { m_name = "jobsb_bush", m_prefab = Prefab("jobsb_bush"), m_max = 3f };
            Assert.True(Vegetation.Add(bush));
            Vegetation.Edit(v => { if (v.m_name.StartsWith("jobsb_")) v.m_max = 1f; });
            // Added entries join the host world's live spawn lists and vegetation at once.
            Assert.Contains(spawner.m_spawnLists, l => l.m_spawners.Contains(wolf));
            Assert.Contains(bush, zones.m_vegetation);
            // The game's own entries in the host's world take an edit.
            Spawns.Edit(s => { if (s.m_name == "Deer") s.m_spawnChance = 42f; });
            Vegetation.Edit(v => { if (v.m_name == "Beech1") v.m_max = 7f; });
            // Edits to the game's own Deer and Beech1 apply immediately to the host world's lists.
            Assert.Contains(spawner.m_spawnLists, l => l.m_spawners.Exists(s => s.m_name == "Deer" && s.m_spawnChance == 42f));
            Assert.Contains(zones.m_vegetation, v => v.m_name == "Beech1" && v.m_max == 7f);

            // A zone that wakes later with the game's own list, and the game's own vegetation at the next setup.
            var deer = new SpawnSystem.SpawnData { m_name = "jobsb_deer", m_prefab = Prefab("jobsb_deer") };
            // A zone built later with its own list. Waking it on SetActive is expected to bring in
            // the added wolf and to run the edits on its list.
            var list = Prefab("jobsb_spawnlist").AddComponent<SpawnSystemList>();
            list.m_spawners.Add(deer);
            var zone = Prefab("jobsb_zone");
            var later = zone.AddComponent<SpawnSystem>();
            later.m_spawnLists.Add(list);
            zone.SetActive(true);
            var birch = new ZoneSystem.ZoneVegetation { m_name = "jobsb_birch", m_prefab = Prefab("jobsb_birch") };
            // Added straight to the zone system, so it counts as the game's own vegetation.
            // SetupLocations is where the edit is expected to reach it.
            zones.m_vegetation.Add(birch);
            zones.SetupLocations();
            try
            {
                Assert.Contains(later.m_spawnLists, l => l.m_spawners.Contains(wolf));
                // The later zone's deer got the +10 edit and ends at 11. The added wolf was not
                // edited and stays at 2.
                Assert.Equal((11, 2), (deer.m_maxSpawned, wolf.m_maxSpawned));
                // The birch got the edit and is set to 1. The added bush keeps its 3.
                Assert.Equal((1f, 3f), (birch.m_max, bush.m_max));
            }
            finally { UnityEngine.Object.Destroy(zone); zones.m_vegetation.Remove(birch); }
        }

        [Fact]
        public void Spawn_lists_are_edited_once_each_and_entries_without_a_prefab_are_refused()
        {
            World.Start();
            // Entries without a prefab are refused for both spawns and vegetation.
            Assert.False(Spawns.Add(new SpawnSystem.SpawnData { m_name = "jobsb_ghost" }));
            Assert.False(Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "jobsb_ghost" }));
            var boar = new SpawnSystem.SpawnData { m_name = "jobsb_boar", m_prefab = Prefab("jobsb_boar") };
            // One list shared by both zones made in the loop below.
            var list = Prefab("jobsb_shared").AddComponent<SpawnSystemList>();
            list.m_spawners.Add(boar);
            // Registered before any zone exists. It must run when a zone wakes, but only once per
            // list.
            Spawns.Edit(s => { if (s.m_name == "jobsb_boar") s.m_spawnChance -= 10f; });
            SpawnSystem first = null;
            for (int i = 0; i < 2; i++)
            {
                var zone = Prefab("jobsb_spawnzone");
                var system = zone.AddComponent<SpawnSystem>();
                system.m_spawnLists.Add(list);
                zone.SetActive(true);
                first = first ?? system;
            }
            // 90 is a single 10 taken off the entry's starting chance. Running the edit for each
            // of the two zones sharing the list would take off 20.
            Assert.Equal(90f, boar.m_spawnChance);
            // A later edit reaches the lists already seen.
            Spawns.Edit(s => { if (s.m_name == "jobsb_boar") s.m_enabled = false; });
            // An edit added after a list was seen applies to it at once, without a new zone
            // waking.
            Assert.False(boar.m_enabled);
            // The first zone ends with two lists, one more than it was built with.
            Assert.Equal(2, first.m_spawnLists.Count);
        }
    }
}
