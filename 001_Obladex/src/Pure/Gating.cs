using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    // Calls that need the mod's snapshot wait here until it has been applied (the join gate).
    public sealed class ReadyGate
    {
        private readonly List<Action> _pending = new List<Action>();
        private bool _ready;

        public bool IsReady { get { return _ready; } }
        public int PendingCount { get { return _pending.Count; } }

        public bool TryQueue(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            if (_ready)
            {
                return false;
            }
            _pending.Add(action);
            return true;
        }

        // Opens the gate; the returned actions must be run in order. Returns null if already open.
        public List<Action> MarkReady()
        {
            if (_ready)
            {
                return null;
            }
            _ready = true;
            List<Action> actions = new List<Action>(_pending);
            _pending.Clear();
            return actions;
        }

        // A new session starts with the gate closed again.
        public void SessionStarted() { _ready = false; }

        // Closes the gate; queued actions are dropped (the session they refer to is over).
        public void SessionEnded() { _ready = false; _pending.Clear(); }
    }

    // When anything that reads the vanilla config objects is allowed to run.
    public static class ConfigReadiness
    {
        // A client is ready once its snapshot has been applied, or once this game already counts
        // it as spawned (e.g. the snapshot packet was lost). A client on a server the mod knows to
        // be vanilla may still spawn at once: it has no snapshot coming.
        public static bool ClientReady(bool serverModsKnown, bool serverHasObladex, bool snapshotReceived, bool playerSpawned)
        {
            if (snapshotReceived || playerSpawned) return true;
            return serverModsKnown && !serverHasObladex;
        }
    }

    // Local slash commands: what happens when a new name is exposed to chat.
    public static class CommandAdmissionRules
    {
        public static CommandAdmission Admit(string name, bool takenByMod, bool gameTableReady, Func<string, bool> gameHas)
        {
            if (takenByMod)
            {
                return CommandAdmission.RefusedDuplicate; // the winner is already exposed
            }
            if (!gameTableReady)
            {
                return CommandAdmission.Queued; // judged once, when the game's table is in
            }
            return gameHas != null && gameHas(name) ? CommandAdmission.RefusedGame : CommandAdmission.Accept;
        }
    }

    // One mod's in-memory copy of its world file.
    public sealed class KvStore
    {
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool Dirty;         // changed since the last save
        public bool WriteBlocked; // the file was unreadable: never overwritten
    }

    // The dedicated server runs many worlds in one process; each world's mod data must be its own.
    public sealed class WorldStores
    {
        public delegate KvLoadStatus Loader(string modId, out Dictionary<string, string> data);

        public long World { get { return _world; } }

        // Whether `worldUid` is not the one currently loaded (a different non-zero world).
        public bool IsOtherWorld(long worldUid)
        {
            return _world != 0 && worldUid != _world;
        }

        // The store for `modId` on `worldUid`, loaded through `load` once per loaded world.
        public KvStore Open(long worldUid, string modId, Loader load)
        {
            if (worldUid == 0)
            {
                throw new ArgumentException("No world");
            }
            if (string.IsNullOrEmpty(modId))
            {
                throw new ArgumentException("modId is empty");
            }
            if (load == null)
            {
                throw new ArgumentNullException("load");
            }
            if (_world != worldUid)
            {
                _open.Clear();
                _world = worldUid;
            }

            KvStore store;
            if (_open.TryGetValue(modId, out store))
                return store;

            store = new KvStore();
            Dictionary<string, string> data;
            KvLoadStatus status = load(modId, out data);
            if (status == KvLoadStatus.Loaded && data != null)
                foreach (KeyValuePair<string, string> kv in data)
                    store.Data[kv.Key] = kv.Value;
            if (status == KvLoadStatus.ReadFailed)
                store.WriteBlocked = true;

            _open[modId] = store;
            return store;
        }

        // The stores whose changes are written now: every dirty store except one that was never
        // read (a read failure, so writing would destroy its file).
        public List<KeyValuePair<string, KvStore>> ToSave()
        {
            List<KeyValuePair<string, KvStore>> list = new List<KeyValuePair<string, KvStore>>();
            foreach (KeyValuePair<string, KvStore> kv in _open)
                if (kv.Value.Dirty && !kv.Value.WriteBlocked) list.Add(kv);
            return list;
        }

        // Forgets the loaded world without writing it; the caller writes ToSave() first when it
        // should be kept (the single-world game).
        public void Reset()
        {
            _open.Clear();
            _world = 0;
        }

        private readonly Dictionary<string, KvStore> _open = new Dictionary<string, KvStore>(StringComparer.Ordinal);
        private long _world;
    }

    // A name index built once on a miss: after a build, misses answer false until Invalidate, and
    // an entry that is no longer alive counts as missing.
    public sealed class LookupIndex<T> where T : class
    {
        private readonly Func<IEnumerable<KeyValuePair<string, T>>> _list;
        private readonly Func<T, bool> _alive;
        private Dictionary<string, T> _index;
        private bool _fresh;

        public int Builds { get; private set; }

        public LookupIndex(Func<IEnumerable<KeyValuePair<string, T>>> list, Func<T, bool> alive = null)
        {
            if (list == null) throw new ArgumentNullException("list");
            _list = list;
            _alive = alive ?? delegate(T x) { return x != null; };
        }

        // Forgets every answer; the next lookup builds the dictionary again.
        public void Invalidate() { _fresh = false; }

        // First entry in `list` order whose key is `name`; a rebuild happens at most once per
        // invalidation.
        public bool TryGet(string name, out T value)
        {
            value = null;
            if (string.IsNullOrEmpty(name)) return false;

            if (_index != null && _index.TryGetValue(name, out value) && _alive(value))
                return true;

            if (_fresh)
            {
                value = null;
                return false;
            }
            Build();
            if (_index.TryGetValue(name, out value) && _alive(value))
                return true;
            value = null;
            return false;
        }

        private void Build()
        {
            Dictionary<string, T> index = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, T> kv in _list())
            {
                if (kv.Key == null || kv.Value == null) continue;
                if (!index.ContainsKey(kv.Key)) index[kv.Key] = kv.Value;
            }
            _index = index;
            _fresh = true;
            Builds++;
        }
    }

    // Resource names of translation files have the shape ...Translations.<language>.json.
    public static class TranslationNames
    {
        private const string Marker = ".Translations.";

        // The language part of a translation file's resource name, or null when the name is not one.
        public static string LanguageFromResource(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName)) return null;
            if (!resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;
            int i = resourceName.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string rest = resourceName.Substring(i + Marker.Length);
            int dot = rest.IndexOf('.');
            if (dot <= 0) return null;
            return rest.Substring(0, dot);
        }
    }

    // Messages waiting for the screen: shown in order once it is clear, with centre messages at
    // least CenterSeconds apart. When full, the oldest waiting message is dropped.
    internal sealed class MessagePacer<T>
    {
        private struct Entry
        {
            public MessageSlot Slot;
            public T Item;
        }

        public const float CenterSeconds = 4f;
        public const int MaxWaiting = 16;

        private readonly List<Entry> _waiting = new List<Entry>();
        private float _nextCenterAt = float.NegativeInfinity;

        public int WaitingCount { get { return _waiting.Count; } }

        // False when the oldest waiting message had to make room.
        public bool Add(MessageSlot slot, T item)
        {
            bool kept = true;
            if (_waiting.Count >= MaxWaiting)
            {
                _waiting.RemoveAt(0);
                kept = false;
            }
            _waiting.Add(new Entry { Slot = slot, Item = item });
            return kept;
        }

        public List<KeyValuePair<MessageSlot, T>> Due(float now, bool screenClear)
        {
            List<KeyValuePair<MessageSlot, T>> due = new List<KeyValuePair<MessageSlot, T>>();
            if (!screenClear) return due;

            while (_waiting.Count > 0)
            {
                Entry e = _waiting[0];
                if (e.Slot == MessageSlot.Center)
                {
                    if (now < _nextCenterAt) break;
                    _nextCenterAt = now + CenterSeconds;
                }
                _waiting.RemoveAt(0);
                due.Add(new KeyValuePair<MessageSlot, T>(e.Slot, e.Item));
            }
            return due;
        }

        public void Clear()
        {
            _waiting.Clear();
            _nextCenterAt = float.NegativeInfinity;
        }
    }
}
