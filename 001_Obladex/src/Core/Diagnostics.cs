/*
 * Adds the "obladex" console command, which prints session, module, mod, sync and state
 * summaries or writes a support report. Also provides Log, which forwards messages to the BepInEx
 * source and keeps recent warnings and errors for that report.
 */
using System;
using System.IO;
using System.Linq;
using Obladex.Commands;

namespace Obladex.Core;

/// <summary>Obladex's own console command (status, report) and log access.</summary>
internal static class Diagnostics
{
    internal static void Init()
    {
        ModCommands.Add(new CommandDef
        {
            Name = "obladex",
            Description = "Obladex status: session, modules and registered content; \"obladex report [local]\" writes the support report",
            Run = Run,
            Options = () => new System.Collections.Generic.List<string> { "modules", "mods", "state", "report" }
        });
    }

    private static void Run(CommandContext c)
    {
        // The first argument picks a section. Empty prints every section; "modules", "mods" or
        // "state" prints one; any other word prints only the status line.
        string what = c.Arg(0);
        if (what == "report")
        {
            // A second argument of "local" makes Create receive false as its first argument, and
            // anything else passes true. The last callback replies with its second argument only.
            bool full = c.Arg(1) == "local";
            ObladexReport.Create(!full, c.Reply, (text, message) => c.Reply(message));
            return;
        }
        c.Reply("Obladex " + ObladexPlugin.Version + " - session: " + Session.Kind +
                (Session.IsActive ? "" : " (not in a game)") +
                ", admin: " + (Session.LocalIsAdmin ? "yes" : "no"));
        if (what == "" || what == "modules")
            foreach (string line in Patches.Report().Split('\n')) c.Reply(line.TrimEnd());
        if (what == "" || what == "mods")
        {
            c.Reply("Local mods announced: " + Compat.ModCompat.LocalMods.Count);
            foreach (Pure.ModInfo m in Compat.ModCompat.LocalMods) c.Reply("  " + m.Guid + " " + m.Version);
            if (Session.IsClient) c.Reply("Server has Obladex: " + Compat.ModCompat.ServerHas("dalsalix.obladex"));
            c.Reply("Synced mod configs: " + Sync.ConfigSync.Count + ", hotkeys: " + Input.Hotkeys.Count + ", commands: " + ModCommands.Count + ", custom skills: " + Content.CustomSkills.Count);
        }
        if (what == "" || what == "state")
            foreach (string line in State.SyncedState.Describe()) c.Reply(line);
    }
}

/// <summary>
/// Obladex's log: forwards to the BepInEx log source and keeps the recent
/// warnings and errors for the support report. One-time warnings per problem key.
/// </summary>
internal static class Log
{
    // capped ring for the report: a hot path can log a level per frame; this is process-wide state
    private const int RecentCap = 50;

    private static readonly Pure.RecentLines RecentRing = new Pure.RecentLines(RecentCap);
    internal static System.Collections.Generic.List<string> Recent { get { return RecentRing.ToList(); } }

    private static void Remember(string level, string message)
    {
        // A null message is stored as empty. A 700-character first line is kept as its first 500
        // characters followed by "...".
        string line = message ?? "";
        int nl = line.IndexOf('\n');   // a multi-line exception string must not split into many ring entries
        if (nl >= 0) line = line.Substring(0, nl).TrimEnd('\r');
        if (line.Length > 500) line = line.Substring(0, 500) + "...";
        // Entries read "<UTC yyyy-MM-dd HH:mm:ss> Warning: text" and are formatted invariantly, so
        // the report does not depend on locale.
        RecentRing.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + level + ": " + line);
    }

    private static BepInEx.Logging.ManualLogSource _source;

    // Keys already warned about, in memory only. Capacity-capped: a faulty mod can
    // hit WarnOnce with a fresh key every frame; a few thousand one-time
    // warnings change nothing, and clearing at the cap re-warns once (harmless).
    private static readonly System.Collections.Generic.HashSet<string> Once =
        new System.Collections.Generic.HashSet<string>();

    internal static void Init(BepInEx.Logging.ManualLogSource source) { _source = source; }

    /// <summary>
    /// Info and Debug are not remembered; only Warn and Error reach the ring. Until Init sets
    /// _source nothing is forwarded, but Warn and Error are still remembered.
    /// </summary>
    internal static void Info(string message) { if (_source != null) _source.LogInfo(message); }
    internal static void Debug(string message) { if (_source != null) _source.LogDebug(message); }
    internal static void Warn(string message) { Remember("Warning", message); if (_source != null) _source.LogWarning(message); }
    internal static void Error(string message) { Remember("Error", message); if (_source != null) _source.LogError(message); }

    internal static void WarnOnce(string key, string message)
    {
        if (Once.Count > 4096) Once.Clear();
        if (Once.Add(key)) Warn(message);
    }
}
