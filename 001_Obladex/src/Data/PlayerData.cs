/*
 * Keeps per-mod values in a player's m_customData, which is saved with the character. Init applies
 * Harmony patches that raise Loaded after Player.Load and Saving before Player.Save. Each event's
 * handlers run through SafeEvents, so a failing handler is logged and the game's load or save goes
 * on. PlayerData.For returns a ModPlayerData that either follows whichever player is local at each
 * call or stays tied to one given player. All reads and writes use the key modId + "/" + key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Obladex.Core;
using Patches = Obladex.Core.Patches;

namespace Obladex.Data;

/// <summary>
/// Player.m_customData (part of the character save) with a per-mod prefix
/// and Loaded/Saving events around the game's own load and save.
/// </summary>
public static class PlayerData
{
    /// <summary>After the player's customData has been loaded from the character file.</summary>
    public static event Action<Player> Loaded;

    /// <summary>Just before the player is saved; last chance to write into customData.</summary>
    public static event Action<Player> Saving;

    internal static void Init()
    {
        Patches.Apply("PlayerData", new List<PatchSpec>
        {
            PatchSpec.Of(typeof(Player), "Load", new[] { typeof(ZPackage) }, PatchKind.Postfix, typeof(PlayerData), "LoadPostfix"),
            PatchSpec.Of(typeof(Player), "Save", new[] { typeof(ZPackage) }, PatchKind.Prefix, typeof(PlayerData), "SavePrefix")
        }, null);
    }

    /// <summary>
    /// A data handle for one of your mods. Without a local player
    /// (Available false) reads return the fallback and writes do nothing.
    /// </summary>
    public static ModPlayerData For(string modId)
    {
        // Rejecting '/' keeps one id's prefix from matching another's keys. With ids "a" and
        // "a/b", the key "a/b/x" would otherwise also appear under "a" as "b/x".
        if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0) throw new ArgumentException("modId is empty or contains '/'");
        return new ModPlayerData(modId, null);
    }

    /// <summary>
    /// A handle bound to one specific player, independent of the local player
    /// (m_localPlayer). For(modId, p) reads/writes THAT player's customData -
    /// needed for per-player state, where the local-only handle acts on whoever
    /// happens to be local. It goes quiet once that player object is gone.
    /// Throws on an empty modId or one containing '/', like the local handle.
    /// </summary>
    public static ModPlayerData For(string modId, Player player)
    {
        if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0) throw new ArgumentException("modId is empty or contains '/'");
        return new ModPlayerData(modId, player);
    }

    private static void LoadPostfix(Player __instance)
    {
        SafeEvents.Invoke(Loaded, __instance, "PlayerData.Loaded");
    }

    private static void SavePrefix(Player __instance)
    {
        SafeEvents.Invoke(Saving, __instance, "PlayerData.Saving");
    }
}

public sealed class ModPlayerData
{
    private readonly string _prefix;
    private readonly Player _player;
    /// <summary>
    /// Kept apart from _player so a bound handle whose player is gone gets no store instead of
    /// falling back to the local player.
    /// </summary>
    private readonly bool _bound;

    /// <summary>
    /// modId is trusted: PlayerData.For has already rejected empty ids and ids
    /// containing '/'.
    /// </summary>
    internal ModPlayerData(string modId, Player player) { _prefix = modId + "/"; _player = player; _bound = player != null; }

    /// <summary>The customData store: the bound player's if bound (none once that player
    /// is gone), else the local player's.</summary>
    private Dictionary<string, string> Store
    {
        // The local player is looked up on each access, so an unbound handle acts on whoever is
        // local at the time of the call.
        get { Player p = _bound ? _player : Player.m_localPlayer; return p != null ? p.m_customData : null; }
    }

    /// <summary>False while there is no player to hold the data.</summary>
    public bool Available { get { return Store != null; } }

    public string Get(string key, string fallback = null)
    {
        Dictionary<string, string> d = Store;
        string value;
        // Without a player, or for an absent key, the fallback is returned. GetInt and GetFloat
        // also fall back when the text does not parse; for example, "4.5" read by GetInt gives the
        // fallback.
        return d == null || !d.TryGetValue(_prefix + key, out value) ? fallback : value;
    }

    public int GetInt(string key, int fallback)
    {
        int value;
        return int.TryParse(Get(key), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    public float GetFloat(string key, float fallback)
    {
        float value;
        return float.TryParse(Get(key), NumberStyles.Float,
                              CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    public bool GetBool(string key, bool fallback)
    {
        string value = Get(key);
        return value != null ? value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;
    }

    /// <summary>False if there is no player to hold the data (no customData).</summary>
    public bool Set(string key, string value)
    {
        // An empty key throws even when there is no player. A null value removes the entry instead
        // of storing null.
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("key is empty");
        Dictionary<string, string> d = Store;
        if (d == null) return false;
        if (value == null) d.Remove(_prefix + key);
        else d[_prefix + key] = value;
        return true;
    }

    public bool Set(string key, int value)
    {
        return Set(key, value.ToString(CultureInfo.InvariantCulture));
    }

    public bool Set(string key, float value)
    {
        // The "R" format round-trips, so GetFloat returns the exact float that was set.
        return Set(key, value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool Set(string key, bool value)
    {
        // Written as "1" or "0", which GetBool reads back as true and false.
        return Set(key, value ? "1" : "0");
    }

    /// <summary>Removes the value; false if it wasn't set (or no player).</summary>
    public bool Remove(string key)
    {
        Dictionary<string, string> d = Store;
        return d != null && d.Remove(_prefix + key);
    }

    /// <summary>
    /// Every key this mod has set on the player (unprefixed), in the customData
    /// dict's own order. Pair with <see cref="Get"/> to list a mod's entries in a UI.
    /// </summary>
    public List<string> Keys
    {
        get
        {
            var result = new List<string>();
            Dictionary<string, string> d = Store;
            if (d == null) return result;
            foreach (string full in d.Keys)
            {
                // The match is ordinal on the full prefix including '/'. With prefix "mymod/", the
                // entry "mymod/level" is listed as "level", and "mymods/x" is not listed.
                if (full.StartsWith(_prefix, StringComparison.Ordinal))
                    result.Add(full.Substring(_prefix.Length));
            }
            return result;
        }
    }
}
