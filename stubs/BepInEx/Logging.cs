/*
 * Stand-in for BepInEx's loader (a host program, not rebuilt): the log sources and listeners, with
 * only the members the project calls. Every event a source created by Logger.CreateLogSource logs
 * is handed to each listener in Logger.Listeners. Unity's log reaches them under the source
 * "Unity Log", and the first listener writes every event to LogOutput.log in the BepInEx folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() { return "[" + Level + ":" + Source.SourceName + "] " + Data; }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) { LogEvent?.Invoke(this, new LogEventArgs(data, level, this)); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        public void Dispose() { LogEvent = null; }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new DiskLogListener() };

        // The loader's own source, for what BepInEx itself reports.
        private static readonly ManualLogSource Internal = CreateLogSource("BepInEx");

        // What the game and the engine log through UnityEngine.Debug.
        static Logger()
        {
            var unity = CreateLogSource("Unity Log");
            Application.logMessageReceived += (text, stack, type) => unity.Log(type == LogType.Log ? LogLevel.Info
                : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += Dispatch;
            return source;
        }

        internal static void Log(LogLevel level, object data) { Internal.Log(level, data); }

        private static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Listeners) { listeners = new List<ILogListener>(Listeners).ToArray(); }
            foreach (var listener in listeners) listener.LogEvent(sender, eventArgs);
        }
    }

    /// <summary>BepInEx's log file: each event as a line of LogOutput.log in the BepInEx folder, started afresh by the first
    /// event a run logs there.</summary>
    internal sealed class DiskLogListener : ILogListener
    {
        private string _path;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (!Directory.Exists(Paths.BepInExRootPath)) return;
            string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            lock (this)
            {
                if (path != _path) File.WriteAllText(path, "");
                _path = path;
                File.AppendAllText(path, eventArgs + Environment.NewLine);
            }
        }

        public void Dispose() { }
    }
}
