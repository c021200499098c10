/*
 * Adds map pins only once the map can take them. Readiness comes from a flag that the LoadMapData
 * patch sets and the OnDestroy patch clears, with the map's private m_hasGenerated field read in
 * between. Pins given a custom icon are tracked in Owned until they are removed or the map loads
 * or is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obladex.Core;
using Splatform;
using UnityEngine;

namespace Obladex.Map
{
    /// <summary>
    /// Map pins that wait for the map: <c>Minimap</c> does not exist until the
    /// world is loaded, so a pin added before then is refused with a warning,
    /// and <see cref="MapReady"/> says when pins can be added.
    /// </summary>
    public static class MapPins
    {
        private static FieldInfo _hasGenerated;
        private static bool _active;
        private static bool _loaded;

        internal static void Init()
        {
            // _active holds whether Patches.Apply succeeded; when it is false, IsReady stays false
            // and Add always returns null.
            _active = Patches.Apply("Map", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Minimap), "LoadMapData", null, PatchKind.Postfix, typeof(MapPins), "LoadMapDataPostfix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Minimap), "OnDestroy", null, PatchKind.Postfix, typeof(MapPins), "MinimapDestroyPostfix", HarmonyLib.Priority.Normal)
            }, new List<MemberInfoCheck> { MemberInfoCheck.Field(typeof(Minimap), "m_hasGenerated", out _hasGenerated) });
        }

        public static bool IsReady
        {
            get
            {
                Minimap map = Minimap.instance;
                if (!_active || map == null) return false;
                // Before the load patch has run, the private m_hasGenerated flag decides; a failed
                // read counts as not ready.
                if (_loaded) return true;
                try { return (bool)_hasGenerated.GetValue(map); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Fired each time the map has loaded its data; add pins here.</summary>
        public static event Action MapReady;

        /// <summary>
        /// Add a pin. Returns null when the map is not ready yet.
        /// </summary>
        public static Minimap.PinData Add(Vector3 position, string name, Sprite icon = null, Minimap.PinType type = Minimap.PinType.Icon3, bool save = false)
        {
            if (!IsReady)
            {
                Log.WarnOnce("pin-early", "A map pin was added before the map loaded; add pins in MapPins.MapReady.");
                return null;
            }
            // save: true writes the pin with the map; false keeps it for this session only.
            Minimap.PinData pin = Minimap.instance.AddPin(position, type, name ?? "", save, false, 0, default(PlatformUserID));
            // Only pins with a custom icon are tracked in Owned; a null name was turned into an
            // empty string above.
            if (pin != null && icon != null)
            {
                pin.m_icon = icon;
                Owned.Add(new System.Collections.Generic.KeyValuePair<Minimap.PinData, UnityEngine.Sprite>(pin, icon));
            }
            return pin;
        }

        /// <summary>Remove a pin from the map.</summary>
        public static void Remove(Minimap.PinData pin)
        {
            if (pin == null) return;
            // Walks backward so that RemoveAt skips no entries, and matches by reference only.
            for (int i = Owned.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Owned[i].Key, pin)) Owned.RemoveAt(i);
            // Without a map, only the tracking entry is dropped.
            if (Minimap.instance != null) Minimap.instance.RemovePin(pin);
        }

        private static void LoadMapDataPostfix()
        {
            // The map has loaded its data: pins can be added from here on.
            Owned.Clear();
            // The flag is set before MapReady fires, so handlers that call Add are accepted.
            _loaded = true;
            SafeEvents.Invoke(MapReady, "MapPins.MapReady");
        }

        private static void MinimapDestroyPostfix()
        {
            Owned.Clear();
            // With the flag cleared, IsReady falls back to reading m_hasGenerated for the next
            // map.
            _loaded = false;
        }

        private static readonly List<KeyValuePair<Minimap.PinData, Sprite>> Owned = new List<KeyValuePair<Minimap.PinData, Sprite>>();
    }

}
