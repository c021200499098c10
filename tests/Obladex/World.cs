// The program as the example host starts it, once per test run, in a temporary folder.
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class World
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "obladex-tests-" + System.Guid.NewGuid().ToString("N"));
        private static readonly List<string> Shown = new List<string>();
        private static bool _started;

        /// <summary>Starts the host once, with the tests' own mod; what the game shows is kept as "kind: text" lines.</summary>
        public static void Start()
        {
            if (_started) return;
            _started = true;
            GameOutput.Line += (kind, text) => Shown.Add(kind + ": " + text);
            // A user's mod where the README says it goes.
            string plugins = Path.Combine(Folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(System.AppContext.BaseDirectory, "JobsMod.dll"), Path.Combine(plugins, "JobsMod.dll"));
            ExampleHost.Host.Start(Folder, typeof(GuardTestMod));
        }

        /// <summary>Runs a console line as the host does and returns what the game showed.</summary>
        public static string Console(string line)
        {
            Start();
            Shown.Clear();
            ExampleHost.Host.Line(line);
            return string.Join("\n", Shown);
        }

        /// <summary>Runs frames, for work that waits on the next Update.</summary>
        public static void Frames(int count = 3)
        {
            Start();
            for (int i = 0; i < count; i++) ExampleHost.Host.Frame();
        }
    }
}
