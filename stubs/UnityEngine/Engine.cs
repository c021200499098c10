/*
 * Stand-in for the Unity engine (a host program, not rebuilt): input, time, application, logging,
 * clipboard, resources and graphics assets, with only the members the project calls. Input reads
 * a key state the host (or a test) sets with Input.Press/Release; Time follows the wall clock and
 * moves on once per PlayerLoop.Frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        /// <summary>The host presses a key: held from now, and "down" until the end of the next frame.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }

        /// <summary>The host lets a key go: "up" until the end of the next frame.</summary>
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        internal static void EndFrame() { Down.Clear(); Up.Clear(); }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _last;

        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            double now = Clock.Elapsed.TotalSeconds;
            deltaTime = (float)(now - _last);
            _last = now;
            time = (float)now;
            frameCount++;
        }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static string version { get; set; } = "1.0.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>Where the game keeps its saves; the host may point it elsewhere.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "game-data");
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.Error.WriteLine("[" + type + "] " + text);
            Application.Raise(text, type);
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard: a stored string.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Resources
    {
        /// <summary>Live objects of the type, including inactive ones.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.All<T>(true).ToArray();
    }

    /// <summary>A loaded asset bundle: its name and the paths of its assets. Nothing here loads one.</summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly List<string> _assetNames = new List<string>();

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.FindAll(b => b != null);

        public string[] GetAllAssetNames() => _assetNames.ToArray();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    /// <summary>A blank sprite: its name, texture and rectangle.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Material : Object { }

    public class Camera : Behaviour { }

    public enum CursorLockMode { None, Locked, Confined }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}
