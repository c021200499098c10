/*
 * Holds the patcher entry point and its log listener. Initialize runs once per process. It rotates
 * the log and writes a session line. It then snapshots and checks the config files and installs a
 * log listener; a failure in either step is logged as a warning and does not stop the rest. The
 * data handed on lives in AppDomain slots: the config texts, the event queue and a dropped
 * counter. The events slot also marks that a copy has already run. LogTap filters logged events
 * into string triples of kind (E, W, G or L), source and message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using ZensaTo.Shared;

// The preloader - a patcher plugin, so it runs before the game assembly loads.
// It does not patch anything: it checks the config files and starts watching
// the BepInEx log.
namespace ZensaTo.Patcher
{
    public static class PreloaderPatcher
    {
        // No assembly-level patches: TargetDLLs stays empty.
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }
        public static void Patch(Mono.Cecil.AssemblyDefinition assembly) { }

        // Called once by BepInEx before patching.
        public static void Initialize()
        {
            // The slot is set only by InstallLogTap. If an earlier copy failed to install its tap,
            // a second copy still goes ahead.
            if (AppDomain.CurrentDomain.GetData(Names.SlotEvents) != null)
            {
                Log.LogInfo("Another copy of " + Names.DisplayName + " already runs; this copy (" + Names.Version + ") does nothing. Remove the older copy from BepInEx/patchers and BepInEx/plugins.");
                return;
            }
            var timer = Stopwatch.StartNew();
            string logPath = System.IO.Path.Combine(Paths.BepInExRootPath, Names.LogFile);
            // Rotation comes before the writer opens the file, so this session starts on an empty
            // log.
            RsLogWriter.Rotate(logPath);

            // This writer lives only for the duration of Initialize and is closed at the end of
            // the block.
            using (var writer = new RsLogWriter(logPath))
            {
                writer.Write(RsTags.Session, "Game started - " + Names.DisplayName + " " + Names.Version
                    + ", BepInEx " + (typeof(Paths).Assembly.GetName().Version != null
                        ? typeof(Paths).Assembly.GetName().Version.ToString() : string.Empty));
                try { SnapshotConfigs(writer); }
                catch (Exception e) { Log.LogWarning("Config snapshot failed: " + e.Message); }
                try { InstallLogTap(); }
                catch (Exception e) { Log.LogWarning("Error watch not started: " + e.Message); }
                writer.Write(RsTags.Stage, "Loading mods");
            }

            Log.LogInfo("Preloader ready in " + timer.ElapsedMilliseconds + " ms");
        }

        // Called by BepInEx after patching; nothing to do.
        public static void Finish()
        {
        }

        // ================================================================= configs

        static Dictionary<string, string> SnapshotConfigs(RsLogWriter writer)
        {
            var contents = new Dictionary<string, string>(StringComparer.Ordinal);
            // The dictionary is published before scanning, so readers find the slot even when the
            // folder is missing or a scan fails part way.
            AppDomain.CurrentDomain.SetData(Names.SlotCfgSnapshot, contents);

            if (!Directory.Exists(Paths.ConfigPath)) return contents;

            int scanned = 0;
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg", SearchOption.TopDirectoryOnly))
            {
                // The 301st file stops the loop, so at most 300 files are read.
                if (++scanned > 300)
                {
                    Log.LogInfo("More than 300 .cfg files; the rest are not checked");
                    break;
                }
                string name = System.IO.Path.GetFileName(file);
                string text;
                try
                {
                    var info = new FileInfo(file);
                    if (info.Length > 1024 * 1024)
                    {
                        // Integer division rounds down, so a 1.5 MB file is reported as "1 MB".
                        // Such files are not stored in the snapshot.
                        writer.WriteOnce("cfg-huge:" + name, RsTags.Cfg, name + " is " + (info.Length / (1024 * 1024)) + " MB - a settings file this large is unusual and slows loading");
                        continue;
                    }
                    // The StreamReader picks the encoding from a byte-order mark when one is
                    // present.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream, true))
                        text = reader.ReadToEnd();
                }
                catch (Exception e)
                {
                    writer.WriteOnce("cfg-io:" + name, RsTags.Cfg, name + " cannot be opened (" + e.GetType().Name + ") - the mod that owns it may not get its settings");
                    continue;
                }
                // Keyed by the lower-cased full path. The text is stored even when the checks
                // below flag the file.
                contents[file.ToLowerInvariant()] = text;

                // A NUL character means the file is binary or damaged, so it is not parsed.
                if (text.IndexOf('\0') >= 0)
                {
                    writer.WriteOnce("cfg-bin:" + name, RsTags.Cfg, name + " is not a text file (it holds zero bytes) - it may be damaged");
                    continue;
                }
                CfgText parsed = CfgText.Parse(text);
                // Only Unreadable problems are logged here. Parse records at most one per file,
                // and the once-key would also allow only one line per file.
                foreach (CfgProblem p in parsed.Problems)
                    if (p.Kind == CfgProblemKind.Unreadable)
                        writer.WriteOnce("cfg-fatal:" + name, RsTags.Cfg, name + " line " + p.Line + ": " + p.Detail
                            + " - BepInEx cannot read this file, so its mod will not load. Fix the line or delete the file.");
            }
            return contents;
        }

        // ================================================================= log tap

        // Our own listener, added next to BepInEx's. It queues the lines that
        // matter in an AppDomain slot, and counts those dropped when the queue
        // is full.
        static void InstallLogTap()
        {
            var queue = new ConcurrentQueue<string[]>();
            // A one-element array lets the counter be shared through the slot and incremented in
            // place with Interlocked.
            var dropped = new int[1];
            AppDomain.CurrentDomain.SetData(Names.SlotEvents, queue);
            AppDomain.CurrentDomain.SetData(Names.SlotDropped, dropped);
            // Once added, LogTap receives every event passed to BepInEx's listeners from then on.
            Logger.Listeners.Add(new LogTap(queue, dropped));
        }

        static readonly ManualLogSource Log = Logger.CreateLogSource(Names.DisplayName);
    }

    // Keeps Unity's own engine lines that matter, BepInEx's error/fatal lines,
    // its load-decision warnings and its mod-load markers, by LogSource.SourceName.
    internal sealed class LogTap : ILogListener
    {
        readonly ConcurrentQueue<string[]> _queue;
        readonly int[] _dropped;
        public LogTap(ConcurrentQueue<string[]> queue, int[] dropped) { _queue = queue; _dropped = dropped; }

        const int GameLinesCap = 2000;
        // GameLines.Key folds repeats of one cause into one key - one line is
        // then kept per cause for the whole session.
        readonly HashSet<string> _gameLines = new HashSet<string>(StringComparer.Ordinal);

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            try
            {
                LogLevel level = eventArgs.Level;
                // LogLevel is a set of flags, so the test checks for bits rather than equality.
                bool isError = (level & (LogLevel.Error | LogLevel.Fatal)) != 0;
                string source = eventArgs.Source != null ? eventArgs.Source.SourceName : null;

                // Besides errors, only Unity's own text, BepInEx's Message/Info lines
                // (the mod-load markers) and BepInEx's warnings are kept.
                if (!isError)
                {
                    // Only non-error Unity lines go through the marker filter; Unity error lines
                    // fall through and are queued as E.
                    if (source == "Unity Log") { KeepGameLine(eventArgs.Data as string); return; }
                    if (source == "BepInEx" && (level & (LogLevel.Message | LogLevel.Info)) != 0)
                    {
                        KeepLoadLine(eventArgs.Data as string);
                        return;
                    }
                    // Of the remaining non-error events, only BepInEx warnings go on.
                    if ((level & LogLevel.Warning) == 0 || source != "BepInEx") return;
                }

                string message = eventArgs.Data != null ? eventArgs.Data.ToString() : string.Empty;
                // Warnings: only the load decisions.
                if (!isError && !message.StartsWith("Skipping [", StringComparison.Ordinal)
                    && !message.StartsWith("Plugin [", StringComparison.Ordinal)) return;
                if (_queue.Count >= Names.EventQueueCap) { System.Threading.Interlocked.Increment(ref _dropped[0]); return; }
                // The triple is kind (E or W), source name and message text.
                _queue.Enqueue(new[] { isError ? "E" : "W", source ?? string.Empty, message });
            }
            catch (Exception) { }
        }

        void KeepGameLine(string message)
        {
            string key = GameLines.Key(message);
            if (key == null) return;
            lock (_gameLines)
            {
                // Once 2000 keys are stored, new causes are dropped without being counted as
                // dropped; repeats of a known cause are never queued.
                if (_gameLines.Count >= GameLinesCap || !_gameLines.Add(key)) return;
            }
            // The key is already recorded, so a cause that arrives while the queue is full is not
            // queued later either.
            if (_queue.Count >= Names.EventQueueCap) { System.Threading.Interlocked.Increment(ref _dropped[0]); return; }
            _queue.Enqueue(new[] { "G", "Unity Log", key });
        }

        void KeepLoadLine(string message)
        {
            if (message == null || !LoadTimes.IsMarker(message)) return;
            // Load markers are skipped without touching the dropped counter.
            if (_queue.Count >= Names.EventQueueCap) return;
            // "L" carries the raw stopwatch tick and the BepInEx marker line.
            _queue.Enqueue(new[] { "L", Stopwatch.GetTimestamp().ToString(CultureInfo.InvariantCulture), message });
        }

        public void Dispose() { }
    }
}
