/*
 * Turns BepInEx entries into ConfigViewEntry rows for config screens. Describe fills in current
 * and default text, the description, and data from acceptable values: a range gives min and max, a
 * value list gives a choice. KindOf maps a setting's CLR type to a value kind. Text falls back to
 * ToString when TomlTypeConverter cannot serialise a value. The file also declares the data types
 * SyncedEntryInfo and ConfigEditAnswer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Obladex.Net;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Sync
{
    /// <summary>
    /// One registered entry as exposed by ModConfig.Entries.
    /// </summary>
    public sealed class SyncedEntryInfo
    {
        public ConfigEntryBase Entry;
        public SyncMode Mode;
        public string ServerValue;   // non-null once the host told us
        public bool IsLockEntry;
    }

    internal static class ConfigEntryView
    {
        /// <summary>
        /// The kind comes from the setting type first; an AcceptableValueList then turns the row
        /// into a choice whatever its type.
        /// </summary>
        internal static ConfigViewEntry Describe(ConfigEntryBase entry, bool serverOnly)
        {
            Type type = entry.SettingType;
            var v = new ConfigViewEntry
            {
                Section = entry.Definition.Section, Key = entry.Definition.Key, ServerOnly = serverOnly,
                Kind = KindOf(type), TypeName = type.Name,
                Value = Text(entry.BoxedValue, type), DefaultValue = Text(entry.DefaultValue, type)
            };
            ConfigDescription d = entry.Description;
            if (d != null)
            {
                v.Description = d.Description ?? "";
                AcceptableValueBase av = d.AcceptableValues;
                if (av != null)
                {
                    // An acceptable-values object whose description throws still leaves the row
                    // usable, with empty text.
                    try { v.Acceptable = (av.ToDescriptionString() ?? "").Trim(); }
                    catch (Exception) { v.Acceptable = ""; }
                    Type avType = av.GetType();
                    // Range bounds are read by reflection and kept as invariant-culture strings;
                    // for example, a float range of 0.5 to 2 gives "0.5" and "2".
                    if (avType.IsGenericType && avType.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
                    {
                        v.Min = Invariant(avType.GetProperty("MinValue").GetValue(av, null));
                        v.Max = Invariant(avType.GetProperty("MaxValue").GetValue(av, null));
                    }
                    else if (avType.IsGenericType && avType.GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
                    {
                        Array values = avType.GetProperty("AcceptableValues").GetValue(av, null) as Array;
                        if (values != null)
                        {
                            // Options are rebuilt from the list, each in the setting type's text
                            // form.
                            v.Kind = ConfigValueKind.Choice;
                            v.Options.Clear();
                            foreach (object o in values) v.Options.Add(Text(o, type));
                        }
                    }
                }
            }
            // An enum choice with no list gets all its enum names as options.
            if (v.Kind == ConfigValueKind.Choice && v.Options.Count == 0 && type.IsEnum)
                v.Options.AddRange(Enum.GetNames(type));
            return v;
        }

        // A flags enum is bits, not a set of choices.
        internal static ConfigValueKind KindOf(Type type)
        {
            if (type == typeof(bool)) return ConfigValueKind.Bool;
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte))
                return ConfigValueKind.Integer;
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return ConfigValueKind.Decimal;
            if (type.IsEnum)
                return Attribute.IsDefined(type, typeof(System.FlagsAttribute))
                    ? ConfigValueKind.Other : ConfigValueKind.Choice;
            if (type == typeof(string)) return ConfigValueKind.Text;
            return ConfigValueKind.Other;
        }

        /// <summary>
        /// A null value the converter rejects shows as empty; other values fall back to ToString.
        /// </summary>
        private static string Text(object value, Type type)
        {
            try { return TomlTypeConverter.ConvertToString(value, type) ?? ""; }
            catch (Exception) { return value == null ? "" : value.ToString(); }
        }

        /// <summary>
        /// Null stays null, so a missing bound is distinct from an empty one.
        /// </summary>
        private static string Invariant(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    // What comes back after an admin asks to change a host's config.
    public sealed class ConfigEditAnswer
    {
        /// <summary>
        /// ValueInForce is the value in force on the host after the edit was handled.
        /// </summary>
        public string ConfigId, Section, Key, ValueInForce;
        public ConfigEditResult Result;
    }
}
