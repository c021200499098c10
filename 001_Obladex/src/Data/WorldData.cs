/*
 * Keeps per-mod, per-world key/value text files on the server, one file per mod under
 * obladex_worlds/<world uid>. Data is written when the game starts a world save. Store is the
 * single path the handles use: it returns null while not Available, drops another world's cached
 * stores when the loaded world has changed, and opens this mod's store with Load as the file
 * reader. OnWorldSaveStarted raises Saving first, then writes the stores that Stores.ToSave
 * returns. Session end resets Stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Data;

/// <summary>
/// Per-world key/value storage for server-side mod logic: a small file in the
/// save dir's "obladex_worlds" folder, one file per mod, flushed when the
/// world saves. Server-only by design - clients cannot read world files and
/// the save flush is a server event; a client gets reads back empty and writes
/// dropped with a warning. Not for values clients need: synced state goes
/// through Obladex.State instead, which is what every value needed on a client must use.
/// </summary>
public static class WorldData
{
    /// <summary>
    /// Handles caches one ModWorldData per id, so repeated For calls with the same id return the
    /// same object.
    /// </summary>
    private static readonly WorldStores Stores = new WorldStores();
    private static readonly Dictionary<string, ModWorldData> Handles =
        new Dictionary<string, ModWorldData>(StringComparer.Ordinal);
    private static bool _active;

    public static event Action Saving;

    internal static void Init()
    {
        FieldInfo saveEvent;
        // When Patches.Apply returns false for the WorldSaveStarted field check, _active stays
        // false and nothing is subscribed. Available is then false, so every read and write takes
        // the not-available path.
        if (!(_active = Patches.Apply("WorldData", new List<PatchSpec>(),
            new List<MemberInfoCheck> { MemberInfoCheck.Field(typeof(ZNet), "WorldSaveStarted", out saveEvent) })))
            return;
        ZNet.WorldSaveStarted += OnWorldSaveStarted;
        Session.Ended += () => Stores.Reset();
    }

    /// <summary>True on the server of a loaded world.</summary>
    public static bool Available { get { return _active && Session.IsServer && ZNet.World != null && ZNet.World.m_uid != 0; } }

    /// <summary>A per-mod handle; create once and keep it. Reads empty, writes dropped, while not Available.</summary>
    public static ModWorldData For(string modId)
    {
        if (string.IsNullOrEmpty(modId)) throw new ArgumentException("modId is empty");
        if (StatePersistence.IsReservedWorldDataId(modId)) throw new ArgumentException("World data ids starting with 'obladex.state.' are reserved for synced state (Obladex.State); use your mod GUID.", "modId");
        ModWorldData handle;
        if (!Handles.TryGetValue(modId, out handle)) Handles[modId] = handle = new ModWorldData(modId);
        return handle;
    }

    internal static KvStore Store(string modId)
    {
        if (!Available) return null;
        long uid = ZNet.World.m_uid;
        if (Stores.IsOtherWorld(uid))   // left without a final save: drop the old world's uncommitted data
        {
            // A warning is logged only if the old world still had stores to save. Either way its
            // stores are reset before this world's store is opened.
            if (Stores.ToSave().Count > 0) Log.Warn("World data changed after the last save of world " + Stores.World + " was dropped: the world was switched before it was saved.");
            Stores.Reset();
        }
        return Stores.Open(uid, modId, Load);
    }

    /// <summary>Reads one mod's world data; see <see cref="KvLoadStatus"/>.</summary>
    private static KvLoadStatus Load(string modId, out Dictionary<string, string> data)
    {
        // No file gives Missing, and a throwing existence check or read gives ReadFailed.
        // Undecodable text gives Unreadable when a copy was kept, and ReadFailed when the copy
        // fails. Decoded text gives Loaded with data filled in.
        data = null;
        string path = PathFor(modId);
        string text;
        try
        {
            if (!File.Exists(path)) return KvLoadStatus.Missing;
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception e)
        {
            // The file may exist but be locked or unreadable: an empty store
            // must NOT be allowed to overwrite it at the next save.
            Log.Error("World data " + path + " could not be read (" + e.Message + "); " + modId + " cannot save world data until the next session, so the file is never replaced unseen.");
            return KvLoadStatus.ReadFailed;
        }
        if (!KvCodec.TryRead(text, out data, out string why))
        {
            // Unreadable: keep a copy so the save is not silently destroyed,
            // then start empty (else nothing could ever be saved again).
            string backup = path + ".unreadable";
            // The true argument overwrites an earlier .unreadable copy. If no copy can be made,
            // ReadFailed is returned instead of Unreadable.
            try { File.Copy(path, backup, true); }
            catch (Exception e) { Log.Error("World data " + path + " is unreadable (" + why + ") and no copy could be kept (" + e.Message + "); it will not be replaced."); data = null; return KvLoadStatus.ReadFailed; }
            Log.Error("World data " + path + " is unreadable (" + why + "); kept a copy as " + backup + " and started empty.");
            data = null;
            return KvLoadStatus.Unreadable;
        }
        return KvLoadStatus.Loaded;
    }
    internal static string Folder()
    {
        string save = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
        if (string.IsNullOrEmpty(save)) save = UnityEngine.Application.persistentDataPath;
        // For example, world uid 123 gives <save path>/obladex_worlds/123. persistentDataPath is
        // used when the game returns no save path.
        return Path.Combine(Path.Combine(save, "obladex_worlds"), ZNet.World.m_uid.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each mod id maps to &lt;Folder()&gt;/&lt;FileStem(modId)&gt;.kv, its own file in the current
    /// world's folder.
    /// </summary>
    private static string PathFor(string modId) { return Path.Combine(Folder(), StatePersistence.FileStem(modId) + ".kv"); }
    private static void OnWorldSaveStarted()
    {
        if (!Available) return;
        // Saving runs before ToSave is read, so values that handlers write here are included in
        // this save.
        SafeEvents.Invoke(Saving, "WorldData.Saving");
        if (Stores.IsOtherWorld(ZNet.World.m_uid)) return;   // the world changed under the event; other world's data is not written under this one's name
        foreach (KeyValuePair<string, KvStore> kv in Stores.ToSave())
        {
            // Each store is written in its own try, so one mod's failure is logged and the others
            // are still written.
            try { WriteTo(PathFor(kv.Key), kv.Value); }
            catch (Exception e) { Log.Error("World data of " + kv.Key + " could not be saved: " + e.Message); }
        }
    }

    /// <summary>
    /// Writes to a temp file first, which then replaces the old one, so a
    /// crash mid-write leaves the previous file in place.
    /// </summary>
    private static void WriteTo(string path, KvStore store)
    {
        // Creates the world folder on first save; UTF8Encoding(false) writes no byte-order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, KvCodec.Write(store.Data), new UTF8Encoding(false));
        // Replace swaps the finished temp file over the existing one; with no existing file, Move
        // puts it in place.
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
        // Reached only after the file is in place, so any throw above leaves Dirty set.
        store.Dirty = false;
    }
}

/// <summary>A per-mod world-data view; keys land in that mod's file, prefix-free.</summary>
public sealed class ModWorldData
{
    public readonly string ModId;
    internal ModWorldData(string modId) { ModId = modId; }

    /// <summary>True while values will actually be kept (an active world).</summary>
    public bool Available { get { return WorldData.Available; } }

    public string Get(string key, string fallback = null)
    {
        // The store is resolved on every call, so a handle kept across sessions reads the current
        // world's data or gets the fallback.
        KvStore store = WorldData.Store(ModId);
        string value;
        return store == null || key == null || !store.Data.TryGetValue(key, out value) ? fallback : value;
    }

    public int GetInt(string key, int fallback)
    {
        int value;
        return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    public float GetFloat(string key, float fallback)
    {
        float value;
        return float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    /// <summary>Stores the value (null removes it); dropped (with a warning) while not Available.</summary>
    public bool Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("key is empty");
        KvStore store = WorldData.Store(ModId);
        // Not-available and blocked writes each warn once per mod, then just return false on later
        // calls.
        if (store == null) { Log.WarnOnce("wd-none:" + ModId, ModId + " wrote world data where there is none (only the server keeps world data, once a world is loaded)."); return false; }
        if (store.WriteBlocked) { Log.WarnOnce("wd-blocked:" + ModId, ModId + ": world data was not readable this session; the change is not kept."); return false; }
        string old;
        bool had = store.Data.TryGetValue(key, out old);
        if (value == null)
        {
            if (had) { store.Data.Remove(key); store.Dirty = true; }
            return true;
        }
        // Setting "k" to "5" when it already holds "5" returns true without setting Dirty.
        // Removing an absent key likewise returns true without setting it.
        if (had && old == value) return true;   // unchanged must not dirty
        store.Data[key] = value;
        store.Dirty = true;
        return true;
    }

    public bool Set(string key, int value) { return Set(key, value.ToString(CultureInfo.InvariantCulture)); }
    public bool Set(string key, float value) { return Set(key, value.ToString("R", CultureInfo.InvariantCulture)); }

    public bool Remove(string key)
    {
        // Through Set so the availability checks apply (a modder who writes all day has to see that it is dropped once the world closes)
        return Set(key, null);
    }

    public List<string> Keys
    {
        get
        {
            KvStore store = WorldData.Store(ModId);
            // A copy of the keys, so the caller may set or remove values while walking the list.
            return store != null ? new List<string>(store.Data.Keys) : new List<string>();
        }
    }
}
