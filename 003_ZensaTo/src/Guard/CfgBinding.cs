/*
 * Builds one BoundSetting per config definition, holding its section, key, type, serialized
 * current value, allowed-values text and validator, plus a converter from text back to a value.
 * Failures degrade instead of stopping the walk. A lookup that throws skips the setting, a value
 * that cannot be serialized shows as "?", and an unreadable allowed-values description becomes
 * "see the file".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZensaTo.Shared;

namespace ZensaTo.Guard
{
    // Lists a config file's settings with their written values and allowed
    // values. Each carries TomlTypeConverter.ConvertToValue for its own type,
    // the converter BepInEx itself uses, to turn text back into a value.
    internal static class CfgBinding
    {
        public static List<BoundSetting> Read(ConfigFile config)
        {
            List<BoundSetting> settings = new List<BoundSetting>();
            foreach (ConfigDefinition def in config.Keys.ToList())
            {
                ConfigEntryBase entry;
                try
                {
                    entry = config[def];
                }
                catch (Exception)
                {
                    // Skipped definitions leave no trace; unlike ConfigWalk, no count is kept.
                    continue;
                }

                if (entry == null)
                    continue;
                // Held in a per-iteration local, so each Convert lambda captures its own setting's
                // type.
                Type type = entry.SettingType;

                // A null Description means no validator and no allowed text.
                AcceptableValueBase acceptable = entry.Description != null
                    ? entry.Description.AcceptableValues
                    : null;
                string current;
                try
                {
                    // The text form BepInEx writes into the file.
                    current = entry.GetSerializedValue();
                }
                catch (Exception)
                {
                    current = "?";
                }

                string allowedText = null;
                if (acceptable != null)
                {
                    try
                    {
                        // ToDescriptionString gives the comment line BepInEx
                        // writes into the file; the leading '#' is stripped.
                        allowedText = acceptable.ToDescriptionString().TrimStart('#', ' ').Trim();
                    }
                    catch (Exception)
                    {
                        // The validator is still kept even when its description cannot be
                        // produced.
                        allowedText = "see the file";
                    }
                }

                // IsAllowed is null when no acceptable values are set, so callers must test it
                // before calling.
                settings.Add(new BoundSetting
                {
                    Section = def.Section,
                    Key = def.Key,
                    SettingType = type,
                    Convert = s => TomlTypeConverter.ConvertToValue(s, type),
                    IsAllowed = acceptable == null ? (Func<object, bool>)null : acceptable.IsValid,
                    AllowedText = allowedText,
                    Current = current,
                });
            }
            return settings;
        }
    }
}
