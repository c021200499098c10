using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Obladex.Core;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Compat;

/// <summary>
/// Optional integration with Jotunn: not a dependency, used only when it is there.
/// Its types and attributes are found by name, so this file compiles and runs the
/// same without Jotunn installed.
/// </summary>
internal static class JotunnInterop
{
    internal const string Guid = "com.jotunn.jotunn";

    private const string AttributeType = "Jotunn.Utils.NetworkCompatibilityAttribute";
    private const string CompatType    = "Jotunn.Utils.ModCompatibility";
    private const string WindowType    = "CompatibilityWindow";
    private const int MaxWaitFrames    = 60;

    private static bool _resolved;
    private static PluginInfo _jotunn;
    private static System.Reflection.MethodInfo _isModuleOnServer;
    private static Type _windowType;

    /// <summary>The mods that depend on Jotunn, built the first time they are asked for.</summary>
    private static List<JotunnModFacts> _mods;

    /// <summary>Jotunn's window, hidden while Obladex's panel is shown, kept until it is shown again.</summary>
    private static GameObject _heldWindow;

    internal static bool Loaded
    {
        get { Resolve(); return _jotunn != null; }
    }

    internal static SemVer? Version
    {
        get { Resolve(); return _jotunn == null ? null : FromVersion(_jotunn.Metadata.Version); }
    }

