/*
 * Builds the texts shown when the server refuses a join, from a list of CompatibilityProblem
 * values and, for the clipboard, per-mod ContentDifference details. ScreenText runs the problems
 * through Ordered, which yields them group by group in GroupOrder and then any whose action is
 * outside it; it writes one ShortLine each up to a cap, then a count of the rest. ClipboardText
 * writes the same groups under headings, one longer line per problem with download links when
 * PackageIds gives them, and under the content group each owner's added and missing entries.
 * RejectText keeps the given order and joins the raw messages. Every method is static and keeps no
 * state between calls.
 */
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    // Turns the server's list of problems into the two texts the join failure screen shows: a short
    // list for the screen and a long list for the clipboard, delivered in the orders the mod agreed
    // on.
    public static class JoinReport
    {
        public const int ScreenLines = 8;
        internal const int RejectTextLines = 12;

        /// <summary>
        /// Sets both the order of lines on screen and the order of clipboard sections.
        /// ClipboardText loops only over this array, so a problem whose action is missing here gets
        /// no clipboard section, while Ordered still puts it last on screen.
        /// </summary>
        private static readonly ProblemAction[] GroupOrder = new ProblemAction[]
        {
            ProblemAction.Install, ProblemAction.ChangeVersion, ProblemAction.Update, ProblemAction.Remove,
            ProblemAction.ServerUpdate, ProblemAction.ContentDiffers, ProblemAction.Other
        };

        public static string ScreenText(IList<CompatibilityProblem> problems, int maxLines = ScreenLines)
        {
            if (problems == null || problems.Count == 0) return "";
            // A cap of zero or less becomes 1, so at least one problem line is shown whenever
            // there are problems.
            if (maxLines < 1) maxLines = 1;

            List<string> lines = new List<string>();
            foreach (CompatibilityProblem p in Ordered(problems))
            {
                // The check comes before the add, so the list holds at most maxLines problem
                // lines, and the "more" line below can make it maxLines + 1. With 11 problems and
                // the default 8, that is 8 lines followed by "...and 3 more.".
                if (lines.Count == maxLines) break;
                lines.Add(ShortLine(p));
            }
            int rest = problems.Count - lines.Count;
            if (rest > 0)
            {
                lines.Add("...and " + rest + " more. Press Copy list for all of them with download links.");
            }
            return string.Join("\n", lines.ToArray());
        }

        public static string ClipboardText(IList<CompatibilityProblem> problems, IList<ContentDifference> content)
        {
            // The public form reports that neither the problem list nor the content names were
            // cut.
            return ClipboardText(problems, content, false, false);
        }

        internal static string ClipboardText(IList<CompatibilityProblem> problems, IList<ContentDifference> content,
            bool problemsTruncated, bool namesTruncated)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Obladex: this server refused the join. What to do, mod by mod:\n");

            // A null problem list is read as empty, so the content-difference pass below still
            // runs.
            IList<CompatibilityProblem> list = problems ?? new List<CompatibilityProblem>();
            // Holds the owners whose details have already been written. Each owner's details then
            // appear once, whether they were matched to a problem or reached in the leftover pass.
            HashSet<string> shown = new HashSet<string>(System.StringComparer.Ordinal);

            foreach (ProblemAction g in GroupOrder)
            {
                bool header = false;
                foreach (CompatibilityProblem p in list)
                {
                    if (p == null || p.Action != g) continue;
                    // The heading is written only when the first matching problem turns up, so a
                    // group with no problems leaves no empty heading.
                    if (!header) { sb.Append('\n').Append(GroupName(g)).Append('\n'); header = true; }

                    sb.Append("- ").Append(ClipboardLine(p));
                    // The Thunderstore link is added only when a Hexium link exists, so a package
                    // id with no Hexium URL gets no links at all.
                    string hexium = PackageIds.HexiumUrl(p.PackageId);
                    if (hexium != null)
                    {
                        sb.Append("  Hexium: ").Append(hexium)
                          .Append("  Thunderstore: ").Append(PackageIds.ThunderstoreUrl(p.PackageId));
                    }
                    sb.Append('\n');

                    if (g == ProblemAction.ContentDiffers && content != null)
                    {
                        foreach (ContentDifference d in content)
                        {
                            if (d == null) continue;
                            // Details attach to a problem only when the difference's Owner equals
                            // the problem's Guid under ordinal comparison.
                            if (!string.Equals(d.Owner, p.Guid, System.StringComparison.Ordinal)) continue;
                            if (!shown.Add(d.Owner)) continue;
                            AppendDetails(sb, d);
                        }
                    }
                }

                // Differences whose owner matched no problem are written here with the server and
                // client entry counts. This pass may open the group's heading itself when no
                // problem had this action.
                if (g == ProblemAction.ContentDiffers && content != null)
                {
                    foreach (ContentDifference d in content)
                    {
                        if (d == null || d.Owner == null || !shown.Add(d.Owner)) continue;
                        if (!header) { sb.Append('\n').Append(GroupName(g)).Append('\n'); header = true; }
                        sb.Append("- ").Append(d.Owner).Append(": server ").Append(d.ServerCount)
                          .Append(" entries, you ").Append(d.ClientCount).Append('\n');
                        AppendDetails(sb, d);
                    }
                }
            }

            // Both notes go after every group, so a reader sees them last.
            if (problemsTruncated)
            {
                sb.Append("\n(The server cut this list to fit its network message; more problems were not sent.)\n");
            }
            if (namesTruncated)
            {
                sb.Append("\n(The server cut the content names to fit its network message; the lists above are not complete.)\n");
            }
            return sb.ToString();
        }

        // One message per line, cut after RejectTextLines lines with a count of the rest.
        internal static string RejectText(IList<CompatibilityProblem> problems)
        {
            List<string> lines = new List<string>();
            if (problems != null)
            {
                foreach (CompatibilityProblem p in problems) lines.Add(p.Message);
            }
            // For example, 15 problems give the first 12 messages followed by "... and 3 more.".
            if (lines.Count > RejectTextLines)
            {
                int rest = lines.Count - RejectTextLines;
                lines = lines.GetRange(0, RejectTextLines);
                lines.Add("... and " + rest + " more.");
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Makes two passes: one per group in GroupOrder, then one for actions outside it, kept in
        /// their list order. Null entries are skipped in both passes.
        /// </summary>
        static IEnumerable<CompatibilityProblem> Ordered(IList<CompatibilityProblem> problems)
        {
            foreach (ProblemAction a in GroupOrder)
                foreach (CompatibilityProblem p in problems)
                    if (p != null && p.Action == a) yield return p;
            foreach (CompatibilityProblem p in problems)
                if (p != null && System.Array.IndexOf(GroupOrder, p.Action) < 0) yield return p;
        }

        static string GroupName(ProblemAction a)
        {
            switch (a)
            {
                case ProblemAction.Install:        return "INSTALL";
                case ProblemAction.ChangeVersion:  return "CHANGE VERSION";
                case ProblemAction.Update:         return "UPDATE";
                case ProblemAction.Remove:         return "REMOVE OR DISABLE";
                case ProblemAction.ServerUpdate:   return "ASK THE SERVER ADMIN";
                case ProblemAction.ContentDiffers: return "CONTENT DIFFERENCES";
                default:                           return "OTHER";
            }
        }

        /// <summary>
        /// A missing version prints as "?" so the line still reads in full.
        /// </summary>
        static string VersionText(SemVer? v) { return v.HasValue ? v.Value.ToString() : "?"; }

        /// <summary>
        /// Screen lines start with a verb because they stand alone. The matching ClipboardLine
        /// leaves the verb out because the group heading already says what to do.
        /// </summary>
        static string ShortLine(CompatibilityProblem p)
        {
            switch (p.Action)
            {
                case ProblemAction.Install:
                    return "Install " + p.ModName + " " + VersionText(p.Needed);
                case ProblemAction.ChangeVersion:
                    return "Change " + p.ModName + " " + VersionText(p.Installed) + " to " + VersionText(p.Needed);
                case ProblemAction.Update:
                    return "Update " + p.ModName + " " + VersionText(p.Installed) + " to " + VersionText(p.Needed) + " or newer";
                case ProblemAction.Remove:
                    return "Remove or disable " + p.ModName + " " + VersionText(p.Installed);
                case ProblemAction.ServerUpdate:
                    return "Server admin: update " + p.ModName + " " + VersionText(p.Installed) + " to " + VersionText(p.Needed) + " or newer";
                case ProblemAction.ContentDiffers:
                    return p.ModName + ": content differs from the server's";
                default:
                    // An action with no wording of its own falls back to the server's message, or
                    // to an empty line.
                    return p.Message ?? "";
            }
        }

        static string ClipboardLine(CompatibilityProblem p)
        {
            switch (p.Action)
            {
                case ProblemAction.Install:
                    return p.ModName + " " + VersionText(p.Needed);
                case ProblemAction.ChangeVersion:
                    return p.ModName + " " + VersionText(p.Needed) + " (you have " + VersionText(p.Installed) + ")";
                case ProblemAction.Update:
                    return p.ModName + " " + VersionText(p.Needed) + " or newer (you have " + VersionText(p.Installed) + ")";
                case ProblemAction.Remove:
                    return p.ModName + " " + VersionText(p.Installed) + " (the server does not have it)";
                case ProblemAction.ServerUpdate:
                    return p.ModName + ": the server has " + VersionText(p.Installed) + ", your version needs " + VersionText(p.Needed) + " or newer";
                case ProblemAction.ContentDiffers:
                    // Uses the server's own message when it has one, otherwise just the mod name.
                    return p.Message ?? p.ModName;
                default:
                    return p.Message ?? "";
            }
        }

        /// <summary>
        /// Each entry is indented four spaces so it reads under its mod's line, and is written as
        /// kind and then name.
        /// </summary>
        static void AppendDetails(StringBuilder sb, ContentDifference d)
        {
            foreach (ContentEntry e in d.OnlyOnServer)
                sb.Append("    only on the server: ").Append(e.Kind).Append(' ').Append(e.Name).Append('\n');
            foreach (ContentEntry e in d.OnlyOnClient)
                sb.Append("    only on your side: ").Append(e.Kind).Append(' ').Append(e.Name).Append('\n');
        }
    }
}
