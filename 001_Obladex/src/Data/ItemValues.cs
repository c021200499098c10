/*
 * Stores one mod's string values in an item's m_customData dictionary, each key behind that mod's
 * prefix so mods cannot collide. ItemValues.For validates the id and returns a ModItemData handle.
 * The handle's typed getters and setters convert through invariant-culture strings, and every
 * write must pass ItemKeyRules.CheckWrite before it touches the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Data;

/// <summary>
/// Mod values stored in an item's m_customData under a per-mod prefix
/// ("id/key"), so the game saves and syncs them like any item data.
/// </summary>
public static class ItemValues
{
    public static ModItemData For(string modId, ItemDrop.ItemData item)
    {
        string invalid = ItemKeyRules.CheckModId(modId);
        if (invalid != null) throw new ArgumentException(invalid);
        if (item == null) throw new ArgumentNullException("item");
        return new ModItemData(modId, item);
    }

    /// <summary>
    /// True for stackable items. Stacks share one m_customData, so values on a
    /// stackable item belong to the whole stack.
    /// </summary>
    public static bool IsStackable(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && item.m_shared.m_maxStackSize > 1;
    }
}

/// <summary>One mod's keyspace on one item.</summary>
public sealed class ModItemData
{
    /// <summary>
    /// Both forms are kept: CheckWrite and the warnings take the raw id, while lookups use the
    /// derived prefix.
    /// </summary>
    private readonly string _modId;
    private readonly string _prefix;
    private readonly ItemDrop.ItemData _item;

    internal ModItemData(string modId, ItemDrop.ItemData item)
    {
        _modId = modId;           // error text says exactly what was passed in
        _prefix = ItemKeyRules.Prefix(modId);
        _item = item;
    }

    public ItemDrop.ItemData Item { get { return _item; } }

    public string Get(string key, string fallback = null)
    {
        Dictionary<string, string> data = _item.m_customData;
        string value;
        // A missing dictionary, a null key or an absent entry all yield fallback; otherwise the
        // stored string is returned as is.
        return data == null || key == null || !data.TryGetValue(_prefix + key, out value) ? fallback : value;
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

    /// <summary>
    /// Any stored value other than "1" or "true" in any case reads as false, so "0", "yes" or ""
    /// give false. Only an absent key gives fallback.
    /// </summary>
    public bool GetBool(string key, bool fallback)
    {
        string value = Get(key);
        return value != null ? value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;
    }

    public bool Set(string key, string value)
    {
        // The dictionary is created before validation so CheckWrite always receives the item's
        // current entries.
        if (_item.m_customData == null) _item.m_customData = new Dictionary<string, string>();
        string invalid = ItemKeyRules.CheckWrite(_modId, key, value, _item.m_customData);
        if (invalid != null)
        {
            // Warned once per mod and reason, so a write that keeps failing every frame does not
            // flood the log.
            Log.WarnOnce("ItemValues|" + _modId + "|" + invalid, "ItemValues: " + _modId + " could not write: " + invalid + ".");
            return false;
        }
        if (value == null) _item.m_customData.Remove(_prefix + key);
        else
        {
            // Stacked copies share ONE m_customData, so a value on a stackable
            // item applies to the whole stack.
            if (ItemValues.IsStackable(_item))
                Log.WarnOnce(
                    "ItemValues|stack|" + _modId,
                    ItemKeyRules.StackWarning(_modId, _item.m_shared.m_name, _item.m_shared.m_maxStackSize));
            _item.m_customData[_prefix + key] = value;
        }
        return true;
    }

    public bool Set(string key, int value)
    {
        // Invariant formatting keeps the text readable by GetInt whatever the player's locale.
        return Set(key, value.ToString(CultureInfo.InvariantCulture));
    }

    public bool Set(string key, float value)
    {
        // The "R" format round-trips, so GetFloat reads back the same float that was set.
        return Set(key, value.ToString("R", CultureInfo.InvariantCulture));
    }

    public bool Set(string key, bool value)
    {
        return Set(key, value ? "1" : "0");
    }

    /// <summary>Removes the value; false if it wasn't set.</summary>
    public bool Remove(string key)
    {
        // False for a null key, an item with no custom data, or a key this mod never set.
        return key != null && _item.m_customData != null && _item.m_customData.Remove(_prefix + key);
    }

    /// <summary>
    /// Every key this mod has set on the item (unprefixed). Lets you survey a
    /// mod's values on a piece of gear, which <see cref="ModItemData.Remove"/>
    /// can't help with, as it needs the key name.
    /// </summary>
    public List<string> Keys
    {
        get { return ItemKeyRules.Keys(_modId, _item.m_customData); }
    }
}
