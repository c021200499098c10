/*
 * Stand-in for BepInEx's loader (a host program, not rebuilt): config files, their entries,
 * definitions, descriptions and acceptable values, with only the members the project calls.
 * ConfigFile reads and writes the .cfg text format: "[Section]" headers, "Key = value" lines and
 * "#" comments ("## " for an entry's description). Values read before an entry is bound are kept
 * and written back until a Bind takes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // Characters a section or key name may not hold; a file holding one cannot be read.
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, "section");
            Check(key, "key");
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void Check(string name, string what)
        {
            if (name == null) throw new ArgumentNullException(what);
            if (name != name.Trim()) throw new ArgumentException("The " + what + " '" + name + "' starts or ends with whitespace");
            if (name.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("The " + what + " '" + name + "' holds a character that is not allowed");
        }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check in this stub, giving a range of one value, unlike
            // BepInEx, which throws unless minValue is below maxValue and also throws on a null
            // bound.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values given");
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(a => a.Equals(v)); }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => TomlTypeConverter.ConvertToString(a, typeof(T))));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are not of type " + settingType.Name);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        // Not inlined, so a patch of this method also reaches ConfigFile.Save.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        /// <summary>A value that cannot be read is ignored with a warning; the entry keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For an enum marked with Flags, BepInEx writes one more comment line saying that
            // several values can be set at once, separated by commas; this stub writes only the
            // list of names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>Setting a different value raises the file's SettingChanged (and saves it when SaveOnConfigSet).</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for which no entry is bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            lock (_lock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(definition, out existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                string text;
                if (_orphans.TryGetValue(definition, out text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Reads the file again. A line that names a section or key with a character that is
        /// not allowed throws, so the whole file is not read.</summary>
        public void Reload()
        {
            // This stub raises no event once the file has been read again, unlike BepInEx, whose
            // Reload ends by raising ConfigReloaded.
            lock (_lock)
            {
                _orphans.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    var definition = new ConfigDefinition(section, parts[0].Trim());
                    string value = parts[1].Trim();
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(definition, out entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
        }

        // Not inlined, so a patch of this method takes effect for every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_lock)
            {
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                var rows = _entries.Select(e => new { Definition = e.Key, Entry = e.Value, Text = e.Value.GetSerializedValue() })
                    .Concat(_orphans.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var row in section)
                        {
                            writer.WriteLine();
                            if (row.Entry != null) row.Entry.WriteDescription(writer);
                            writer.WriteLine(row.Definition.Key + " = " + row.Text);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>Saves first when SaveOnConfigSet, then tells every SettingChanged handler; a
        /// handler that throws is logged and the others still run.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            var handlers = SettingChanged;
            if (handlers == null) return;
            var args = new SettingChangedEventArgs(changed);
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception e) { Logger.Log(LogLevel.Error, e); }
            }
        }
    }
}