    private static void Resolve()
    {
        if (_resolved) return;
        if (Chainloader.PluginInfos == null || Chainloader.PluginInfos.Count == 0) return;
        _resolved = true;

        PluginInfo jotunn;
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out jotunn) || jotunn == null || jotunn.Instance == null || jotunn.Metadata == null)
            return;
        _jotunn = jotunn;

        try
        {
            var assembly = jotunn.Instance.GetType().Assembly;

            var compat = assembly.GetType(CompatType, false);
            if (compat != null)
            {
                _isModuleOnServer = compat.GetMethod("IsModuleOnServer",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
            }

            _windowType = assembly.GetType(WindowType, false);

            if (_isModuleOnServer == null || _isModuleOnServer.ReturnType != typeof(bool))
            {
                _isModuleOnServer = null;
                Log.Warn("Jotunn " + jotunn.Metadata.Version + " found, but its ModCompatibility.IsModuleOnServer(string) was not: "
                    + "ServerHas answers from Obladex's hello only.");
            }
            if (_windowType == null || !typeof(Component).IsAssignableFrom(_windowType))
            {
                _windowType = null;
                Log.Info("Jotunn " + jotunn.Metadata.Version + ": its compatibility window type was not found; "
                    + "a refused join shows the screens as they come.");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Reading Jotunn " + jotunn.Metadata.Version + " failed: " + ex.Message
                + ". Obladex works on without its Jotunn support.");
        }

        Log.Info("Jotunn " + jotunn.Metadata.Version + " found: Obladex lists its mods, asks it about the server's mods, "
            + "and shows its own join report first.");
    }

    /// <summary>
    /// The installed mods that depend on Jotunn, with the rule read from their
    /// NetworkCompatibility attribute, built once and sorted by GUID.
    /// </summary>
    internal static List<JotunnModFacts> Mods()
    {
        Resolve();
        if (_mods != null) return _mods;

        var mods = new List<JotunnModFacts>();
        if (_jotunn == null)
        {
            return mods;
        }

        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info == null || info.Metadata == null || info.Instance == null || info == _jotunn) continue;
            if (!DependsOnJotunn(info)) continue;

            var facts = new JotunnModFacts
            {
                Guid = info.Metadata.GUID,
                Name = info.Metadata.Name,
                Version = FromVersion(info.Metadata.Version),
            };
            ReadRule(info.Instance.GetType(), facts);
            mods.Add(facts);
        }

        mods.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
        _mods = mods;
        return mods;
    }

    /// <summary>Whether a plugin declares Jotunn as a dependency, which every Jotunn mod does.</summary>
    private static bool DependsOnJotunn(PluginInfo info)
    {
        var deps = info.Dependencies;
        if (deps == null) return false;
        foreach (var dep in deps)
        {
            if (dep != null && string.Equals(dep.DependencyGUID, Guid, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static void ReadRule(Type pluginType, JotunnModFacts facts)
    {
        try
        {
            foreach (var attr in pluginType.GetCustomAttributes(false))
            {
                if (attr == null || attr.GetType().FullName != AttributeType) continue;
                facts.Level = ReadEnum(attr, "EnforceModOnClients");
                facts.Strictness = ReadEnum(attr, "EnforceSameVersion");
                return;
            }
        }
        catch (Exception ex)
        {
            Log.WarnOnce("jotunn-attr-" + facts.Guid, facts.Guid + ": its NetworkCompatibility attribute could not be read: " + ex.Message);
        }
    }
    private static int? ReadEnum(object attribute, string property)
    {
        var member = attribute.GetType().GetProperty(property, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (member == null) return null;
        var value = member.GetValue(attribute, null);
        return value == null ? null : Convert.ToInt32(value);
    }

    /// <summary>
    /// The mods Jotunn manages, as the rows of the server's hello, for the lines it
    /// did not already send. Empty while Jotunn is not installed.
    /// </summary>
    internal static List<ModInfo> HelloEntries(ICollection<string> alreadyListed)
    {
        if (!Loaded) return new List<ModInfo>();
        return JotunnRules.HelloEntries(Version, Mods(), alreadyListed);
    }
    /// <summary>
    /// Whether the server has a mod by GUID, asked of Jotunn's own record. Null when
    /// that record could not be read, so the caller keeps what its own hello said.
    /// </summary>
    internal static bool? IsModuleOnServer(string guid)
    {
        Resolve();
        if (_isModuleOnServer == null || string.IsNullOrEmpty(guid)) return null;
        try
        {
            return (bool)_isModuleOnServer.Invoke(null, new object[] { guid });
        }
        catch (Exception ex)
        {
            Log.WarnOnce("jotunn-ismodule", "Jotunn's IsModuleOnServer failed: " + (ex.InnerException ?? ex).Message
                + ". ServerHas answers from Obladex's hello only.");
            _isModuleOnServer = null;
            return null;
        }
    }

    /// <summary>
    /// A refused join can bring up two reports at once: Jotunn's compatibility
    /// window and Obladex's connection-failed panel. The panel is opened and
    /// filled first, and Jotunn's window is hidden until it is shown again. When
    /// Jotunn has no window open, the panel is left to Valheim.
    /// </summary>
    internal static void PutObladexReportFirst(FejdStartup screen)
    {
        if (screen == null || screen.m_connectionFailedPanel == null || !Loaded || _windowType == null) return;
        if (screen.m_connectionFailedPanel.activeSelf) return;

        var window = FindWindow();
        if (window == null) return;

        screen.m_connectionFailedPanel.SetActive(true);
        try { JoinErrorScreen.Update(screen, true); }
        catch (Exception ex) { Log.WarnOnce("copy-button-error", "Copy list button failed: " + ex.Message); }

        screen.StartCoroutine(HoldWindow(screen, window));
        Log.Info("Join refused: Obladex's list is shown first; Jotunn's compatibility window follows when you press OK.");
    }

    private static GameObject FindWindow()
    {
        try
        {
            var found = UnityEngine.Object.FindObjectsByType(_windowType, FindObjectsSortMode.None);
            for (int i = found.Length - 1; i >= 0; i--)
            {
                var component = found[i] as Component;
                if (component != null && component.gameObject.activeInHierarchy) return component.gameObject;
            }
        }
        catch (Exception ex)
        {
            Log.WarnOnce("jotunn-window", "Finding Jotunn's compatibility window failed: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Waits a limited number of frames for Jotunn's window to start expanding,
    /// then, while the panel is still open, hides the window and keeps it until
    /// it is shown again.
    /// </summary>
    private static IEnumerator HoldWindow(FejdStartup screen, GameObject window)
    {
        for (int frame = 0; frame < MaxWaitFrames && window != null && window.transform.localScale == Vector3.zero; frame++)
            yield return null;
        if (window == null) yield break;

        if (screen == null || screen.m_connectionFailedPanel == null || !screen.m_connectionFailedPanel.activeSelf) yield break;

        window.SetActive(false);
        _heldWindow = window;
    }

    /// <summary>
    /// Brings back the window hidden while Obladex's panel was shown.
    /// </summary>
    internal static void ShowHeldWindow()
    {
        var window = _heldWindow;
        _heldWindow = null;
        if (window != null) window.SetActive(true);
    }

    private static SemVer FromVersion(System.Version v)
    {
        return v == null ? new SemVer(0, 0, 0) : new SemVer(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
    }
}

/// <summary>
/// Declares which rule a Obladex mod asks of the join check.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ObladexModAttribute : Attribute
{
    /// <summary>How a client pairs with the mod: Obladex.Pure.ModRequirement.</summary>
    public ModRequirement Requirement { get; private set; }

    /// <summary>How versions must compare: Obladex.Pure.VersionMatch.</summary>
    public VersionMatch VersionRule { get; private set; }

    /// <summary>The minimum version of the other mod, as text.</summary>
    public string MinimumOtherVersion { get; set; }

    /// <summary>The Thunderstore package of the mod.</summary>
    public string ThunderstorePackage { get; set; }

    public ObladexModAttribute(ModRequirement requirement, VersionMatch match)
    {
        Requirement = requirement;
        VersionRule = match;
    }
}
