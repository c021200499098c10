/*
 * Turns one BepInEx loader log message into a LoaderEvent, or returns null when the message is not
 * one of the load results recognised here. The event holds the plugin's name, version and GUID, an
 * outcome and a readable reason. Parse matches the head of the message with one regular
 * expression, then chooses the outcome from the verb and the rest of the text.
 */
using System;
using System.Text.RegularExpressions;

namespace ZensaTo.Shared
{
    /// <summary>
    /// One plugin at a time: a mod present in the plugins folder has not loaded until BepInEx has tried and accepted it.
    /// </summary>
    internal sealed class LoaderEvent
    {
        public LoaderOutcome Outcome;
        public string Name;
        public string Version;
        public string Guid;
        public string Reason;
    }

    internal static class LoaderMessages
    {
        /// <summary>
        /// Singleline lets the rest group run across line breaks, so a multi-line message is kept
        /// whole.
        /// </summary>
        private static readonly Regex Head = new Regex(@"^(?<verb>Error loading|Could not load|Skipping|Plugin) \[(?<nv>[^\]]+)\] \((?<guid>[^)]+)\)(?<rest>.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public static LoaderEvent Parse(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }

            Match m;
            m = Head.Match(message.Trim());
            if (!m.Success)
            {
                return null;
            }

            LoaderEvent ev;
            ev = new LoaderEvent { Guid = m.Groups["guid"].Value };
            string nv;
            nv = m.Groups["nv"].Value;
            int sp;
            // The version is the part after the last space, so '[My Mod 1.2.0]' gives Name 'My
            // Mod' and Version '1.2.0'. With no space, the whole text is the name and Version is
            // empty.
            sp = nv.LastIndexOf(' ');
            ev.Name = sp > 0 ? nv.Substring(0, sp) : nv;
            ev.Version = sp > 0 ? nv.Substring(sp + 1) : "";

            string verb;
            verb = m.Groups["verb"].Value;
            string rest;
            rest = m.Groups["rest"].Value.Trim();

            if (verb == "Error loading")
            {
                ev.Outcome = LoaderOutcome.Failed;
                ev.Reason = "load error: " + rest.TrimStart(':', ' ');
            }
            else if (verb == "Could not load")
            {
                ev.Outcome = LoaderOutcome.Failed;
                int missingAt;
                missingAt = rest.IndexOf("missing dependencies:", StringComparison.Ordinal);
                int incompatibleAt;
                incompatibleAt = rest.IndexOf("incompatible with:", StringComparison.Ordinal);
                // Missing dependencies are checked before incompatibility, so a message that names
                // both reports only the missing ones.
                if (missingAt >= 0)
                {
                    ev.Reason = "missing mod: " + rest.Substring(missingAt + "missing dependencies:".Length).Trim();
                }
                else if (incompatibleAt >= 0)
                {
                    ev.Reason = "cannot run together with: " + rest.Substring(incompatibleAt + "incompatible with:".Length).Trim();
                }
                else
                {
                    ev.Reason = rest;
                }
            }
            else if (verb == "Skipping")
            {
                // Any other Skipping text returns null, and so does a Plugin message about
                // anything but a wrong BepInEx version.
                if (rest.Contains("duplicate of it was already loaded") || rest.Contains("newer version exists"))
                {
                    ev.Outcome = LoaderOutcome.Duplicate;
                    ev.Reason = rest.Contains("newer version") ? "an older second copy was skipped" : "a second copy was skipped";
                }
                else if (rest.Contains("process filters"))
                {
                    ev.Outcome = LoaderOutcome.OtherProgram;
                    ev.Reason = "made for another program";
                }
                else if (rest.Contains("dependency that was not loaded"))
                {
                    ev.Outcome = LoaderOutcome.Failed;
                    ev.Reason = "a mod it needs did not load";
                }
                else
                {
                    return null;
                }
            }
            else if (verb == "Plugin" && rest.Contains("targets a wrong version of BepInEx"))
            {
                ev.Outcome = LoaderOutcome.WrongBepInEx;
                ev.Reason = "built for another BepInEx version";
            }
            else
            {
                return null;
            }

            return ev;
        }
    }
}
