/*
 * Tracks what kind of session the process is in and announces when it starts, when the local
 * player first spawns, and when it ends. A Harmony postfix on ZNet.Awake reads four facts: whether
 * a network instance exists, the server flag, the open-server flag and whether the process is
 * headless. SessionRules.Decide turns these into a SessionKind. The network, compatibility,
 * config-sync and synced-state start hooks then run in that order, and Started is raised after
 * them. The first initial-spawn callback after that runs the config-sync spawn hook and raises
 * LocalPlayerSpawned. A postfix on ZNet.OnDestroy raises Ended and resets the kind to None and the
 * spawn flag to false.
 */
using System;
using System.Collections.Generic;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Net;
using Obladex.Pure;
using Obladex.State;
using Obladex.Sync;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;

namespace Obladex;

/// <summary>
/// Knows what the process is, and says so once at the right moment.
///
/// Every other module in Obladex asks this rather than sniffing ZNet or SystemInfo
/// itself, so "is there a local player to draw a GUI for" gets the same answer
/// everywhere.
///
/// The decision is the pure half, SessionRules: it takes the facts and returns the
/// kind. What this class owns is when those facts are read (ZNet.Awake), what to do
/// with the answer once it has it, and putting the answer back when the network is
/// torn down.
/// </summary>
public static class Session
{
    /// <summary>
    /// Stays None from a ZNet.OnDestroy until the next ZNet.Awake, and every kind property below
    /// reads it.
    /// </summary>
    private static SessionKind _kind;
    /// <summary>
    /// Set by the first initial-spawn callback and cleared at both start and end, so
    /// LocalPlayerSpawned is raised at most once per session.
    /// </summary>
    private static bool _spawned;

    public static event Action<SessionKind> Started;
    public static event Action LocalPlayerSpawned;
    public static event Action Ended;

    public static SessionKind Kind => _kind;
    public static bool IsActive => _kind != SessionKind.None;
    public static bool IsSinglePlayer => _kind == SessionKind.SinglePlayer;
    public static bool IsHost => _kind == SessionKind.Host;
    public static bool IsClient => _kind == SessionKind.Client;
    public static bool IsDedicatedServer => _kind == SessionKind.DedicatedServer;
    /// <summary>
    /// IsServer and HasLocalPlayer both defer to SessionRules, so the mapping from kind to these
    /// answers lives in one place.
    /// </summary>
    public static bool IsServer => SessionRules.IsServer(_kind);
    public static bool HasLocalPlayer => SessionRules.HasLocalPlayer(_kind);
    public static bool LocalPlayerHasSpawned => _spawned;

    /// <summary>
    /// True on a server, for the host, or when the local user is on the admin list.
    /// </summary>
    public static bool LocalIsAdmin
    {
        get
        {
            // Server kinds answer true without consulting ZNet at all.
            if (IsServer) return true;

            ZNet net = ZNet.instance;
            // With no ZNet instance there is no admin list to check, so the answer is false.
            if (net == null) return false;

            try
            {
                // The game's own check comes first, and the list lookup below only runs when it
                // says no.
                if (net.LocalPlayerIsAdminOrHost()) return true;

                PlatformUserID id = UserInfo.GetLocalUser().UserId;
                // An invalid platform ID is rejected before the lookup.
                if (!id.IsValid) return false;

                // The ID is passed in three forms (platform name, raw user ID and full string) so
                // AdminRules.AdminListHas can compare list entries against each of them.
                return AdminRules.AdminListHas(net.GetAdminList(), id.m_platform.ToString(), id.m_userID, id.ToString());
            }
            catch (Exception)
            {
                // Any exception from the game calls counts as not admin instead of reaching the
                // caller.
                return false;
            }
        }
    }

    /// <summary>
    /// Either a null graphics device or batch mode counts as headless, and this result feeds
    /// SessionRules.Decide.
    /// </summary>
    public static bool IsHeadless =>
        SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode;

    internal static void Init()
    {
        // Awake's postfix is ordered first and OnDestroy's last, so other postfixes on Awake see
        // the new kind, and other postfixes on OnDestroy still see it before the reset.
        if (!Patches.Apply("Session", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), nameof(ZNet.Awake), null, PatchKind.Postfix,
                             typeof(Session), nameof(ZNetAwakePostfix), priority: HarmonyLib.Priority.First),
                PatchSpec.Of(typeof(ZNet), nameof(ZNet.OnDestroy), null, PatchKind.Postfix,
                             typeof(Session), nameof(ZNetDestroyPostfix), priority: HarmonyLib.Priority.Last)
            }))
        {
            // When patching fails, the spawn callback is not subscribed either, so the kind stays
            // None and no event is ever raised.
            return;
        }

        Game.m_playerInitialSpawn += OnPlayerInitialSpawn;
    }

    // ---- network up / down ---------------------------------------------------

    private static void ZNetAwakePostfix(ZNet __instance)
    {
        // If IsOpenServer throws, the session counts as not dedicated.
        bool dedicated = false;
        try { dedicated = ZNet.IsOpenServer(); }
        catch (Exception) { /* not decidable yet; the host/single-player split stands in */ }

        // A null __instance makes hasNetwork and isServer both false, whatever the other two facts
        // say.
        _kind = SessionRules.Decide(
            hasNetwork: __instance != null,
            isServer:   __instance != null && __instance.IsServer(),
            openServer: dedicated,
            headless:   IsHeadless);

        // A new ZNet clears the spawn flag even if no OnDestroy reset it, so the next initial
        // spawn is reported.
        _spawned   = false;

        Log.Info("Session started: " + _kind + ".");

        // Each step isolated: the last one must run even if the one before it threw.
        Step("network",             RuneNet.OnSessionStarted);
        // Started is raised only after all four steps have been tried, in this order.
        Step("mod compatibility",   ModCompat.OnSessionStarted);
        Step("config sync",         ConfigSync.OnSessionStarted);
        Step("synced state",        SyncedState.OnSessionStarted);

        SafeEvents.Invoke(Started, _kind, "Session.Started");
    }

    private static void Step(string what, Action step)
    {
        // Step logs and swallows the exception, so the caller never sees a failure.
        try { step(); }
        catch (Exception e)
        {
            Log.Error("Session start step '" + what + "' failed; the other steps still run: " + e);
        }
    }

    // ---- the local player ----------------------------------------------------

    private static void OnPlayerInitialSpawn()
    {
        // Later calls in the same session are ignored.
        if (_spawned) return;
        _spawned = true;

        Step("config sync spawn",   ConfigSync.OnLocalPlayerSpawned);

        SafeEvents.Invoke(LocalPlayerSpawned, "Session.LocalPlayerSpawned");
    }

    // ---- the network goes away -----------------------------------------------

    private static void ZNetDestroyPostfix()
    {
        // With the kind at None, no Ended is raised.
        if (!IsActive) return;

        // Ended is raised while Kind still holds the closing session's value, and the reset
        // happens only afterwards.
        SafeEvents.Invoke(Ended, "Session.Ended");
        Log.Info("Session ended: " + _kind + ".");
        _kind    = SessionKind.None;
        _spawned = false;
    }
}
