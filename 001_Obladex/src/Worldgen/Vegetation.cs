/*
 * Lets other code add vegetation entries to ZoneSystem.m_vegetation and register edits to the
 * entries already there. Add and Edit store what they are given, and they also act at once when a
 * ZoneSystem instance exists. A postfix on ZoneSystem.SetupLocations replays every stored edit on
 * the entries not in Added, then appends each stored entry that is still missing. Added and Edits
 * are never cleared, so each later setup gets the same changes, and an edit can run again on the
 * same entry objects.
 */
using System;
using System.Collections.Generic;
using Obladex.Core;
using UnityEngine;

namespace Obladex.Worldgen;

/// <summary>
/// Add and edit vegetation — trees, bushes, plants, boulders, pickables.
///
/// All of these are ZoneSystem.m_vegetation entries. After every
/// ZoneSystem.SetupLocations the registered edits are applied to the entries this mod
/// did not add, and the added entries are put into the list if they are missing.
/// </summary>
public static class Vegetation
{
    /// <summary>
    /// Add a vegetation entry, e.g. <code>Obladex.Worldgen.Vegetation.Add(new ZoneSystem.ZoneVegetation { ... });</code>
    ///
    /// Refuses one with no prefab.
    /// </summary>
    public static bool Add(ZoneSystem.ZoneVegetation vegetation)
    {
        // A null entry is an argument error, but a missing prefab only logs and returns false.
        if (vegetation == null) throw new ArgumentNullException(nameof(vegetation));
        if (vegetation.m_prefab == null)
        {
            Log.Error("Vegetation '" + vegetation.m_name + "' has no prefab; not added (the game cannot place an entry without one).");
            return false;
        }

        // Added also marks the entries Apply must skip, so an added entry is never edited.
        if (!Added.Contains(vegetation)) Added.Add(vegetation);

        // The world may already exist — then the entry goes straight into its list.
        ZoneSystem zs = ZoneSystem.instance;
        // Entries are compared by reference, so a distinct object with equal values would still be
        // added.
        if (zs != null && zs.m_vegetation != null && !zs.m_vegetation.Contains(vegetation))
        {
            zs.m_vegetation.Add(vegetation);
        }

        return true;
    }

    private static readonly List<ZoneSystem.ZoneVegetation> Added = new List<ZoneSystem.ZoneVegetation>();
    private static readonly List<Action<ZoneSystem.ZoneVegetation>> Edits = new List<Action<ZoneSystem.ZoneVegetation>>();

    /// <summary>
    /// Edit every existing entry: now, if the world exists, and after every
    /// SetupLocations. The entries this mod ADDED are left alone: their values are
    /// their own.
    /// </summary>
    public static void Edit(Action<ZoneSystem.ZoneVegetation> edit)
    {
        if (edit == null) throw new ArgumentNullException(nameof(edit));
        // Kept for the SetupLocations postfix, which runs it again on every later setup.
        Edits.Add(edit);

        ZoneSystem zs = ZoneSystem.instance;
        // Without a ZoneSystem, the edit first runs at the next SetupLocations.
        if (zs != null) Apply(zs, edit);
    }

    private static void Apply(ZoneSystem zs, Action<ZoneSystem.ZoneVegetation> edit)
    {
        if (zs.m_vegetation == null) return;
        foreach (ZoneSystem.ZoneVegetation veg in zs.m_vegetation)
        {
            // The skip is by reference against Added, so an added entry is left as its caller
            // built it.
            if (Added.Contains(veg)) continue;
            // Each call is isolated, so one failing entry does not stop the rest.
            try { edit(veg); }
            catch (Exception e) { Log.Error("A vegetation edit failed on '" + (veg != null ? veg.m_name : "?") + "': " + e.Message); }
        }
    }

    internal static void Init()
    {
        // A postfix, so SetupLocations has finished its own work before the edits and additions
        // are applied.
        Patches.Apply("Vegetation", new List<PatchSpec> {
            PatchSpec.Of(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations), null, PatchKind.Postfix,
                         typeof(Vegetation), nameof(SetupLocationsPostfix), priority: HarmonyLib.Priority.Normal)
        });
    }

    /// <summary>
    /// Runs after SetupLocations: applies every registered edit, then adds each
    /// registered entry with a prefab that the list does not hold yet.
    /// </summary>
    private static void SetupLocationsPostfix(ZoneSystem __instance)
    {
        try
        {
            // Edits run in registration order, each over the whole list, before any missing added
            // entries are appended.
            foreach (Action<ZoneSystem.ZoneVegetation> edit in Edits)
            {
                Apply(__instance, edit);
            }

            foreach (ZoneSystem.ZoneVegetation veg in Added)
            {
                // The prefab is checked again because a prefab destroyed after Add accepted it
                // compares equal to null.
                if (veg.m_prefab != null && !__instance.m_vegetation.Contains(veg))
                {
                    __instance.m_vegetation.Add(veg);
                }
            }
        }
        catch (Exception e)
        {
            // An exception ends this pass for both edits and additions, but nothing already
            // applied is undone.
            Log.Error("Adding vegetation failed: " + e);
        }
    }
}
