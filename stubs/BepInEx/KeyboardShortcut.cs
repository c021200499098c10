/*
 * Stand-in for BepInEx's loader (a host program, not rebuilt): a key combination held in a config
 * entry, with only the members the project calls. Its text form is "Main + Modifier + ...".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers; } }

        internal string Serialize()
        {
            return MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(_modifiers));
        }

        /// <summary>Text that does not name keys gives Empty, with a warning.</summary>
        internal static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = (text ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : Serialize(); }

        public override bool Equals(object obj)
        {
            var other = obj as KeyboardShortcut;
            return other != null && MainKey == other.MainKey && _modifiers.SequenceEqual(other._modifiers);
        }

        public override int GetHashCode() { return _modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k); }
    }
}
