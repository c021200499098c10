/*
 * Lets other code add creature spawn entries and register edits to the game's own spawn entries.
 * Add records an entry in Added, and also puts it in our list once that list exists. Edit records
 * an edit and runs it at once on every list already seen. A prefix on SpawnSystem.Awake runs every
 * stored edit on each foreign list not seen before. The first time, it also builds our inactive,
 * persistent SpawnSystemList from Added, and on every call it prunes entries without a prefab and
 * appends our list. Added, Edits and Edited are static and never cleared, so later worlds get the
 * same additions and edits.
 */
using System;
using System.Collections.Generic;
using Obladex.Core;
using UnityEngine;

namespace Obladex.Worldgen;

/// <summary>
/// Add and edit creature spawns.
///
/// Added entries go into one SpawnSystemList of ours, which is put into the
/// m_spawnLists of every SpawnSystem as it wakes. Edits are applied to every other
/// list found there, once per list, and to lists already seen when an edit is
/// registered later.
/// </summary>
public static class Spawns
{
    /// <summary>
    /// Null until the first SpawnSystem.Awake, and from then on the one list appended to every
    /// spawn system.
    /// </summary>
    private static SpawnSystemList _ours;

    /// <summary>
    /// Add a spawn entry, e.g. <code>Obladex.Worldgen.Spawns.Add(new SpawnSystem.SpawnData { ... });</code>
    ///
    /// Refuses one with no prefab.
    /// </summary>
    public static bool Add(SpawnSystem.SpawnData spawn)
    {
        // A null entry is an argument error, but a missing prefab only logs and returns false.
        if (spawn == null) throw new ArgumentNullException(nameof(spawn));
        if (spawn.m_prefab == null)
        {
            Log.Error("Spawn '" + spawn.m_name + "' has no prefab; not added (the game cannot run an entry without one).");
            return false;
        }

        // Both collections ignore an object they already hold by reference, so adding the same
        // object twice keeps one copy.
        if (!Added.Contains(spawn)) Added.Add(spawn);
        // Before any SpawnSystem has woken, only Added is filled, and our list is later built from
        // it.
        if (_ours != null && !_ours.m_spawners.Contains(spawn)) _ours.m_spawners.Add(spawn);
        return true;
    }

    /// <summary>
    /// Edit every existing spawner, in every spawn list other than ours. <code>
    /// Obladex.Worldgen.Spawns.Edit(s => { if (s.m_name == "Wolf") s.m_maxLevel = 1; });
    /// </code>
    /// </summary>
    public static void Edit(Action<SpawnSystem.SpawnData> edit)
    {
        if (edit == null) throw new ArgumentNullException(nameof(edit));
        // Stored so that lists first seen in later Awakes also get this edit.
        Edits.Add(edit);

        // Lists already seen get the new edit now.
        foreach (SpawnSystemList list in Edited)
        {
            // Our own list is never put in Edited, so added entries are never edited.
            if (list != null) ApplyEdit(list, edit);
        }
    }

    private static void ApplyEdit(SpawnSystemList list, Action<SpawnSystem.SpawnData> edit)
    {
        // A list with no spawners is skipped, and each spawner's edit runs in its own try so one
        // failure does not stop the rest.
        if (list.m_spawners == null) return;
        foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
        {
            try { edit(spawn); }
            catch (Exception e) { Log.Error("A spawn edit failed on '" + (spawn != null ? spawn.m_name : "?") + "': " + e.Message); }
        }
    }

    // =======================================================================
    // SpawnSystem.Awake — every list, ours and others
    // =======================================================================

    private static readonly List<SpawnSystem.SpawnData> Added = new List<SpawnSystem.SpawnData>();
    private static readonly List<Action<SpawnSystem.SpawnData>> Edits = new List<Action<SpawnSystem.SpawnData>>();
    /// <summary>
    /// Holds each foreign list that has had every stored edit applied, so a list shared by several
    /// spawn systems is edited once rather than once per Awake.
    /// </summary>
    private static readonly HashSet<SpawnSystemList> Edited = new HashSet<SpawnSystemList>();

    internal static void Init()
    {
        // A prefix, so m_spawnLists is changed before the body of SpawnSystem.Awake runs.
        Patches.Apply("Spawns", new List<PatchSpec> {
            PatchSpec.Of(typeof(SpawnSystem), nameof(SpawnSystem.Awake), null, PatchKind.Prefix,
                         typeof(Spawns), nameof(SpawnSystemAwakePrefix), priority: HarmonyLib.Priority.Normal)
        });
    }

    /// <summary>
    /// PREFIX on SpawnSystem.Awake: edits every list not seen before, creates our own
    /// list on first use, drops entries without a prefab from it and adds it to
    /// m_spawnLists. Null entries in m_spawnLists are skipped.
    /// </summary>
    private static void SpawnSystemAwakePrefix(SpawnSystem __instance)
    {
        if (__instance == null || __instance.m_spawnLists == null) return;

        try
        {
            foreach (SpawnSystemList list in __instance.m_spawnLists)
            {
                // Skips nulls, our own list and any list already edited.
                if (list == null || list == _ours || Edited.Contains(list)) continue;
                Edited.Add(list);
                foreach (Action<SpawnSystem.SpawnData> e in Edits)
                {
                    ApplyEdit(list, e);
                }
            }

            if (_ours == null)
            {
                var host = new GameObject("Obladex Spawns");
                // The host is inactive before the component is added and kept across scene loads,
                // so our list outlives each world.
                host.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(host);
                _ours = host.AddComponent<SpawnSystemList>();
                // Built from a copy of Added; entries registered after this point go in through
                // Add.
                _ours.m_spawners = new List<SpawnSystem.SpawnData>(Added);
            }

            // Drop any null or prefab-less entry before the game reads the list.
            _ours.m_spawners.RemoveAll(sp => sp == null || sp.m_prefab == null);

            // The check keeps our list from being appended twice if Awake runs again on the same
            // instance.
            if (!__instance.m_spawnLists.Contains(_ours))
            {
                __instance.m_spawnLists.Add(_ours);
            }
        }
        catch (Exception e)
        {
            // A failure skips the rest of this prefix, and SpawnSystem.Awake still runs.
            Log.Error("Adding spawns failed: " + e);
        }
    }
}
