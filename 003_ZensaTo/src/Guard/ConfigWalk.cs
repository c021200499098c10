/*
 * Walks every definition in a BepInEx config file, counting each one and turning the values of
 * key-binding entries into combo strings through ActivityRules.Combo. Each combo is tagged with
 * the mod name passed in and a "[section] key" label. Read handles the walk and the type check.
 * ShortcutCombo pulls the main key and modifiers out of a KeyboardShortcut by reflection. A
 * definition whose lookup or conversion throws is skipped without any notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ZensaTo.Shared;

namespace ZensaTo.Guard
{
    // Reads one config file without knowing anything about the mods in it:
    // counts every setting, and for a key binding turns its current value into
    // its combo, noting which mod and which setting it belongs to. Nothing here
    // is logged.
    internal static class ConfigWalk
    {
        public sealed class Result
        {
            /// <summary>
            /// Counts every definition, including ones later skipped, because the increment comes
            /// before the lookup.
            /// </summary>
            public int Settings;
            public string Path;
            public readonly List<KeySetting> Keys = new List<KeySetting>();
        }

        public static Result Read(ConfigFile config, string mod)
        {
            Result result = new Result { Path = config.ConfigFilePath };
            // Keys is copied to a list first, so the loop walks a fixed snapshot of the
            // definitions.
            foreach (ConfigDefinition def in config.Keys.ToList())
            {
                result.Settings++;

                ConfigEntryBase entry;
                // A lookup that throws drops only this definition, which has already been counted.
                try { entry = config[def]; }
                catch (Exception) { continue; }
                if (entry == null || entry.SettingType == null)
                    continue;

                string combo = null;
                try
                {
                    string typeName = entry.SettingType.FullName;
                    // Types are matched by full name, so UnityEngine.KeyCode needs no direct
                    // reference; a KeyCode is passed as its text with null modifiers.
                    if (typeName == "BepInEx.Configuration.KeyboardShortcut")
                        combo = ShortcutCombo(entry.BoxedValue);
                    else if (typeName == "UnityEngine.KeyCode")
                        combo = ActivityRules.Combo(Convert.ToString(entry.BoxedValue), null);
                }
                catch (Exception) { }

                // Combo stays null for any other type or a failed conversion, so only key bindings
                // that convert are listed.
                if (combo != null)
                    result.Keys.Add(new KeySetting
                    {
                        Mod = mod,
                        Setting = "[" + def.Section + "] " + def.Key,
                        Combo = combo,
                    });
            }
            return result;
        }

        // Reads a BepInEx.Configuration.KeyboardShortcut by its property names
        // through reflection, so no particular shape of the type is assumed.
        public static string ShortcutCombo(object shortcut)
        {
            if (shortcut == null)
                return null;
            Type type = shortcut.GetType();

            PropertyInfo main = type.GetProperty("MainKey");
            PropertyInfo modifiersProperty = type.GetProperty("Modifiers");
            // Without MainKey there is no combo; a missing or non-enumerable Modifiers only leaves
            // the modifier list empty.
            if (main == null)
                return null;

            string key = Convert.ToString(main.GetValue(shortcut, null));
            List<string> modifiers = new List<string>();
            // For MainKey F5 with modifier LeftControl, this ends as Combo("F5", ["LeftControl"]).
            IEnumerable values = modifiersProperty != null ? modifiersProperty.GetValue(shortcut, null) as IEnumerable : null;
            if (values != null)
                foreach (object m in values)
                    modifiers.Add(Convert.ToString(m));
            return ActivityRules.Combo(key, modifiers);
        }
    }
}
