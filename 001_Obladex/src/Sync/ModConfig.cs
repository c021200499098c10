/*
 * Holds one mod's synced settings: registered BepInEx entries plus named SyncedValue objects, both
 * turned into text by TomlTypeConverter for the ConfigSnapshot the host sends. On a client,
 * ApplyServer parses the whole snapshot before writing anything. It then stores each entry's
 * player value in its Item and puts either the server or the player value in force, depending on
 * the lock. RestoreLocal undoes this when the session ends. Both, like the revert in
 * OnSettingChanged, write with ConfigSync.Applying set and SaveOnConfigSet off, so
 * OnSettingChanged ignores the write and the file is not saved midway. DescribeView builds the
 * model that config screens render.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Obladex.Core;
using Obladex.Net;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Sync
{
    // A mod's synced settings: BepInEx entries and values of its own that the
    // host sends to every client, with the server copy winning while it is held.
    public sealed class ModConfig
    {
        /// <summary>
        /// Identifies the mod in every log line, in event labels and as the snapshot's ModGuid.
        /// </summary>
        public readonly string Id;
        public readonly ConfigFile File;

        /// <summary>
        /// Subscribes at construction, so changes to any entry of the file reach OnSettingChanged,
        /// which then filters to registered ones.
        /// </summary>
        internal ModConfig(string id, ConfigFile file)
        {
            Id = id; File = file;
            File.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Counts registered BepInEx entries and synced values together.
        /// </summary>
        internal int Count { get { return _items.Count + _values.Count; } }

        // ---- synced values of our own ------------------------------------------
        //
        // A SyncedValue is a value that is not a BepInEx entry but is sent with the
        // rest of the file; its type must be one BepInEx's TomlTypeConverter handles.
        public SyncedValue<T> AddValue<T>(string name, T defaultValue)
        {
            // Both checks run before any lookup, so a bad name or type throws even when an entry
            // of that name already exists.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty");
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException(typeof(T).Name + " cannot be synced; use a type BepInEx config supports");

            SyncedValueBase existing;
            // A repeat call with the same name and type returns the existing object and ignores
            // the new default; the same name with another T throws.
            if (_values.TryGetValue(name, out existing))
            {
                var typed = existing as SyncedValue<T>;
                if (typed == null)
                    throw new InvalidOperationException(
                        "Synced value '" + name + "' of " + Id + " already exists with another type");
                return typed;
            }
            var v = new SyncedValue<T>(this, name, defaultValue);
            _values[name] = v;
            // Marks the config dirty so the new value is carried by the next snapshot.
            ConfigSync.MarkDirty(this);
            return v;
        }

        /// <summary>
        /// Called by SyncedValue&lt;T&gt;.Value's setter after a local change.
        /// </summary>
        internal void ValueChanged() { ConfigSync.MarkDirty(this); }

        public bool UsingServerValues { get { return _hasServerValues; } }

        public bool IsLocked
        {
            get
            {
                // Before any server values, the config counts as locked when no lock entry is set
                // or the lock entry is true; after that, only the host's flag counts.
                if (!_hasServerValues) return _lock == null || _lock.Value;
                return _serverLocked;
            }
        }

        private readonly ReadyGate _gate = new ReadyGate();
        public event Action<bool> Synchronized;
        // Fires once the mod's synced settings are settled in the active session.
        public event Action Ready;
        public bool IsReady { get { return _gate.IsReady; } }

        // A callback runs immediately if this is already settled, otherwise once
        // it becomes ready.
        public void WhenReady(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            // When TryQueue refuses the callback, the gate is already ready and the callback runs
            // at once.
            if (!_gate.TryQueue(action)) SafeEvents.Invoke(action, "ModConfig.WhenReady(" + Id + ")");
        }

        internal void MarkReady()
        {
            // A null list from the gate ends the call here, so neither the queued callbacks nor
            // Ready run.
            List<Action> pending = _gate.MarkReady();
            if (pending == null) return;
            // Queued callbacks run before the Ready event fires.
            foreach (var a in pending) SafeEvents.Invoke(a, "ModConfig.WhenReady(" + Id + ")");
            SafeEvents.Invoke(Ready, "ModConfig.Ready(" + Id + ")");
        }

        internal void SessionStarted() { _gate.SessionStarted(); }
        internal void SessionEnded() { _gate.SessionEnded(); }

        // ---------- registration ----------

        public ModConfig Add(ConfigEntryBase entry, SyncMode mode = SyncMode.ServerEnforced)
        {
            // Only entries of this config's own ConfigFile are accepted; a second Add of the same
            // definition is ignored, so the first mode given stays.
            if (entry == null) throw new ArgumentNullException("entry");
            if (!ReferenceEquals(entry.ConfigFile, File))
                throw new ArgumentException(entry.Definition + " belongs to another config file");
            if (!_items.ContainsKey(entry.Definition))
            {
                _items[entry.Definition] = new Item { Entry = entry, Mode = mode };
                ConfigSync.MarkDirty(this);
            }
            return this;
        }

        /// <summary>
        /// Per-entry sync state; ServerValue, HasLocal and LocalValue are filled by ApplyServer and
        /// cleared by RestoreLocal.
        /// </summary>
        private sealed class Item
        {
            public ConfigEntryBase Entry;
            public SyncMode Mode;
            public string ServerValue;      // serialised value the host sent, if any

            // The player's own value while the server's is in force, and the tag
            // members set to ReadOnly while the server locks the entry, with
            // their original values.
            public bool HasLocal;
            public object LocalValue;
            /// <summary>
            /// Parallel lists: ReadOnlyOriginal[i] is the value the member in ReadOnlyFlags[i] had
            /// before it was forced to true.
            /// </summary>
            public List<KeyValuePair<object, MemberInfo>> ReadOnlyFlags;
            public List<object> ReadOnlyOriginal;
        }

        // Keys under this section are SyncedValues, not BepInEx entries.
        internal const string ValueSection = "\u0001value";

        /// <summary>
        /// Registered entries keyed by section and key; synced values are kept apart by name,
        /// compared ordinally.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, Item> _items = new Dictionary<ConfigDefinition, Item>();
        private readonly Dictionary<string, SyncedValueBase> _values =
            new Dictionary<string, SyncedValueBase>(StringComparer.Ordinal);

        /// <summary>
        /// Null means no lock entry, which makes the config count as locked locally and in
        /// snapshots.
        /// </summary>
        private ConfigEntry<bool> _lock;
        /// <summary>
        /// The host's lock flag from the last applied snapshot; only read while _hasServerValues is
        /// true.
        /// </summary>
        private bool _serverLocked;
        /// <summary>
        /// Set at the end of a successful ApplyServer and cleared by RestoreLocal; it gates
        /// reverts, local capture and restore.
        /// </summary>
        private bool _hasServerValues;

        // Registers every entry of the file whose tags carry IsAdminOnly = true.
        public ModConfig AddAdminOnlyTagged(SyncMode mode = SyncMode.ServerEnforced)
        {
            // Walks every definition in the file; Add skips ones already registered, so repeated
            // calls keep earlier modes.
            foreach (var def in File.Keys)
            {
                ConfigEntryBase e = File[def];
                if (e != null && TagFlag(e, "IsAdminOnly")) Add(e, mode);
            }
            return this;
        }

        /// <summary>
        /// Looks on each tag for a public field, then a property, of the given name; any tag
        /// holding true is enough.
        /// </summary>
        private static bool TagFlag(ConfigEntryBase entry, string name)
        {
            object[] tags = entry.Description != null ? entry.Description.Tags : null;
            if (tags == null) return false;
            foreach (object t in tags)
            {
                if (t == null) continue;
                Type tt = t.GetType();
                object v;
                FieldInfo f = tt.GetField(name);
                v = f != null ? f.GetValue(t) : null;
                // The property is tried only when the field is absent or holds null; a field
                // holding false stops the search for that tag.
                if (v == null)
                {
                    PropertyInfo p = tt.GetProperty(name);
                    if (p != null) v = p.GetValue(t, null);
                }
                // A non-null bool? boxes to bool, so a nullable true also counts.
                if (v is bool && (bool)v) return true;
            }
            return false;
        }

        // The lock entry is registered ServerOnly unless the mod already added it.
        public ModConfig SetLockEntry(ConfigEntry<bool> lockEntry)
        {
            // Passing null clears the lock reference; an entry registered before stays registered.
            _lock = lockEntry;
            if (lockEntry != null) Add(lockEntry, SyncMode.ServerOnly);
            return this;
        }

        // ---------- snapshots ----------

        internal ConfigSnapshot Snapshot()
        {
            // Locked is worked out the same way IsLocked does before server values arrive.
            var snap = new ConfigSnapshot { ModGuid = Id, Locked = (_lock == null || _lock.Value) };
            // Each entry goes out as text for its own SettingType; synced values follow, keyed by
            // name under ValueSection.
            foreach (Item it in _items.Values)
                snap.Values.Add(new ConfigValue(it.Entry.Definition.Section, it.Entry.Definition.Key,
                    TomlTypeConverter.ConvertToString(it.Entry.BoxedValue, it.Entry.SettingType)));
            foreach (SyncedValueBase v in _values.Values)
                snap.Values.Add(new ConfigValue(ValueSection, v.Name, v.Serialize()));
            return snap;
        }

        // Client applying the host's values.
        internal void ApplyServer(ConfigSnapshot s)
        {
            // Parse everything first, write nothing on a bad snapshot.
            var parsed = new List<KeyValuePair<Item, object>>();
            // Synced values are parsed here too but applied only after the entry writes.
            var parsedValues = new List<KeyValuePair<SyncedValueBase, object>>();
            foreach (ConfigValue v in s.Values)
            {
                // A synced-value name this client has not registered is skipped, not treated as an
                // error.
                if (v.Section == ValueSection)
                {
                    SyncedValueBase sv;
                    if (_values.TryGetValue(v.Key, out sv))
                    {
                        object pv;
                        if (!sv.TryParse(v.Value, out pv))
                        {
                            Log.Warn(Id + ": server value of synced value '" + v.Key + "' is not a " +
                                sv.ValueType.Name + "; keeping all current values.");
                            // Returning here leaves every entry and synced value as it was, since
                            // nothing has been written yet.
                            return;
                        }
                        parsedValues.Add(new KeyValuePair<SyncedValueBase, object>(sv, pv));
                    }
                    continue;
                }
                Item it;
                // Snapshot rows for entries this client did not register are ignored.
                if (!_items.TryGetValue(new ConfigDefinition(v.Section, v.Key), out it)) continue;
                object o;
                try { o = TomlTypeConverter.ConvertToValue(v.Value, it.Entry.SettingType); }
                catch (Exception e)
                {
                    Log.Warn(Id + ": server value of " + v.Section + "/" + v.Key +
                        " is not a " + it.Entry.SettingType.Name + " (" + e.Message +
                        "); keeping all current values.");
                    return;
                }
                AcceptableValueBase av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
                // The host's value must also pass the entry's own AcceptableValues, or the whole
                // snapshot is dropped.
                if (av != null && !av.IsValid(o))
                {
                    Log.Warn(Id + ": server value '" + v.Value + "' of " + v.Section + "/" + v.Key +
                        " is outside its allowed range; keeping all current values.");
                    return;
                }
                parsed.Add(new KeyValuePair<Item, object>(it, o));
            }

            // True when this is the first snapshot since joining or since RestoreLocal; passed to
            // Synchronized.
            bool firstSnapshot = !_hasServerValues;
            bool saveOnConfigSet = File.SaveOnConfigSet;
            ConfigSync.Applying = true;
            // Turning off SaveOnConfigSet keeps the file from being saved after each write below;
            // the old setting is restored in finally.
            File.SaveOnConfigSet = false;
            try
            {
                _serverLocked = s.Locked;
                foreach (KeyValuePair<Item, object> kv in parsed)
                {
                    Item it = kv.Key;
                    // The player's value is captured only on the first snapshot, so later
                    // snapshots never overwrite it with a server value.
                    if (!it.HasLocal)
                    {
                        it.LocalValue = it.Entry.BoxedValue;
                        it.HasLocal = true;
                    }
                    // The stored text is the converter's form of the parsed value, not the raw
                    // text received.
                    it.ServerValue = TomlTypeConverter.ConvertToString(kv.Value, it.Entry.SettingType);
                    // Locked, or the lock entry itself: the host's value goes in force. Unlocked:
                    // the player's value stays in force and the host's is only recorded. For
                    // example, host sends 10 for an entry the player set to 3; locked gives 10,
                    // unlocked keeps 3.
                    if (_serverLocked || ReferenceEquals(it.Entry, _lock)) it.Entry.BoxedValue = kv.Value;
                    else it.Entry.BoxedValue = it.LocalValue;
                    // ReadOnly tags are set only while locked, and never on the lock entry.
                    SetReadOnly(it, _serverLocked && !ReferenceEquals(it.Entry, _lock));
                }
                _hasServerValues = true;
            }
            finally
            {
                File.SaveOnConfigSet = saveOnConfigSet;
                ConfigSync.Applying = false;
            }
            // Synced values are applied outside the Applying window, so their Changed handlers see
            // all entries already written.
            foreach (KeyValuePair<SyncedValueBase, object> kv in parsedValues) kv.Key.ApplyServer(kv.Value);
            SafeEvents.Invoke(Synchronized, firstSnapshot, "ModConfig.Synchronized(" + Id + ")");
            MarkReady();
        }

        // Host applying an admin's edit. Returns what to say back to that admin.
        internal ConfigEditResult ApplyAdminEdit(NetPeer from, ConfigValue v, out string inForce)
        {
            inForce = "";
            Item it = null;
            // Synced values and rows with a null section or key are never editable through this
            // path.
            bool known = v.Section != ValueSection && v.Section != null && v.Key != null
                         && _items.TryGetValue(new ConfigDefinition(v.Section, v.Key), out it);

            if (!known)
                return ConfigEditRules.Decide(false, false, false, false, false);

            // Taken before the edit so "same" compares against the value currently in force.
            inForce = CurrentText(it);

            // Any mode other than ServerEnforced counts as server-only, and no parse is attempted.
            bool serverOnly = it.Mode != SyncMode.ServerEnforced;
            object parsed = null;
            bool didParse = false, valid = false, same = false;
            if (!serverOnly)
            {
                // A parse that yields null counts as a failed parse.
                try { parsed = TomlTypeConverter.ConvertToValue(v.Value, it.Entry.SettingType); didParse = parsed != null; }
                catch (Exception) { didParse = false; }
                if (didParse)
                {
                    AcceptableValueBase av = it.Entry.Description != null ? it.Entry.Description.AcceptableValues : null;
                    valid = av == null || av.IsValid(parsed);
                    // Sameness compares text forms, so a request matching the value in force is
                    // detected without comparing boxed objects.
                    same = string.Equals(TomlTypeConverter.ConvertToString(parsed, it.Entry.SettingType), inForce, StringComparison.Ordinal);
                }
            }

            // ConfigEditRules.Decide picks the result; the switch only logs and, for Applied,
            // writes.
            ConfigEditResult result = ConfigEditRules.Decide(true, serverOnly, didParse, valid, same);
            switch (result)
            {
                case ConfigEditResult.ServerOnly:
                    Log.Warn(Id + ": " + from + " tried to change server-only " + v.Section + "/" + v.Key + "; refused.");
                    break;
                case ConfigEditResult.BadValue:
                    Log.Warn(Id + ": bad value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                    break;
                case ConfigEditResult.OutOfRange:
                    Log.Warn(Id + ": out-of-range value for " + v.Section + "/" + v.Key + " from " + from + "; refused.");
                    break;
                case ConfigEditResult.Applied:
                    Log.Info(Id + ": admin " + from + " set " + v.Section + "/" + v.Key + " = " + v.Value);
                    // Applying is not set here, so OnSettingChanged sees this write and, with
                    // RuneNet.IsServer true, marks the config dirty for the next broadcast.
                    it.Entry.BoxedValue = parsed;
                    // Re-read after the write so the admin is told the value now in force.
                    inForce = CurrentText(it);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Serialisation failure yields an empty string instead of throwing.
        /// </summary>
        private static string CurrentText(Item it)
        {
            try { return TomlTypeConverter.ConvertToString(it.Entry.BoxedValue, it.Entry.SettingType); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Built fresh on each read and wrapped read-only; it lists BepInEx entries only, not
        /// synced values.
        /// </summary>
        public IList<SyncedEntryInfo> Entries
        {
            get
            {
                var list = new List<SyncedEntryInfo>(_items.Count);
                foreach (Item it in _items.Values)
                    list.Add(new SyncedEntryInfo { Entry = it.Entry, Mode = it.Mode,
                        ServerValue = it.ServerValue, IsLockEntry = ReferenceEquals(it.Entry, _lock) });
                return list.AsReadOnly();
            }
        }

        // ---------- the one model both managers render ----------

        internal Pure.ConfigViewMod DescribeView(bool local)
        {
            // SyncedByServer is true for a non-local view, on the server, or while this client
            // holds host values.
            Pure.ConfigViewMod mod = new Pure.ConfigViewMod
            {
                Id = Id, Locked = IsLocked, HasLockEntry = (_lock != null),
                SyncedByServer = !local || RuneNet.IsServer || _hasServerValues
            };
            foreach (Item it in _items.Values)
            {
                Pure.ConfigViewEntry row;
                // A row is marked server-only only for SyncMode.ServerOnly.
                try { row = ConfigEntryView.Describe(it.Entry, it.Mode == SyncMode.ServerOnly); }
                catch (Exception e)
                {
                    // One entry with unreadable metadata must not blank the whole
                    // UI; the rows around it still say what they are.
                    Log.Warn(Id + ": could not describe " + it.Entry.Definition + ": " + e.Message);
                    continue;
                }
                if (local)
                {
                    // In a local view, LocalValue is the player's captured value when one exists,
                    // else the value in force; Value then shows the host's text when one was
                    // received.
                    row.LocalValue = it.HasLocal ? ToText(it.LocalValue, it.Entry.SettingType) : row.Value;
                    row.HasServerValue = it.ServerValue != null || RuneNet.IsServer;
                    if (it.ServerValue != null) row.Value = it.ServerValue;
                }
                mod.Entries.Add(row);
            }
            // Synced values get rows with an empty section and empty default, flagged SyncedValue.
            foreach (SyncedValueBase v in _values.Values)
            {
                string text;
                // A value that cannot be serialised shows as empty.
                try { text = v.Serialize(); } catch (Exception) { text = ""; }
                Pure.ConfigViewEntry row = new Pure.ConfigViewEntry
                {
                    Section = "", Key = v.Name, SyncedValue = true,
                    Kind = ConfigEntryView.KindOf(v.ValueType), TypeName = v.ValueType.Name,
                    Value = text, DefaultValue = ""
                };
                if (local) { row.LocalValue = text; row.HasServerValue = v.HasServerValue || RuneNet.IsServer; }
                mod.Entries.Add(row);
            }
            return mod;
        }

        /// <summary>
        /// Like CurrentText but for any value; failures give an empty string.
        /// </summary>
        private static string ToText(object value, Type type)
        {
            try { return TomlTypeConverter.ConvertToString(value, type); }
            catch (Exception) { return ""; }
        }

        // ---------- guarding the writes BepInEx permits ----------
        //
        // On a server a change to one of our entries is marked dirty so the next
        // broadcast carries it. On a client holding the server's values, a change
        // to a locked entry is sent to the host when an admin made it, and the
        // entry is put back to the server's value; otherwise the change is kept
        // as the player's own value.
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Writes made by this class run with Applying set and are ignored here.
            if (ConfigSync.Applying || e == null || e.ChangedSetting == null) return;
            Item it;
            if (!_items.TryGetValue(e.ChangedSetting.Definition, out it)) return;

            // On the server every change to a registered entry is just marked for the next
            // broadcast.
            if (RuneNet.IsServer) { ConfigSync.MarkDirty(this); return; }
            // A client without host values keeps its changes as local ones.
            if (!_hasServerValues) return;

            // Outside the lock entry, a change to an unlocked entry, or one the host never sent,
            // is kept; it is also stored as the player's value when one was captured.
            if (!ReferenceEquals(it.Entry, _lock) && (!_serverLocked || it.ServerValue == null))
            {
                if (it.HasLocal) it.LocalValue = it.Entry.BoxedValue;
                return;
            }

            string text = TomlTypeConverter.ConvertToString(it.Entry.BoxedValue, it.Entry.SettingType);
            // Only a ServerEnforced entry changed by an admin or host is sent as an edit request;
            // the entry is tracked before being sent.
            if (it.Mode == SyncMode.ServerEnforced
                && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                var ask = new ConfigValue(it.Entry.Definition.Section, it.Entry.Definition.Key, text);
                ConfigSync.TrackImplicitEdit(Id, ask);
                ConfigSync.SendEdit(this, ask);
            }
            else
                Log.Info(Id + ": " + it.Entry.Definition + " is set by the server; local change undone.");
            // In both branches the entry goes back to the host's value; an accepted admin edit
            // arrives later through the host.
            bool saveOnConfigSet = File.SaveOnConfigSet;
            ConfigSync.Applying = true;
            File.SaveOnConfigSet = false;
            try { it.Entry.BoxedValue = TomlTypeConverter.ConvertToValue(it.ServerValue, it.Entry.SettingType); }
            finally { File.SaveOnConfigSet = saveOnConfigSet; ConfigSync.Applying = false; }
        }

        // True once the host's values for this mod have been applied.
        internal bool HasServerValues { get { return _hasServerValues; } }

        // What to write back for an entry; an entry that is not ours keeps the
        // text in force.
        internal string TextToSave(ConfigEntryBase entry, string inForce)
        {
            // A different entry object under the same definition is treated as not ours.
            Item it;
            if (!_items.TryGetValue(entry.Definition, out it) || !ReferenceEquals(it.Entry, entry)) return inForce;
            string local = it.HasLocal
                ? TomlTypeConverter.ConvertToString(it.LocalValue, entry.SettingType) : null;
            // ConfigSaveRules decides between the text in force and the player's own value.
            return ConfigSaveRules.TextToSave(inForce, _hasServerValues, it.HasLocal, local);
        }

        // Leaving a server: the client gets back what the player set for
        // themselves.
        internal void RestoreLocal()
        {
            // Nothing was captured without host values, so there is nothing to restore.
            if (!_hasServerValues) return;
            bool saveOnConfigSet = File.SaveOnConfigSet;
            ConfigSync.Applying = true;
            File.SaveOnConfigSet = false;
            try
            {
                foreach (Item it in _items.Values)
                {
                    // The player's value comes back, ReadOnly tags are reset, and the item is
                    // cleared so the next ApplyServer captures afresh.
                    if (it.HasLocal) it.Entry.BoxedValue = it.LocalValue;
                    SetReadOnly(it, false);
                    it.HasLocal = false;
                    it.LocalValue = null;
                    it.ServerValue = null;
                }
            }
            finally { File.SaveOnConfigSet = saveOnConfigSet; ConfigSync.Applying = false; }
            // Synced values are restored outside the Applying window, after all entries.
            foreach (SyncedValueBase v in _values.Values) v.RestoreLocal();
            _hasServerValues = false;
            _serverLocked = false;
        }

        /// <summary>
        /// Forcing is done once per item; releasing puts back each member's recorded value.
        /// </summary>
        private static void SetReadOnly(Item it, bool readOnly)
        {
            if (readOnly)
            {
                if (it.ReadOnlyFlags != null) return;       // already set
                it.ReadOnlyFlags = new List<KeyValuePair<object, MemberInfo>>();
                it.ReadOnlyOriginal = new List<object>();
                object[] tags = it.Entry.Description != null ? it.Entry.Description.Tags : null;
                // With no tags the lists stay empty but non-null, so further calls to force are
                // no-ops until released.
                if (tags == null) return;
                foreach (object t in tags)
                {
                    if (t == null) continue;
                    Type tt = t.GetType();
                    // A field named ReadOnly is preferred over a property of that name.
                    MemberInfo m = (MemberInfo)tt.GetField("ReadOnly") ?? tt.GetProperty("ReadOnly");
                    if (m == null) continue;
                    Type mt = m is FieldInfo ? ((FieldInfo)m).FieldType : ((PropertyInfo)m).PropertyType;
                    // Only bool or bool? members are touched.
                    if (mt != typeof(bool) && mt != typeof(bool?)) continue;
                    it.ReadOnlyFlags.Add(new KeyValuePair<object, MemberInfo>(t, m));
                    // The original is read before the member is set to true.
                    it.ReadOnlyOriginal.Add(Get(t, m));
                    Set(t, m, true);
                }
            }
            else
            {
                if (it.ReadOnlyFlags == null) return;
                for (int i = 0; i < it.ReadOnlyFlags.Count; i++)
                    Set(it.ReadOnlyFlags[i].Key, it.ReadOnlyFlags[i].Value, it.ReadOnlyOriginal[i]);
                it.ReadOnlyFlags = null;
                it.ReadOnlyOriginal = null;
            }
        }

        private static object Get(object o, MemberInfo m)
        {
            return m is FieldInfo ? ((FieldInfo)m).GetValue(o) : ((PropertyInfo)m).GetValue(o, null);
        }

        /// <summary>
        /// A property without a setter is skipped; a failed set is only logged at debug level.
        /// </summary>
        private static void Set(object o, MemberInfo m, object v)
        {
            try
            {
                if (m is FieldInfo) ((FieldInfo)m).SetValue(o, v);
                else if (((PropertyInfo)m).CanWrite) ((PropertyInfo)m).SetValue(o, v, null);
            }
            catch (Exception e) { Log.Debug("Could not set ReadOnly on a config tag: " + e.Message); }
        }
    }

    /// <summary>
    /// Non-generic base so ModConfig can keep values of any T in one dictionary.
    /// </summary>
    public abstract class SyncedValueBase
    {
        internal readonly ModConfig Owner;
        public readonly string Name;
        internal SyncedValueBase(ModConfig owner, string name) { Owner = owner; Name = name; }
        public abstract Type ValueType { get; }
        internal abstract string Serialize();
        internal abstract bool TryParse(string text, out object value);
        internal abstract void ApplyServer(object value);
        internal abstract void RestoreLocal();
        internal abstract bool HasServerValue { get; }
    }

    // A value the mod owns and the host is authoritative over. It reaches the
    // client in the same file sync as the BepInEx settings. Reading it on a
    // client before the first sync returns the declared default.
    public sealed class SyncedValue<T> : SyncedValueBase
    {
        /// <summary>
        /// The mod's own value, which starts as the declared default.
        /// </summary>
        private T _local;
        /// <summary>
        /// The host's value, meaningful only while _hasServer is true.
        /// </summary>
        private T _server;
        private bool _hasServer;

        internal SyncedValue(ModConfig owner, string name, T defaultValue) : base(owner, name) { _local = defaultValue; }

        public override Type ValueType { get { return typeof(T); } }

        public bool UsingServerValue { get { return _hasServer; } }

        public T Value
        {
            // The host's value wins while held.
            get { return _hasServer ? _server : _local; }
            set
            {
                // While the host's value is held, a write is dropped with a warning.
                if (_hasServer)
                {
                    // Warned once per value.
                    Log.WarnOnce("svset:" + Owner.Id + ":" + Name,
                        Owner.Id + ": synced value '" + Name + "' is set by the server; a client cannot change it.");
                    return;
                }
                // Setting the current local value again raises nothing and does not mark the
                // config dirty.
                if (Equals(_local, value)) return;
                _local = value;
                Owner.ValueChanged();
                SafeEvents.Invoke(Changed, value, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
            }
        }

        // Fires with the value in force whenever it becomes a different one —
        // the declared-default → server transition included.
        public event Action<T> Changed;

        /// <summary>
        /// Serialises the value in force, so a client holding a host value sends that one.
        /// </summary>
        internal override string Serialize() { return TomlTypeConverter.ConvertToString(Value, typeof(T)); }

        /// <summary>
        /// Conversion errors are caught and reported as false; ApplyServer uses this to reject the
        /// whole snapshot.
        /// </summary>
        internal override bool TryParse(string text, out object value)
        {
            try { value = TomlTypeConverter.ConvertToValue(text, typeof(T)); return true; }
            catch (Exception) { value = null; return false; }
        }

        internal override void ApplyServer(object value)
        {
            // The object comes from TryParse of this same T.
            var v = (T)value;
            // The new host value is compared with whatever was in force; for example, local 5 and
            // a first host value 5 raise no event.
            bool changed = _hasServer ? !Equals(_server, v) : !Equals(_local, v);
            _server = v;
            _hasServer = true;
            if (changed) SafeEvents.Invoke(Changed, v, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
        }

        internal override bool HasServerValue { get { return _hasServer; } }

        internal override void RestoreLocal()
        {
            if (!_hasServer) return;
            // Restoring raises Changed with the local value only when it differs from the host's.
            bool changed = !Equals(_server, _local);
            _hasServer = false;
            // The held host value is cleared so it no longer lingers after the session.
            _server = default(T);
            if (changed) SafeEvents.Invoke(Changed, _local, "SyncedValue.Changed(" + Owner.Id + "/" + Name + ")");
        }
    }
}
