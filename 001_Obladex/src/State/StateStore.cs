/*
 * A public handle on one store. Reads go straight to the core's local values. Server writes go
 * through SyncedState.ServerSet, and client writes through SyncedState.Request. Typed per-key
 * handles are created by Value<T> and kept in three dictionaries. RaiseChanged feeds them each
 * change after the store-wide Changed event. WhenReady actions wait in the core's ready gate until
 * MarkReady releases them, followed by the Ready event.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.State
{
    /// <summary>One synced-state store (SyncedState.For): read locally, changed by the server, synced to
    /// every client. Raw-string keys and typed values (StateValue); options (persistence, who may write,
    /// replicate) are fixed when the store is created.</summary>
    public sealed class StateStore
    {
        /// <summary>
        /// Holds the values, revision, byte count and ready gate. SyncedState clears it at every
        /// session change.
        /// </summary>
        internal readonly StateStoreCore Core;
        /// <summary>
        /// The private copy made by For; it is never changed after creation.
        /// </summary>
        internal readonly StoreOptions Options;
        // How the saved values loaded this session, shown by Describe; null until loaded.
        internal string PersistStatus;
        /// <summary>
        /// These three maps use the same ordinal keys and are filled together by Value&lt;T&gt;.
        /// They hold the key's type, its change callback and its handle.
        /// </summary>
        readonly Dictionary<string, Type> _typedTypes = new Dictionary<string, Type>(StringComparer.Ordinal);
        readonly Dictionary<string, Action<StateChange>> _typed = new Dictionary<string, Action<StateChange>>(StringComparer.Ordinal);
        readonly Dictionary<string, object> _typedHandles = new Dictionary<string, object>(StringComparer.Ordinal);

        internal StateStore(string id, StoreOptions options)
        {
            Options = options;
            // Limits of 0 are passed on unchanged and mean the core's built-in limits.
            Core = new StateStoreCore(id, options.MaxEntries, options.MaxBytes);
        }

        public string Id { get { return Core.Id; } }

        /// <summary>
        /// Raised when the store becomes ready: the server's state arrived, or on the server the store exists
        /// with its stored values.
        /// </summary>
        public event Action Ready;

        public bool IsReady { get { return Core.Gate.IsReady; } }

        /// <summary>Runs action when the store is ready (at once if it already is, else at Ready). Once per call.</summary>
        public void WhenReady(Action action)
        {
            if (action == null) { throw new ArgumentNullException("action"); }
            // TryQueue returns false once the store is ready, so the action runs now. An exception
            // from it is caught and reported.
            if (!Core.Gate.TryQueue(action)) { SafeEvents.Invoke(action, "StateStore.WhenReady(" + Id + ")"); }
        }

        /// <summary>False on a local world where nobody else is connected.</summary>
        public bool IsLive { get { return Core.Live; } }

        /// <summary>Schema version of the server's values on a client; 0 until known.</summary>
        public int ServerSchemaVersion { get { return Core.ServerSchema; } }

        /// <summary>The store's revision number.</summary>
        public long Revision { get { return Core.Revision; } }

        public int Count { get { return Core.Count; } }

        public event Action<StateChange> Changed;

        public string Get(string key, string fallback = null) { return Core.Get(key, fallback); }
        public bool Contains(string key) { return Core.Contains(key); }
        /// <summary>
        /// Returns a new sorted list on each call; changes to the list do not touch the store.
        /// </summary>
        public List<string> Keys { get { return Core.SortedKeys(null); } }
        public List<string> KeysWithPrefix(string prefix) { return Core.SortedKeys(prefix ?? ""); }

        /// <summary>
        /// Server only: sets a value and syncs it to everyone.
        /// </summary>
        public StateResult Set(string key, string value)
        {
            return SyncedState.ServerSet(this, key, value, false, null);
        }

        /// <summary>Server only: removes a key and syncs the removal to everyone.</summary>
        public StateResult Remove(string key)
        {
            // A removal is a set to a null value, authorized by the same path as Set.
            return SyncedState.ServerSet(this, key, null, false, null);
        }

        /// <summary>Server only: sets value only if the current value is expected (StateResult.Conflict otherwise).</summary>
        public StateResult CompareAndSet(string key, string expected, string value)
        {
            // Passes checkExpected true, so the server compares the current value with expected
            // before it sets.
            return SyncedState.ServerSet(this, key, value, true, expected);
        }

        /// <summary>
        /// Client request: sends a set to the server, which checks who may write and a store validator and applies or declines.
        /// done receives one StateResult and a reason; every set this way is answered (timeout otherwise).
        /// </summary>
        public void Request(string key, string value, Action<StateResult, string> done = null)
        {
            // Not checked locally for ClientWrites; the server answers through done.
            SyncedState.Request(this, key, value, false, null, done);
        }

        public void RequestRemove(string key, Action<StateResult, string> done = null)
        {
            SyncedState.Request(this, key, null, false, null, done);
        }

        public void RequestCompareAndSet(string key, string expected, string value, Action<StateResult, string> done = null)
        {
            SyncedState.Request(this, key, value, true, expected, done);
        }

        /// <summary>
        /// A typed handle to one key, reading through the server's values: reads return defaultValue until the
        /// store is ready or when absent. T must be storable with BepInEx.Configuration.TomlTypeConverter
        /// (standard types, enums, [Serializable] classes, or a custom converter application-wide),
        /// same rule as a config entry. Repeated calls with the same key return the same instance.
        /// </summary>
        public StateValue<T> Value<T>(string key, T defaultValue)
        {
            // The checks happen before any map is touched, so a refused call registers nothing.
            var problem = StateLimits.KeyProblem(key);
            if (problem != null) { throw new ArgumentException(problem, "key"); }
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException(typeof(T).Name + " cannot be stored; use a type BepInEx config supports");
            }
            Type existingType;
            if (_typedTypes.TryGetValue(key, out existingType))
            {
                // A second call with the same key and type returns the first handle and keeps the
                // first default. For example, Value("n", 5) and then Value("n", 9) both read 5
                // when the key is absent.
                if (existingType != typeof(T)) { throw new InvalidOperationException("Key '" + key + "' of store " + Id + " is already used as " + existingType.Name); }
                return (StateValue<T>)_typedHandles[key];
            }
            var value = new StateValue<T>(this, key, defaultValue);
            _typedTypes[key] = typeof(T);
            _typedHandles[key] = value;
            _typed[key] = value.OnChanged;
            return value;
        }

        internal void RaiseChanged(StateChange change)
        {
            // The store-wide event runs first, then the typed handle for the changed key, if one
            // exists.
            SafeEvents.Invoke(Changed, change, "StateStore.Changed(" + Id + ")");
            Action<StateChange> typed;
            if (_typed.TryGetValue(change.Key, out typed)) { typed(change); }
        }

        internal void MarkReady()
        {
            // Null means the gate was already ready, so the queued actions and Ready do not run a
            // second time.
            var queued = Core.Gate.MarkReady();
            if (queued == null) { return; }
            // Queued WhenReady actions run before Ready is raised. Each one's exception is caught,
            // so the others still run.
            foreach (var action in queued) { SafeEvents.Invoke(action, "StateStore.WhenReady(" + Id + ")"); }
            SafeEvents.Invoke(Ready, "StateStore.Ready(" + Id + ")");
        }
    }

    /// <summary>
    /// A typed view of one key of a shared store: reads through the store's mirror (or the server's
    /// values on the server), changes with Set from the server. T must be a type BepInEx config can
    /// store, the same rule as a config entry.
    /// </summary>
    public sealed class StateValue<T>
    {
        private readonly StateStore _store;
        private readonly T _default;

        internal StateValue(StateStore store, string key, T defaultValue)
        {
            _store = store;
            Key = key;
            _default = defaultValue;
        }

        public string Key { get; private set; }

        /// <summary>
        /// Current value: the stored one, or defaultValue before the store is ready or when the key is
        /// absent. Returned by copy; for a class T, mutating it does not change the store, use Set.
        /// </summary>
        public T Value
        {
            get
            {
                // Null means the key is absent or the store is not ready yet. An unparsable value
                // also falls back to the default, with a one-time warning.
                var text = _store.Get(Key);
                if (text == null) { return _default; }
                T value;
                if (!TryParse(text, out value)) { return _default; }
                return value;
            }
        }

        /// <summary>True when the key holds a value.</summary>
        public bool HasValue { get { return _store.Contains(Key); } }

        /// <summary>Raised with the new value, or the default when the key was removed; a value that
        /// does not parse raises nothing.</summary>
        public event Action<T> Changed;

        /// <summary>Server only: sets the value and syncs it; see StateStore.Set.</summary>
        public StateResult Set(T value)
        {
            // ToText turns a null value into a null string, so Set(null) for a class T removes the
            // key.
            return _store.Set(Key, ToText(value));
        }

        /// <summary>Server only: removes the key.</summary>
        public StateResult Remove()
        {
            return _store.Remove(Key);
        }

        /// <summary>Client request to the server to set the value; see StateStore.Request.</summary>
        public void Request(T value, Action<StateResult, string> done = null)
        {
            _store.Request(Key, ToText(value), done);
        }

        internal void OnChanged(StateChange change)
        {
            T value;
            // A removed key reports the default. A value that fails to parse returns without
            // raising Changed.
            if (change.NewValue == null) { value = _default; }
            else if (!TryParse(change.NewValue, out value)) { return; }
            SafeEvents.Invoke(Changed, value, "StateValue.Changed(" + _store.Id + "/" + Key + ")");
        }

        private static string ToText(T value)
        {
            object boxed = value;
            // Boxing lets a null class or nullable value be detected for any T. Anything else is
            // converted by the same converter that BepInEx config uses.
            return boxed == null ? null : TomlTypeConverter.ConvertToString(boxed, typeof(T));
        }

        private bool TryParse(string text, out T value)
        {
            try
            {
                // Any exception from the converter counts as a failed parse.
                value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
                return true;
            }
            catch (Exception)
            {
                // The warning key combines store and key, so each key's parse warning is logged
                // only once.
                Log.WarnOnce("state-parse:" + _store.Id + "/" + Key, "Store " + _store.Id + ": the value of '" + Key + "' is not a " + typeof(T).Name + "; the default is used.");
                value = _default;
                return false;
            }
        }
    }
}
