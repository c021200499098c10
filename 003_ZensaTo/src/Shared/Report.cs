/*
 * Gathers a problem report. Write holds a lock while it builds the text, saves it as a timestamped
 * file under BepInEx/ZensaTo and prunes older reports. Build puts together
 * obladex.log, activity.txt, optional mod-check lines, a listing of DLLs under patchers and
 * plugins, and up to 60 warning, error or fatal lines from the end of LogOutput.log. The whole
 * text then passes through Private. ReadShared returns null when a file is missing or cannot be
 * read, and each section prints a placeholder instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZensaTo.Shared {
    /// <summary>
    /// What a player is asked for when something goes wrong: one plain text file in
    /// BepInEx/ZensaTo, containing what the other parts already wrote.
    ///
    /// <para>The parts write their own files; this class reads them, opened for sharing so a
    /// file another writer still holds open can be read, and puts them in one file.</para>
    /// </summary>
    internal static class Report {
        /// <summary>
        /// The number of report files kept, counting the one just written.
        /// </summary>
        public const int Kept = 10;

        /// <summary>
        /// How much of the end of the BepInEx log is read. Large enough to hold a start where the
        /// game itself writes many warnings, so a later fatal line is still in the capture.
        /// </summary>
        public const long MaxLogBytes = 4L * 1024 * 1024;

        /// <summary>
        /// Serialises Write, so building, saving and pruning from two threads do not interleave.
        /// </summary>
        static readonly object Gate = new object();

        public static string Write(string bepinex, DateTime session, IList<string> modCheck) {
            lock (Gate) {
                string here = Path.Combine(bepinex, "ZensaTo");
                Directory.CreateDirectory(here);
                // The name comes from the session time as report-yyyyMMdd-HHmmss.txt. A second
                // Write in the same session overwrites the same file.
                string path = Path.Combine(here, "report-" + session.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(path, Build(bepinex, modCheck), new UTF8Encoding(false));
                // The fixed-width digit names make ordinal descending order newest first. Skip(10)
                // leaves the ten newest for deletion to pass over.
                foreach (string old in Directory.GetFiles(here, "report-*.txt").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Kept)) {
                    try { File.Delete(old); } catch (Exception) { /* an open file in this folder is no reason to fail */ }
                }
                return path;
            }
        }

        public static string Build(string bepinex, IList<string> modCheck) {
            var text = new StringBuilder();
            text.AppendLine("ZensaTo 1.6.0 report - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            text.AppendLine();

            text.AppendLine("== obladex.log ==");
            text.AppendLine(ReadShared(Path.Combine(bepinex, "obladex.log")) ?? "(none)");

            text.AppendLine("== What mods are doing (activity.txt) ==");
            text.AppendLine(ReadShared(Path.Combine(Path.Combine(bepinex, "ZensaTo"), "activity.txt"))
                            ?? "(not written yet: the game has not reached the main menu, or the activity view is off)");

            if (modCheck != null) {
                text.AppendLine("== Mod check against this game version ==");
                foreach (string line in modCheck) text.AppendLine(line);
                text.AppendLine();
            }

            text.AppendLine("== Installed files ==");
            foreach (string folder in new[] { "patchers", "plugins" }) {
                string dir = Path.Combine(bepinex, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                    string version = "";
                    // The version stays blank when the file has no version resource or it cannot
                    // be read.
                    try { version = FileVersionInfo.GetVersionInfo(file).FileVersion ?? ""; } catch (Exception) { /* no version resource */ }
                    // The path is shown relative to its folder with forward slashes, so
                    // plugins\Foo\Bar.dll is listed as "plugins/Foo/Bar.dll".
                    text.AppendLine("  " + folder + "/" + file.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/')
                                    + "  " + new FileInfo(file).Length + " bytes  " + version);
                }
            }
            text.AppendLine();

            text.AppendLine("== Last warnings and errors in the BepInEx log ==");
            string tail = ReadShared(Path.Combine(bepinex, "LogOutput.log"), MaxLogBytes);
            if (tail == null) {
                text.AppendLine("(no LogOutput.log)");
            } else {
                // Only lines that begin with one of these bracketed levels are kept. Lines that
                // continue a message, such as stack traces, are not.
                var marks = tail.Split('\n').Select(l => l.TrimEnd('\r')).Where(l =>
                    l.StartsWith("[Error", StringComparison.Ordinal) || l.StartsWith("[Fatal", StringComparison.Ordinal)
                    || l.StartsWith("[Warning", StringComparison.Ordinal)).ToList();
                // Keeps the last 60 matches: 100 matches skip the first 40.
                foreach (string l in marks.Skip(Math.Max(0, marks.Count - 60))) text.AppendLine(l);
                if (marks.Count == 0) text.AppendLine("(none)");
            }

            // The scrub runs over the finished text, so every section is covered, the file listing
            // included.
            return Private(text.ToString());
        }

        /// <summary>
        /// With no limit the whole file is read. A missing file or any failure while reading gives
        /// null.
        /// </summary>
        private static string ReadShared(string path, long max = long.MaxValue) {
            try {
                if (!File.Exists(path)) return null;
                // Only the tail is read rather than the whole file with its start discarded:
                // a long start with the game's own warnings can run to tens of MB.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    bool cut = stream.Length > max;
                    // Seeking back max bytes may land in the middle of a line or of a UTF-8
                    // character. Both end up in the first line, which is thrown away below.
                    if (cut) stream.Seek(-max, SeekOrigin.End);
                    using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                        // The partial first line after the seek is skipped, since it is the rest of a
                        // line that began before the tail.
                        if (cut) reader.ReadLine();
                        return reader.ReadToEnd();
                    }
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// A capture leaves the player's machine, and the username and the profile path appear in
        /// the logs by nature; left in, a bug report would carry them.
        /// </summary>
        public static string Private(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            // The profile path is replaced first, in backslash and forward-slash form and ignoring
            // case. A user name inside it is then already gone.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home)) {
                text = Replace(text, home, "%USERPROFILE%");
                text = Replace(text, home.Replace('\\', '/'), "%USERPROFILE%");
            }
            string user = Environment.UserName;
            // The user name is only replaced between two separators and only when it has at least
            // three characters. Names that are part of other words, and very short names, are left
            // alone.
            if (!string.IsNullOrEmpty(user) && user.Length >= 3) {
                text = Replace(text, "\\" + user + "\\", "\\%USERNAME%\\");
                text = Replace(text, "/" + user + "/", "/%USERNAME%/");
            }
            return text;
        }

        /// <summary>
        /// Case-insensitive replace of every occurrence, left to right. Matching resumes after each
        /// replaced occurrence, so inserted text is never searched again. Callers here only pass a
        /// non-empty find.
        /// </summary>
        private static string Replace(string text, string find, string with) {
            int at = 0;
            var sb = new StringBuilder();
            while (true) {
                int found = text.IndexOf(find, at, StringComparison.OrdinalIgnoreCase);
                if (found < 0) { sb.Append(text, at, text.Length - at); return sb.ToString(); }
                sb.Append(text, at, found - at).Append(with);
                at = found + find.Length;
            }
        }
    }
}
