/*
 * The example host's start: it does BepInEx's part (the BepInEx folder, the preloader patcher, the
 * plug-ins created as the chainloader would, with those in the DLLs under BepInEx/plugins) and the
 * game's part (a world hosted as a server with a local player, and its console), no more. Tests
 * start the program through it too.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using Obladex;
using ZensaTo.Guard;
using UnityEngine;
using ZensaTo.Patcher;

namespace ExampleHost
{
    public static class Host
    {
        /// <summary>Starts everything under the given working folder, with the caller's own mods loaded beside Obladex.</summary>
        public static void Start(string folder, params System.Type[] mods)
        {
            // BepInEx's part: its folders, the preloader patcher, then the plug-ins.
            Paths.SetRoot(folder);
            foreach (var sub in new[] { "config", "plugins", "patchers" })
                Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, sub));
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            Application.persistentDataPath = Path.Combine(Paths.GameRootPath, "saves");
            PreloaderPatcher.Initialize();
            // The chainloader keeps its plug-ins on one object: AddComponent runs Awake and lists
            // each plug-in in Chainloader.PluginInfos; the frame loop calls Update.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<ObladexPlugin>();
            foreach (var mod in mods) manager.AddComponent(mod);
            // The plug-ins found in the DLLs under BepInEx/plugins, where a user's mod goes.
            foreach (var dll in Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "plugins"), "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false))
                        manager.AddComponent(type);
            manager.AddComponent<GuardPlugin>();
            BepInEx.Logging.Logger.CreateLogSource("BepInEx").LogInfo("Chainloader startup complete");

            // The game's part: a world hosted as an open server, then the local player.
            ZNet.SetServer(true, true, new World("Example", 1));
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            // The game's tables come filled from its scene, before their Awake runs.
            main.SetActive(false);
            GameTables(main.AddComponent<ZNetScene>(), main.AddComponent<ObjectDB>());
            main.SetActive(true);
            main.AddComponent<Console>();
            main.AddComponent<Chat>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Hud>();
            main.AddComponent<Minimap>();
            main.AddComponent<Menu>();
            // World generation: the zone system sets up its lists, with the game's own vegetation, as the
            // world loads, and a zone's root carries a spawn system with the game's own spawn list.
            var zones = main.AddComponent<ZoneSystem>();
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "Beech1", m_prefab = Placeholder("Beech1") });
            zones.SetupLocations();
            var zone = new GameObject("_ZoneCtrl");
            zone.SetActive(false);
            var spawns = zone.AddComponent<SpawnSystemList>();
            spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Deer", m_prefab = Placeholder("Deer") });
            zone.AddComponent<SpawnSystem>().m_spawnLists.Add(spawns);
            zone.SetActive(true);
            // The world's screens sit on the game's canvas; the inventory screen and the text input dialog are there once the world loads.
            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            new GameObject("Inventory_screen", typeof(RectTransform), typeof(InventoryGui)).transform.SetParent(gui.transform, false);
            new GameObject("TextInput", typeof(RectTransform), typeof(TextInput)).transform.SetParent(gui.transform, false);
            main.AddComponent<Game>().SetProfile(new PlayerProfile("Player", 1));
            Game.instance.SpawnPlayer(Vector3.zero);
            Frame();
        }

        /// <summary>The game's own few items, one recipe and the smelter, as blank placeholders.</summary>
        private static void GameTables(ZNetScene scene, ObjectDB db)
        {
            foreach (var name in new[] { "Wood", "Stone", "CopperOre", "Copper", "Hammer" })
            {
                var item = Placeholder(name);
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                db.m_items.Add(item);
                scene.m_prefabs.Add(item);
            }
            var hammer = db.m_items[4].GetComponent<ItemDrop>();
            hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Hammer";
            recipe.m_item = hammer;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = db.m_items[0].GetComponent<ItemDrop>(), m_amount = 3 } };
            db.m_recipes.Add(recipe);
            var smelter = Placeholder("smelter");
            smelter.AddComponent<Smelter>();
            scene.m_prefabs.Add(smelter);
        }

        /// <summary>A blank placeholder for one of the game's prefabs: a named, inactive game object.</summary>
        private static GameObject Placeholder(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>Hands one typed line to the game's console, then runs a frame.</summary>
        public static void Line(string line)
        {
            Console.instance.TryRunCommand(line);
            Frame();
        }

        public static void Frame() => PlayerLoop.Frame();
    }
}
