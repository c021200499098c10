/*
 * Stand-in for the game (a host program, not rebuilt): its item, recipe, piece and status effect
 * tables, crafting stations, players and world generation lists, with only the members the
 * project calls. The tables are plain lists with name-hash lookups that UpdateRegisters rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Takes over another table's lists, as the game does when the world loads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    /// <summary>Rebuilds the name-hash index of the items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)] : null;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }

        /// <summary>
        /// This stub builds a short plain-text tooltip with just the description, stack and
        /// durability. The game's tooltip is built with rich-text formatting and shows many more
        /// item stats.
        /// </summary>
        public string GetTooltip(int stackOverride = -1)
            => m_shared.m_description + "\nStack: " + (stackOverride >= 0 ? stackOverride : m_stack) + "/" + m_shared.m_maxStackSize
               + (m_shared.m_useDurability ? "\nDurability: " + Mathf.RoundToInt(GetDurabilityPercentage() * 100f) + "%" : "");

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";

    public int NameHash() => name.GetStableHashCode();
}

/// <summary>A character's skills: the definitions it knows, by skill type.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_player = GetComponent<Player>(); }

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(s => s != null && s.m_skill == type);
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Container : MonoBehaviour
{
    /// <summary>Whether the player may open it: only a private chest's creator may. Private, as in the game.</summary>
    private bool CheckAccess(long playerID) => !m_private || m_creator == 0L || m_creator == playerID;

    /// <summary>A player has it open.</summary>
    public bool IsInUse() => m_inUse;

    public bool m_inUse;
    /// <summary>The wagon it sits on, if any.</summary>
    public Vagon m_wagon;

    public bool m_private;
    public long m_creator;
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

/// <summary>A character's carried items.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private string m_playerName = "";
    private long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public string GetPlayerName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    /// <summary>Whether the player takes keyboard input this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => m_localPlayer == this && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>Writes the player's saved data: the custom data pairs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Only the count and the custom data pairs are written. The game's Player.Save also writes
        // a data version, the inventory, skills and more, so player data saved by the game cannot
        // be read back by Load here.
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { string key = pkg.ReadString(); m_customData[key] = pkg.ReadString(); }
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look) => Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
}

/// <summary>The player's character save: name, id and the saved player data.</summary>
public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    public byte[] m_playerData;

    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }

    public void LoadPlayerData(Player player) { if (m_playerData != null) player.Load(new ZPackage(m_playerData)); }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    /// <summary>Called when the local player first appears in a world.</summary>
    public static Action m_playerInitialSpawn;

    private PlayerProfile m_playerProfile;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SetProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>Spawns the local player from the profile and tells the listeners.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        go.AddComponent<Skills>();
        go.transform.position = position;
        go.SetActive(true);
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        Player.m_localPlayer = player;
        m_playerInitialSpawn?.Invoke();
        return player;
    }

    /// <summary>Saves the player into the profile and the world.</summary>
    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        ZNet.instance?.Save();
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public float m_spawnChance = 100f;
        public int m_maxSpawned = 1;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// The body is empty in this stub. The game's SpawnSystem.Awake sets up the spawner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public float m_max = 10f;

        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    public static ZoneSystem instance { get; private set; }

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Prepares the world generation lists before zones are generated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations() => m_vegetation.RemoveAll(v => v == null);
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;

    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }

    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public class Version
{
    /// <summary>
    /// This is a fixed value that the host may set. In the game it is the version of the running
    /// build.
    /// </summary>
    public static GameVersion CurrentVersion { get; set; } = new GameVersion(0, 220, 5);
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static class Utils
{
    /// <summary>Where the game keeps saves of the given kind.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source)
        => source == FileHelpers.FileSource.Cloud ? Path.Combine(Application.persistentDataPath, "cloud") : Application.persistentDataPath;
}
