/*
 * Builds the admin diagnostic report as text. Describe fills a ReportDocument with fixed sections
 * and then any sections mods registered, Clean replaces player names, the world name, install
 * paths and the user name, and the result goes through Cap. Create drives the whole flow: it
 * optionally asks the server for its part through AdminQueries, then Finish writes the file,
 * copies it to the clipboard and hands text and status to the caller. The Sections list is shared
 * under a lock by AddSection, RemoveSection and Describe. Each part and each source of names runs
 * in its own try, so one failure changes a line instead of losing the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Obladex.Admin;
using Obladex.Compat;
using Obladex.Net;
using Obladex.Pure;
using Obladex.Shared;
using Obladex.Sync;
using UnityEngine;

namespace Obladex.Core
{
    /// <summary>
    /// Admin reports: gather the facts from the local session, the peers and the
    /// server, scrub personal details, and produce one stable text another admin
    /// can paste and analyse.
    ///
    /// The network stack can describe its own internals without depending on Admin
    /// or Sync, so those modules offer their sections through AddSection instead.
    /// </summary>
    public static class ObladexReport
    {
        /// <summary>
        /// Version of the report format itself, not of the mod. Bump it when the
        /// layout changes shape so the responder can refuse a report it cannot parse.
        /// </summary>
        internal const int Format = 1;

        /// <summary>
        /// Adds a section to every report from now on, in registration order. A
        /// provider that throws, or returns null, is replaced by a note rather than
        /// losing the report.
        /// </summary>
        public static void AddSection(string name, Func<string> provider)
        {
            // Both arguments are checked up front, so a bad registration fails at its caller and
            // not later while a report is being built.
            if (string.IsNullOrEmpty(name)) { throw new ArgumentException("name is empty"); }
            if (provider == null) { throw new ArgumentNullException("provider"); }
            lock (Sections)
            {
                // Names are matched ordinally, and the list's order is the order the sections
                // appear in the report.
                foreach (ModSection s in Sections)
                {
                    if (string.Equals(s.Name, name, StringComparison.Ordinal))
                    {
                        s.Provider = provider; // re-registering replaces; order stays put
                        return;
                    }
                }
                Sections.Add(new ModSection { Name = name, Provider = provider });
            }
        }

        /// <summary>Removes a section.</summary>
        public static void RemoveSection(string name)
        {
            lock (Sections)
            {
                // Removing a name that was never added does nothing.
                Sections.RemoveAll(delegate(ModSection s)
                {
                    return string.Equals(s.Name, name, StringComparison.Ordinal);
                });
            }
        }

        /// <summary>Everything visible from this session, already scrubbed.</summary>
        public static string Build()
        {
            var d = new ReportDocument();
            // True includes the mod-registered sections, which the server part leaves out.
            Describe(d, true);
            // Scrubbing runs on the full text before Cap is applied.
            return ReportDocument.Cap(Clean(d.ToText()));
        }

        /// <summary>This session's part only: the section a client asks the server for.</summary>
        internal static string BuildServerPart()
        {
            var d = new ReportDocument();
            Describe(d, false);
            return ReportDocument.Cap(Clean(d.ToText()));
        }

        /// <summary>
        /// Writes the report under BepInEx/Obladex/reports and returns the path,
        /// relative to the game folder. File names carry seconds and gain a numeric
        /// suffix on a collision, so clicking Create twice cannot overwrite anything.
        /// </summary>
        public static string Write(string text)
        {
            // The nested Combine calls build BepInEx/Obladex/reports under the BepInEx root.
            // CreateDirectory does nothing when the folder already exists.
            string folder = Path.Combine(Path.Combine(Paths.BepInExRootPath, "Obladex"), "reports");
            Directory.CreateDirectory(folder);
            // The callback tells Unique which names are already taken in this folder.
            string file = ReportFiles.Unique(ReportFiles.FileName(DateTime.UtcNow),
                delegate(string n) { return File.Exists(Path.Combine(folder, n)); });
            // Written as UTF-8 without a byte order mark. A null text gives an empty file.
            File.WriteAllText(Path.Combine(folder, file), text ?? "", new UTF8Encoding(false));

            // Tidy: keep only the newest ones, so repeated reports cannot fill the
            // disk. KeepReports is the bound.
            try
            {
                var names = new List<string>();
                // Only files matching the report name pattern are counted, so other files in the
                // folder are never deleted.
                foreach (string f in Directory.GetFiles(folder, "obladex-report-*.txt"))
                {
                    names.Add(Path.GetFileName(f));
                }
                foreach (string gone in ReportFiles.ToDelete(names, Obladex.UI.AdminPanel.KeepReports))
                {
                    // A file that cannot be deleted is logged and skipped, and the rest are still
                    // tidied. The outer catch covers listing errors, and neither case affects the
                    // report already written.
                    try { File.Delete(Path.Combine(folder, gone)); }
                    catch (Exception e) { Log.Warn("Could not delete the old report " + gone + ": " + e.Message); }
                }
            }
            catch (Exception e) { Log.Warn("Could not tidy the report folder: " + e.Message); }

            // The returned path is built from fixed text and not from the real folder, so the
            // status line carries no install path.
            return "BepInEx/Obladex/reports/" + file;
        }

        public static bool CopyToClipboard(string text)
        {
            // A headless server has no clipboard, so the copy is not attempted.
            if (Session.IsHeadless) { return false; }
            try
            {
                GUIUtility.systemCopyBuffer = text ?? "";
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Could not copy to the clipboard: " + e.Message);
                return false;
            }
        }

        internal static void Create(bool includeServer, Action<string> progress, Action<string, string> done)
        {
            string local = Build();
            // On a server, or when the server cannot be queried, the report holds only the local
            // part and gets no server heading at all.
            if (includeServer && !Session.IsServer && AdminQueries.CanQueryServer)
            {
                if (progress != null) { progress("Asking the server for its part..."); }
                // The local part is built before the request, so it describes the moment Create
                // was called. On success the server text follows a Server heading; on refusal the
                // reason is written into the heading itself.
                AdminQueries.RequestServerReport(
                    delegate(string server) { Finish(local + "\n== Server ==\n" + server, done); },
                    delegate(string reason) { Finish(local + "\n== Server: " + reason + " ==\n", done); });
                // Returning here keeps Finish from running twice, since the callbacks call it
                // later.
                return;
            }
            Finish(local, done);
        }

        private static void Finish(string text, Action<string, string> done)
        {
            string status;
            try
            {
                string path = Write(text);
                bool copied = CopyToClipboard(text);
                // Rounds up to whole kilobytes: 1025 bytes gives (1025 + 1023) / 1024 = 2, and an
                // empty text gives 0.
                long kb = (System.Text.Encoding.UTF8.GetByteCount(text) + 1023) / 1024;
                status = "Report written: " + path + " (" + kb + " KB)" + (copied ? "; copied to the clipboard." : ".");
            }
            catch (Exception e)
            {
                Log.Error("Writing the report failed: " + e);
                status = "Writing the report failed: " + e.Message;
            }
            // done runs even when writing failed, with the failure as its status. An exception
            // from it is logged and does not reach whoever called Finish.
            try { done(text, status); } catch (Exception e) { Log.Error("Report callback failed: " + e); }
        }

        /// <summary>
        /// Appends the sections in a fixed order, which is what makes reports from
        /// different admins comparable. A part that fails is stated rather than
        /// skipped, so an empty section is distinguishable from a broken one.
        /// </summary>
        private static void Describe(ReportDocument d, bool withModSections)
        {
            Step(d, "Header", Header);
            Step(d, "Session", SessionPart);
            Step(d, "Mods", ModsPart);
            Step(d, "Patch modules", delegate(ReportDocument x) { x.Line(Patches.Report()); });
            Step(d, "Config sync", ConfigSync.DescribeForReport);
            Step(d, "Net", NetPart);
            Step(d, "Ownership", OwnershipPart);
            Step(d, "Recent warnings", delegate(ReportDocument x)
            {
                System.Collections.Generic.List<string> recent = Log.Recent;
                // An empty list is written as "(none)", so it reads differently from a failed
                // part.
                if (recent.Count == 0) { x.Line("(none)"); }
                foreach (string line in recent) { x.Line(line); }
            });
            // The server part ends here, after the built-in parts.
            if (!withModSections) { return; }

            List<ModSection> copy;
            // Providers run on a copy taken under the lock. The lock is not held while mod code
            // runs, and a provider that adds or removes sections does not disturb this loop.
            lock (Sections) { copy = new List<ModSection>(Sections); }
            foreach (ModSection section in copy)
            {
                d.Section(section.Name);
                // A null result writes an empty line. A provider that throws leaves a note naming
                // the exception type and message.
                try { d.Line(section.Provider() ?? ""); }
                catch (Exception e) { d.Line("(this section failed: " + e.GetType().Name + ": " + e.Message + ")"); }
            }
        }

        private static void Step(ReportDocument d, string name, Action<ReportDocument> part)
        {
            // The heading is written before the part runs, so a failed part still shows its
            // section name followed by the failure note.
            d.Section(name);
            try { part(d); } catch (Exception e)
            {
                d.Line("(this part failed: " + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        private static void Header(ReportDocument d)
        {
            d.Line("Report format", Format);
            d.Line("Obladex", ObladexPlugin.Version);
            d.Line("Game", AdminQueries.GameVersionText());
            d.Line("Built for network version (compile time)", 42u);
            // Formatted with the invariant culture so the timestamp reads the same on every
            // locale.
            d.Line("Written (UTC)", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        private static void SessionPart(ReportDocument d)
        {
            d.Line("Kind", Session.Kind);
            d.Line("Admin", Session.LocalIsAdmin ? "yes" : "no");
            d.Line("Headless", Session.IsHeadless ? "yes" : "no");
            if (Session.IsClient)
            {
                SemVer? server = ModCompat.ServerVersion("dalsalix.obladex");
                // The server's version is appended only when it is known.
                d.Line("Server has Obladex", ModCompat.ServerHas("dalsalix.obladex") +
                    (server != null ? " " + server : ""));
            }
            int handshaken = 0;
            // Counts every peer except the local one.
            foreach (NetPeer p in RuneNet.Peers) { if (!p.IsLocal) { handshaken++; } }
            d.Line("Peers connected", handshaken);
            ZNet zn = ZNet.instance;
            // ZNet.instance is null outside a session, and then the player count line is left out.
            if (zn != null) { d.Line("Players", zn.GetNrOfPlayers()); }
        }

        private static void ModsPart(ReportDocument d)
        {
            d.Line("Announced mods", ModCompat.LocalMods.Count);
            foreach (ModInfo m in ModCompat.LocalMods)
            {
                d.Line("  " + m.Guid + " " + m.Name + " " + m.Version + " " + m.Requirement + " " + m.Match);
            }
            List<string> dependents = ModCompat.ObladexDependents();
            d.Line("Uses Obladex, not announced", dependents.Count);
            foreach (string line in dependents) { d.Line("  " + line); }
            List<string> others = ModCompat.OtherPlugins();
            d.Line("Other plugins", others.Count);
            foreach (string line in others) { d.Line("  " + line); }
            JotunnPart(d);

            // The comparison with the server's list is made only on a client, and only once the
            // server's mods are known.
            if (Session.IsClient && ModCompat.IsServerModsKnown)
            {
                List<CompatibilityProblem> problems = Compatibility.Evaluate(ModCompat.ServerMods, ModCompat.LocalMods);
                d.Line("Differences with the server", problems.Count);
                foreach (CompatibilityProblem p in problems) { d.Line("  " + p.Message); }
            }
        }

        private static void JotunnPart(ReportDocument d)
        {
            // Returns early, so the remaining Jotunn lines are skipped when it is not installed.
            if (!JotunnInterop.Loaded) { d.Line("Jotunn", "not installed"); return; }
            d.Line("Jotunn", JotunnInterop.Version +
                " (its mods are announced unchecked; Jotunn enforces their rules)");
            List<JotunnModFacts> others = JotunnInterop.Mods();
            d.Line("Mods built on Jotunn", others.Count);
            // Each Jotunn mod line states whether the server has that mod only when the server's
            // list is known.
            bool hasList = Session.IsClient && ModCompat.IsServerModsKnown;
            foreach (JotunnModFacts j in others)
            {
                d.Line("  " + JotunnRules.ReportLine(j) +
                    (hasList ? ", server: " + ModCompat.ServerHas(j.Guid) : ""));
            }
        }

        private static void NetPart(ReportDocument d)
        {
            float localQuality, remoteQuality; int ping; float outBytesPerSecond, inBytesPerSecond;
            if (AdminQueries.TryGetNetStats(out localQuality, out remoteQuality, out ping, out outBytesPerSecond, out inBytesPerSecond))
            {
                // Byte rates are divided by 1024 for KB/s, so 3072 bytes per second prints as 3.0.
                d.Line("Game net: quality local " + localQuality.ToString("0.00") + ", remote " + remoteQuality.ToString("0.00") +
                    ", ping " + ping + " ms, out " + (outBytesPerSecond / 1024f).ToString("0.0") + " KB/s, in " + (inBytesPerSecond / 1024f).ToString("0.0") + " KB/s");
            }
            else { d.Line("Game net: not available"); }

            int index = 0;
            // Sorting happens on a copy, so the live peer list keeps its order. The local peer is
            // then put first.
            List<NetPeer> peers = new List<NetPeer>(RuneNet.Peers);
            peers.Sort(delegate(NetPeer a, NetPeer b) { return a.ConnectOrder.CompareTo(b.ConnectOrder); });
            if (RuneNet.LocalPeer != null) { peers.Insert(0, RuneNet.LocalPeer); }
            foreach (NetPeer p in peers)
            {
                // Clients are numbered 1, 2 and onward in connect order instead of being named.
                // The local and server peers get no number.
                string who = p.IsLocal ? "local"
                    : (p.IsServer ? "server" : "client " + (++index));
                NetPeerStats s = p.Stats;
                d.Line("  " + who + ": sent " + s.MessagesSent + " msgs / " + s.BytesSent + " B" +
                    ", received " + s.MessagesReceived + " msgs / " + s.BytesReceived + " B" +
                    ", refused " + s.Refused + ", outbox " + s.OutboxBytes + " B" +
                    ", pending " + s.PendingMessages + " msgs / " + s.PendingBytes + " B");
            }
            d.Line("Loopback queue", RuneNet.LoopbackCount + " msgs / " + RuneNet.LoopbackBytes + " B");

            foreach (Channel ch in RuneNet.AllChannels)
            {
                // Only channels with requests still waiting are listed.
                if (ch.PendingCount > 0) { d.Line("  pending requests on " + ch.Name + ": " + ch.PendingCount); }
            }
        }

        private static void OwnershipPart(ReportDocument d)
        {
            d.Line("Ready", SharedObjects.IsReady ? "yes" : "no");
            d.Line("Pending requests", SharedObjects.PendingRequests);
            d.Line("Holds", SharedObjects.HoldCount);
            long[] counts = Obladex.Shared.SharedObjects.ResultCounts;
            // A null array means there is no session, and the report says so.
            if (counts == null) { d.Line("Finished requests: (no session)"); return; }
            var sb = new StringBuilder("Finished requests:");
            for (int i = 0; i < counts.Length; i++)
            {
                // Each index i is written as the name of OwnershipResult value i followed by its
                // count. Entries are separated by commas, with none after the last.
                sb.Append(' ').Append((OwnershipResult)i).Append(' ').Append(counts[i])
                    .Append(i + 1 < counts.Length ? "," : "");
            }
            d.Line(sb.ToString());
        }

        // Player names, the world name, install paths and the user name are
        // replaced by placeholders before the report leaves this session.
        private static string Clean(string text)
        {
            var scrub = new ReportScrubber();
            // Every name source goes into one scrubber, so a single Clean pass replaces them all.
            // Peers are read through SafeName, so a peer whose name throws adds nothing.
            foreach (NetPeer p in RuneNet.Peers) { AddName(scrub, SafeName(p)); }
            // Each source sits in its own silent try. A source that fails only means its names are
            // not collected; the others still are.
            try
            {
                ZNet zn = ZNet.instance;
                if (zn != null)
                {
                    foreach (ZNet.PlayerInfo info in zn.GetPlayerList()) { AddName(scrub, info.m_name); }
                }
            }
            catch (Exception) { }
            try
            {
                Game game = Game.instance;
                if (game != null && game.GetPlayerProfile() != null) { AddName(scrub, game.GetPlayerProfile().GetName()); }
                if (Player.m_localPlayer != null) { AddName(scrub, Player.m_localPlayer.GetPlayerName()); }
            }
            catch (Exception) { }
            try
            {
                World w = ZNet.World;
                if (w != null) { scrub.Add(w.m_name, "<world>"); }
            }
            catch (Exception) { }
            try
            {
                // The BepInEx root becomes BepInEx and the game root becomes <game>.
                AddPath(scrub, Paths.BepInExRootPath, "BepInEx");
                AddPath(scrub, Paths.GameRootPath, "<game>");
            }
            catch (Exception) { }
            try { scrub.Add(Environment.UserName, "<user>"); } catch (Exception) { }

            return scrub.Clean(text);
        }

        /// <summary>
        /// Returns null when reading the name throws.
        /// </summary>
        private static string SafeName(NetPeer p) { try { return p.PlayerName; } catch (Exception) { return null; } }

        private static void AddName(ReportScrubber s, string name) { s.Add(name, "<player>"); }

        private static void AddPath(ReportScrubber s, string path, string placeholder)
        {
            if (string.IsNullOrEmpty(path)) { return; }
            // Trailing separators are trimmed and both slash styles are added. For example,
            // C:\Games\X\ yields C:\Games\X and C:/Games/X, and both spellings are then replaced.
            path = path.TrimEnd('\\', '/');
            s.Add(path, placeholder);
            s.Add(path.Replace('\\', '/'), placeholder);
            s.Add(path.Replace('/', '\\'), placeholder);
        }

        // ---- mod sections -------------------------------------------------

        private static readonly List<ModSection> Sections = new List<ModSection>();

        /// <summary>
        /// One registered section. Provider is mutable so that registering the same name again
        /// swaps it without moving the entry.
        /// </summary>
        private sealed class ModSection
        {
            public string Name;
            public Func<string> Provider;
        }
    }
}
