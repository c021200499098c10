/*
 * Polls registered keyboard and gamepad shortcuts each frame and runs their callbacks when they
 * match. Init sets _active from Patches.Apply, which gets no patches, only member checks on
 * ZInput, Chat, Minimap and TextInput methods. While _active is false, Tick and the IsDown/IsHeld
 * helpers do nothing. Add appends to List and sets _changed. Tick sweeps entries flagged Removed,
 * rebuilds _snapshot when _changed is set, then tests each hotkey and runs it, logging errors
 * instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Obladex.Core;
using Patches = Obladex.Core.Patches;
using UnityEngine;

namespace Obladex.Input;

/// <summary>
/// Registered hotkeys, ticked once per frame by the single Update postfix,
/// guarded against typing ourselves, open menus, blocking modal UIs and
/// missing players.
/// </summary>
public static class Hotkeys
{
    /// <summary>
    /// List is the live registry and _snapshot is the array Tick actually walks. _changed marks
    /// that the two differ, so the copy is rebuilt only after an Add or a sweep.
    /// </summary>
    private static readonly List<Hotkey> List = new List<Hotkey>();
    private static bool _changed;
    private static Hotkey[] _snapshot = new Hotkey[0]; private static bool _active;

    internal static void Init()
    {
        MethodInfo found;
        _active = Patches.Apply("Input", new List<PatchSpec>(), new List<MemberInfoCheck>
        {
            MemberInfoCheck.Method(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) }, out found),
            MemberInfoCheck.Method(typeof(ZInput), "GetKey", new[] { typeof(KeyCode), typeof(bool) }, out found),
            MemberInfoCheck.Method(typeof(ZInput), "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) }, out found),
            MemberInfoCheck.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, out found),
            MemberInfoCheck.Method(typeof(Chat), "HasFocus", Type.EmptyTypes, out found),
            MemberInfoCheck.Method(typeof(Minimap), "InTextInput", Type.EmptyTypes, out found),
            MemberInfoCheck.Method(typeof(TextInput), "IsVisible", Type.EmptyTypes, out found)
        });
    }

    /// <summary>
    /// Owner is the calling assembly's name and is used to say whose hotkey failed in log messages.
    /// Setting _changed makes the next Tick take the new entry into its snapshot.
    /// </summary>
    public static Hotkey Add(ConfigEntry<KeyboardShortcut> entry, Action onTrigger,
                             HotkeyOptions options = null)
    {
        if (entry == null) throw new ArgumentNullException("entry");
        if (onTrigger == null) throw new ArgumentNullException("onTrigger");
        Assembly caller = Assembly.GetCallingAssembly();
        var hotkey = new Hotkey(entry, onTrigger, options ?? new HotkeyOptions(),
                                caller.GetName().Name);
        List.Add(hotkey);
        _changed = true;
        return hotkey;
    }

    /// <summary>True exactly on the frame the shortcut's pressed.</summary>
    public static bool IsDown(KeyboardShortcut shortcut) { return Check(shortcut, HotkeyTrigger.Pressed); }

    /// <summary>True while the shortcut's held.</summary>
    public static bool IsHeld(KeyboardShortcut shortcut) { return Check(shortcut, HotkeyTrigger.Held); }


    /// <summary>
    /// The main key must pass the trigger's test and every listed modifier must be held. Keys not
    /// in the shortcut are not checked, so holding Ctrl+Shift still matches a plain K shortcut. For
    /// example, Ctrl+K with Pressed is true only on the frame K goes down while Ctrl is already
    /// held.
    /// </summary>
    private static bool Check(KeyboardShortcut s, HotkeyTrigger trigger)
    {
        // ZInput, not Input: the game's key handling goes through the ZInput wrappers.
        if (!_active) return false;   // don't read keys we couldn't patch past
        if (s.MainKey == KeyCode.None) return false;
        bool main;
        switch (trigger)
        {
            case HotkeyTrigger.Released: main = ZInput.GetKeyUp(s.MainKey, false); break;
            case HotkeyTrigger.Held: main = ZInput.GetKey(s.MainKey, false); break;
            default: main = ZInput.GetKeyDown(s.MainKey, false); break;
        }
        if (!main) return false;
        foreach (KeyCode mod in s.Modifiers)
        {
            if (!ZInput.GetKey(mod, false)) return false;
        }
        return true;
    }

    /// <summary>
    /// A gamepad binding counts only while InputState reports gamepad input active and a button
    /// name is set. The optional modifier button must be held, and the hotkey's own Trigger picks
    /// down, held or up.
    /// </summary>
    private static bool CheckGamepad(HotkeyOptions o)
    {
        if (string.IsNullOrEmpty(o.GamepadButton) || !InputState.GamepadActive) return false;
        if (!string.IsNullOrEmpty(o.GamepadModifier) && !ZInput.GetButton(o.GamepadModifier)) return false;
        switch (o.Trigger)
        {
            case HotkeyTrigger.Released: return ZInput.GetButtonUp(o.GamepadButton);
            case HotkeyTrigger.Held: return ZInput.GetButton(o.GamepadButton);
            default: return ZInput.GetButtonDown(o.GamepadButton);
        }
    }

    internal static void Tick()
    {
        if (!_active || List.Count == 0) return;
        // Obladex's own text inputs (and the chat) count too: TextInput isn't
        // always focused and Chat.HasFocus doesn't see it, so without this a
        // hotkey would fire while you type in a mod's search box.
        if (InputState.IsTyping) return;
        bool menuOpen = InputState.IsMenuOpen || Obladex.UI.GameUI.IsBlockingInput;
        bool hasPlayer = Player.m_localPlayer != null;

        // A callback may Add()/Remove() while we walk the list: iterate a
        // snapshot that's rebuilt once after the pass (cheap - a handful of
        // hotkeys total - and not under a player's foot every frame).
        for (int i = List.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            if (List[i].Removed) { List.RemoveAt(i); _changed = true; }
        }
        if (_changed) { _snapshot = List.ToArray(); _changed = false; }

        foreach (Hotkey hotkey in _snapshot)
        {
            // Removed is tested again because a callback earlier in this same pass may have
            // removed a later hotkey that is still in the snapshot.
            if (hotkey.Removed || !hotkey.Enabled) continue;
            HotkeyOptions o = hotkey.Options;
            if (menuOpen && !o.AllowInMenus) continue;
            if (o.RequirePlayer && !hasPlayer) continue;
            bool pressed;
            try { pressed = Check(hotkey.Entry.Value, o.Trigger) || CheckGamepad(o); }
            catch (Exception e)
            {
                // A malformed shortcut in the owner's config file (a hand
                // edit, or a value from another keyboard layout): skip it
                // instead of throwing on .Value every frame forever.
                Log.WarnOnce("hk:" + hotkey.Owner + hotkey.Entry.Definition, "Hotkey " + hotkey.Entry.Definition + " of " + hotkey.Owner + " could not be read: " + e.Message);
                continue;
            }
            if (!pressed) continue;
            try { hotkey.Callback(); }
            catch (Exception e) { Log.Error("Hotkey " + hotkey.Entry.Definition + " of " + hotkey.Owner + " failed: " + e); }
        }
    }

    /// <summary>
    /// Includes entries flagged Removed until the next Tick sweeps them out.
    /// </summary>
    internal static int Count { get { return List.Count; } }
}
