/*
 * BepInEx entry point. Awake stores the instance, hands the BepInEx logger to Log, starts each
 * module in a fixed order and finally logs the patch report. Each module starts through Try, so an
 * Init that throws is logged and the next module still starts. Update passes each frame on to the
 * tick methods of the networking, config sync, shared objects, synced state, hotkeys and messages
 * modules.
 */
using BepInEx;
using Obladex.Core;
using Obladex.Net;
using Obladex.State;
using Obladex.UI;
using Obladex.Admin;
using UnityEngine;

namespace Obladex;

/// <summary>
/// The plugin entry point: BepInEx loads it, and Awake starts every module, each on
/// its own so that one failing does not stop the others.
/// </summary>
[BepInPlugin(PluginGuid, "Obladex", PluginVersion)]
public sealed class ObladexPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The BepInPlugin attribute reads PluginGuid and PluginVersion; Guid and Version below are the
    /// same values under second names.
    /// </summary>
    public const string PluginGuid          = "dalsalix.obladex";
    public const string Name                = "Obladex";
    public const string PluginVersion       = "1.2.3";

    public const string Guid    = PluginGuid;
    public const string Version = PluginVersion;

    public const string ThunderstorePackage = "DALSALIX-Obladex";

    /// <summary>
    /// Set in Awake before any module starts, so module Init code can already reach it.
    /// </summary>
    internal static ObladexPlugin Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        // Log is set up before the first Try because Try reports failures through it.
        Log.Init(Logger);

        // Session.Init patches ZNet before any other module starts, and the rest start in the
        // order listed.
        Try("Session",              Session.Init);
        Try("Net",                  RuneNet.Init);
        Try("Compat",               Compat.ModCompat.Init);
        Try("Sync",                 Sync.ConfigSync.InitModule);
        Try("Shared",               Shared.SharedObjects.Init);
        Try("State",                SyncedState.Init);
        Try("Content",              Content.ContentModule.Init);
        Try("Skills",               Content.CustomSkills.Init);
        Try("Localization",         Localization.Translations.Init);
        Try("UI",                   GameUI.Init);
        Try("Messages",             GameMessages.Init);
        Try("Input",                Input.Hotkeys.Init);
        Try("Commands",             Commands.ModCommands.Init);
        Try("Map",                  Map.MapPins.Init);
        Try("PlayerData",           Data.PlayerData.Init);
        Try("WorldData",            Data.WorldData.Init);
        Try("Spawns",               Worldgen.Spawns.Init);
        Try("Vegetation",           Worldgen.Vegetation.Init);
        Try("Diagnostics",          Diagnostics.Init);
        Try("Admin",                AdminQueries.Init);
        Try("AdminPanel",           AdminPanel.Init);

        // Logged once every module has run its Init.
        Log.Info(Patches.Report());
    }

    private static void Try(string module, System.Action init)
    {
        // Any exception from one Init is logged with the module name and the exception, and is not
        // rethrown.
        try { init(); }
        catch (System.Exception e) { Log.Error("Module " + module + " failed to start: " + e); }
    }

    private void Update()
    {
        // These ticks run every frame whatever the session state, and any gating is left to each
        // module.
        RuneNet.Tick();
        Obladex.Sync.ConfigSync.Tick();
        Obladex.Shared.SharedObjects.Tick();
        SyncedState.Tick();
        Obladex.Input.Hotkeys.Tick();
        GameMessages.Tick();
    }
}
