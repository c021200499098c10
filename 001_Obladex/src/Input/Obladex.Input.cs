/*
 * Answers whether a key press should reach a mod. IsTyping checks the chat, console, text input
 * dialog, map text input and build search field, then any focused TextMeshPro input field.
 * IsMenuOpen checks the game's menus, the map and the free-fly camera, and IsBlocked joins both
 * with GameUI's own flag. HotkeyOptions and Hotkey hold a binding's settings, its config entry and
 * callback, and the two flags that switch it off.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using BepInEx.Configuration;
using Obladex.Core;

namespace Obladex.Input
{
    /// <summary>
    /// The questions a mod must ask before it reacts to a key: is the player
    /// typing, or has a menu stolen their input.
    ///
    /// ZInput.GetKeyDown does not know about either, so a mod that checks keys
    /// with Unity's Input fires on the letter the player just typed into the
    /// chat or a hotkey box. Every check here is wrapped in try: on a failure it
    /// answers no, because a hotkey that fires while the player is typing is
    /// bad and a panic that stops every hotkey is worse.
    /// </summary>
    public static class InputState
    {
        public static bool IsTyping
        {
            get
            {
                try
                {
                    // The checks stop at the first hit; an exception anywhere in them makes the
                    // whole answer false.
                    if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                    if (Console.IsVisible()) return true;
                    if (TextInput.IsVisible()) return true;
                    if (Minimap.InTextInput()) return true;
                    Hud hud = Hud.instance;
                    if (hud != null && hud.m_buildUi != null && hud.m_buildUi.SearchFieldFocused) return true;
                    // Any other selected UI object counts only if it carries a TextMeshPro input
                    // field that currently has focus.
                    EventSystem es = EventSystem.current;
                    if (es != null)
                    {
                        GameObject go = es.currentSelectedGameObject;
                        if (go != null)
                        {
                            TMPro.TMP_InputField input = go.GetComponent<TMPro.TMP_InputField>();
                            if (input != null && input.isFocused) return true;
                        }
                    }
                    return false;
                }
                catch (Exception) { return false; }
            }
        }

        public static bool IsMenuOpen
        {
            get
            {
                try
                {
                    // Any one open view is enough; if a check throws, the answer is false and
                    // hotkeys are let through.
                    return Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible()
                        || (TextViewer.instance != null && TextViewer.instance.IsVisible())
                        || Minimap.IsOpen()
                        || PlayerCustomizaton.IsBarberGuiVisible()
                        || GameCamera.InFreeFly();
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>True when a mod reaction to a key press should be ignored.</summary>
        public static bool IsBlocked { get { return IsTyping || IsMenuOpen || Obladex.UI.GameUI.IsBlockingInput; } }

        /// <summary>True while the last controls used were a gamepad's.</summary>
        public static bool GamepadActive { get { try { return ZInput.IsGamepadActive(); } catch (Exception) { return false; } } }
    }

    /// <summary>
    /// When a registered hotkey is allowed to fire.
    /// </summary>
    public sealed class HotkeyOptions
    {
        public HotkeyTrigger Trigger;
        public bool AllowInMenus;
        /// <summary>
        /// The gamepad button that also triggers the hotkey, by name (e.g.
        /// <c>joyButtonX</c>). <c>null</c> for none.
        /// </summary>
        public string GamepadButton;
        /// <summary>
        /// A button that must also be held (a shoulder, a trigger): e.g. <c>joyButtonX</c>
        /// with modifier <c>joyButtonUp</c> is D-pad-up + X.
        /// </summary>
        public string GamepadModifier;
        /// <summary>
        /// On by default, unlike the other options, which start at their type's default values.
        /// </summary>
        public bool RequirePlayer = true;
    }

    /// <summary>
    /// A registered hotkey: a configurable key binding and the action it runs.
    /// </summary>
    public sealed class Hotkey
    {
        /// <summary>
        /// The binding lives in a BepInEx config entry, so Describe shows the value currently set
        /// rather than the default.
        /// </summary>
        internal readonly ConfigEntry<KeyboardShortcut> Entry;
        internal readonly Action Callback;
        internal readonly HotkeyOptions Options;
        internal readonly string Owner;
        /// <summary>
        /// Remove sets this flag and Hotkey itself has no way to clear it, unlike the public
        /// Enabled field.
        /// </summary>
        internal bool Removed;

        /// <summary>True while the hotkey is checked; false while it is registered but unchecked.</summary>
        public bool Enabled = true;

        /// <summary>
        /// Keeps the references as given: the options object stays shared with the caller, so later
        /// changes to it are seen here.
        /// </summary>
        internal Hotkey(ConfigEntry<KeyboardShortcut> entry, Action callback, HotkeyOptions options, string owner) { Entry = entry; Callback = callback; Options = options; Owner = owner; }

        /// <summary>The current binding, e.g. "F6" or "LeftControl + LeftShift + KeypadEquals".</summary>
        public string Describe() => Entry.Value.ToString();

        /// <summary>Stop listening; the hotkey stops firing and leaves the active set.</summary>
        public void Remove() { Removed = true; }
    }
}
