/*
 * The prefabs mods added (items and pieces), by name. Register records who added each one,
 * InjectBeforeAwake puts them into the world's prefab lists so the game can spawn and network them,
 * and Find looks a name up among them first, then among the game's loaded prefabs (the world's
 * named prefabs and the item table), an index kept until ForgetLoadedIndex.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obladex.Core;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Content
{
  internal static class Prefabs
  {
    /// <summary>ZNetScene.m_namedPrefabs (hash to prefab), found by ContentModule.Init.</summary>
    internal static FieldInfo NamedPrefabsField;

    private static readonly List<GameObject> Registered = new List<GameObject>();
    private static Dictionary<string, GameObject> _loaded;

    /// <summary>
    /// Record a mod prefab; false (and an error) when another prefab of that name is already
    /// registered.
    /// </summary>
    internal static bool Register(GameObject prefab, Assembly owner, ContentKind kind)
    {
      foreach (var other in Registered)
        if (other != null && other != prefab && other.name == prefab.name)
        {
          Log.Error("Prefab '" + prefab.name + "' is already added by another mod; not added.");
          return false;
        }
      if (!Registered.Contains(prefab))
      {
        Registered.Add(prefab);
        string problem = ModelRules.Network(prefab.name, kind == ContentKind.Piece, kind == ContentKind.Item, prefab.GetComponent<ZNetView>() != null);
        if (problem != null) Log.Warn(problem);
      }
      ContentRegistry.Record(owner, kind, prefab.name);
      return true;
    }

    /// <summary>A mod prefab or a loaded game prefab by its name, null when there is none.</summary>
    internal static GameObject Find(string name)
    {
      if (string.IsNullOrEmpty(name)) return null;
      foreach (var prefab in Registered)
        if (prefab != null && prefab.name == name) return prefab;
      GameObject loaded;
      return LoadedIndex().TryGetValue(name, out loaded) && loaded != null ? loaded : null;
    }

    internal static T Find<T>(string name) where T : Component
    {
      var prefab = Find(name);
      return prefab != null ? prefab.GetComponent<T>() : null;
    }

    /// <summary>The game's tables changed: the index is built again on the next Find.</summary>
    internal static void ForgetLoadedIndex() { _loaded = null; }

    private static Dictionary<string, GameObject> LoadedIndex()
    {
      if (_loaded != null) return _loaded;
      var index = new Dictionary<string, GameObject>(StringComparer.Ordinal);
      var named = ZNetScene.instance != null && NamedPrefabsField != null ? NamedPrefabsField.GetValue(ZNetScene.instance) as Dictionary<int, GameObject> : null;
      if (named != null)
        foreach (var prefab in named.Values)
          if (prefab != null && !index.ContainsKey(prefab.name)) index[prefab.name] = prefab;
      if (ObjectDB.instance != null)
        foreach (var item in ObjectDB.instance.m_items)
          if (item != null && !index.ContainsKey(item.name)) index[item.name] = item;
      return _loaded = index;
    }

    /// <summary>
    /// Put the mod prefabs into the world's prefab lists before it indexes them. A name the world
    /// already has keeps the world's prefab, with a warning.
    /// </summary>
    internal static void InjectBeforeAwake(ZNetScene scene)
    {
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var prefab in scene.m_prefabs) if (prefab != null) names.Add(prefab.name);
      foreach (var prefab in scene.m_nonNetViewPrefabs) if (prefab != null) names.Add(prefab.name);
      foreach (var prefab in Registered)
      {
        if (prefab == null || scene.m_prefabs.Contains(prefab) || scene.m_nonNetViewPrefabs.Contains(prefab))
          continue;
        if (!names.Add(prefab.name))
        {
          Log.WarnOnce("dupprefab:" + prefab.name, "Prefab '" + prefab.name + "' already exists in the world; the other one is kept.");
          continue;
        }
        (prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(prefab);
      }
    }
  }
}
