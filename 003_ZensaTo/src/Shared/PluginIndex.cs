/*
 * Maps code and log sources to the GUID of the mod that owns them, and uses this to decide which
 * mod an error message belongs to. Three maps are filled through AddSource, AddNamespace and
 * AddAssembly. Put marks a key given two different GUIDs as ambiguous, and every lookup treats
 * that as no owner. Attribute tries in order the handler named in the message, a non-library log
 * source, the stack frames pulled out by Frames and resolved by Lookup, the patched method found
 * by PatchedFrame with SolePatcherOf, and last a library's log source.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZensaTo.Shared
{
    /// <summary>
    /// Who wrote a piece of code we found in a crash: keys arrive in different shapes from each place.
    /// </summary>
    internal sealed class PluginIndex
    {
        private readonly Dictionary<string, string> _bySource = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _byNamespace = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _byAssembly = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Marker stored for a key that was added with two different GUIDs; no lookup ever returns
        /// it.
        /// </summary>
        private const string Ambiguous = "\0";

        /// <summary>
        /// Given a patched method (Type::Method), the GUID of the only mod that patches it, or null.
        /// </summary>
        public Func<string, string> SolePatcherOf;

        /// <summary>
        /// Looks for the owner by the type's namespace first. Only when that gives nothing is the
        /// assembly name tried, and an ambiguous assembly gives null.
        /// </summary>
        public string GuidOfCode(string typeFullName, string assemblyName)
        {
            string g;
            g = GuidOfType(typeFullName);
            if (g == null && assemblyName != null && _byAssembly.TryGetValue(assemblyName, out g) && g == Ambiguous)
            {
                g = null;
            }

            return g;
        }

        public void AddAssembly(string assemblyName, string guid)
        {
            if (string.IsNullOrEmpty(assemblyName))
            {
                return;
            }

            Put(_byAssembly, assemblyName, guid);
        }

        public void AddSource(string sourceName, string guid)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                return;
            }

            Put(_bySource, sourceName, guid);
        }

        public void AddNamespace(string ns, string guid)
        {
            if (string.IsNullOrEmpty(ns))
            {
                return;
            }

            Put(_byNamespace, ns, guid);
        }

        /// <summary>
        /// Adding the same GUID again changes nothing. A different GUID turns the key into
        /// Ambiguous, and every later add keeps it that way.
        /// </summary>
        private static void Put(Dictionary<string, string> map, string key, string guid)
        {
            string prior;
            if (map.TryGetValue(key, out prior))
            {
                if (prior != guid)
                {
                    map[key] = Ambiguous;
                }
            }
            else
            {
                map[key] = guid;
            }
        }

        /// <summary>
        /// Which mod owns this error, by GUID, and the line that points at it.
        /// </summary>
        public string Attribute(string sourceName, string message, out string @where)
        {
            // Same as the other overload but drops the How text.
            Attribution a;
            a = Attribute(sourceName, message);
            @where = a.Where;
            return a.Guid;
        }

        /// <summary>
        /// Matches text such as 'A handler of Update from SomeMod failed:' and captures the event
        /// and the assembly name.
        /// </summary>
        private static readonly Regex HandlerFailed = new Regex(@"A handler of (?<event>\S+) from (?<asm>[^\s:]+) failed:", RegexOptions.CultureInvariant);

        /// <summary>
        /// Which mod caused an error and how sure the answer is: the handler named in the message, the log source, the stack, or a method that only one mod patches.
        /// </summary>
        public Attribution Attribute(string sourceName, string message)
        {
            // Each step returns as soon as it names an owner. If none does, the result is
            // default(Attribution) with no Guid.
            Attribution a;
            a = default(Attribution);

            // The message says who the failing handler belongs to, and that names the assembly of the code that ran.
            string owner;
            if (!string.IsNullOrEmpty(message))
            {
                Match h;
                h = HandlerFailed.Match(message);
                // The named assembly must be known, unambiguous and not a library.
                if (h.Success && _byAssembly.TryGetValue(h.Groups["asm"].Value, out owner) && owner != Ambiguous && !ActivityRules.IsLibrary(h.Groups["asm"].Value))
                {
                    a.Guid = owner;
                    a.Where = FirstFrame(message, null, false);
                    a.How = "certain: Obladex named its handler of " + h.Groups["event"].Value;
                    return a;
                }
            }

            // A log source that belongs to a mod names it; a shared library's source is only trusted last.
            bool shared;
            // Computed once and used twice: a non-library source is accepted here, and a library
            // source only after every later step has failed.
            shared = ActivityRules.IsLibrary(sourceName);

            if (sourceName != null && !shared && _bySource.TryGetValue(sourceName, out owner) && owner != Ambiguous)
            {
                a.Guid = owner;
                a.Where = FirstFrame(message, null, true);
                a.How = "certain: written by the mod itself";
                return a;
            }

            // The stack next: the first frame whose method an installed plugin declares.
            if (!string.IsNullOrEmpty(message))
            {
                // Makes two passes over the frames. The first skips library frames and the second
                // takes them, so a mod frame anywhere on the stack beats a library frame above it.
                foreach (bool allowLibraries in new[] { false, true })
                {
                    foreach (string frame in Frames(message))
                    {
                        if (!allowLibraries && ActivityRules.IsLibrary(frame))
                        {
                            continue;
                        }

                        string guid;
                        guid = Lookup(frame);
                        if (guid != null)
                        {
                            a.Guid = guid;
                            a.Where = frame;
                            a.How = "likely: from the stack" + (allowLibraries ? ", inside a shared library" : "");
                            return a;
                        }
                    }
                }
            }

            // No plugin owns a frame: the failure ran inside a patched method, which one mod alone may patch.
            if (!string.IsNullOrEmpty(message) && SolePatcherOf != null)
            {
                string target;
                // For example, a stack holding 'DMD<Player::Update>' gives target
                // 'Player::Update', which is reported as Player.Update.
                target = PatchedFrame(message);
                if (target != null)
                {
                    string guid;
                    guid = SolePatcherOf(target);
                    if (guid != null)
                    {
                        string where;
                        where = target.Replace("::", ".");
                        a.Guid = guid;
                        a.Where = where;
                        a.How = "likely: thrown inside " + where + ", which only this mod patches";
                        return a;
                    }
                }
            }

            // Reached only when nothing earlier matched; unlike the other steps, this one falls
            // through to the shared return.
            if (sourceName != null && shared && _bySource.TryGetValue(sourceName, out owner) && owner != Ambiguous)
            {
                a.Guid = owner;
                a.Where = FirstFrame(message, null, true);
                a.How = "certain: written by the library itself";
            }

            return a;
        }

        /// <summary>
        /// A dynamic method that replaces a patched one is named DMD&lt;Type::Method&gt;; the first such frame on the stack is the patched method that failed.
        /// </summary>
        private static readonly Regex Dmd = new Regex(@"DMD<(?<target>[^>]+::[^>]+)>", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the Type::Method inside the first DMD&lt;...&gt; frame. When the message has
        /// stack-shaped lines, only those are searched, so the same pattern in the message text is
        /// not taken for a frame.
        /// </summary>
        public static string PatchedFrame(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }

            bool own;
            own = HasOwnFrames(message);
            foreach (string line in message.Split(new char[] { '\n' }))
            {
                if (own && !IsOwnFrame(line.Trim()))
                {
                    continue;
                }

                Match m;
                m = Dmd.Match(line.Trim());
                if (m.Success)
                {
                    return m.Groups["target"].Value;
                }
            }

            return null;
        }

        private static bool HasOwnFrames(string message)
        {
            foreach (string line in message.Split(new char[] { '\n' }))
            {
                if (IsOwnFrame(line.Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A stack line is one that starts with 'at ' or '(wrapper', or one that contains ') (at '
        /// after its start, which is the form ending in a source position.
        /// </summary>
        private static bool IsOwnFrame(string line)
        {
            return line.StartsWith("at ", StringComparison.Ordinal) || line.StartsWith("(wrapper", StringComparison.Ordinal) || line.IndexOf(") (at ", StringComparison.Ordinal) > 0;
        }

        public string GuidOfType(string typeFullName)
        {
            if (string.IsNullOrEmpty(typeFullName))
            {
                return null;
            }

            // Lookup takes the last part as a method name.
            return Lookup(typeFullName + ".M");
        }

        /// <summary>
        /// Drops the method part and cuts the type at the first '+' or '/', so a nested type counts
        /// as its outer type. It then tries ever shorter dotted prefixes:
        /// 'Demo.Tools.Inner+Helper.Run' tries 'Demo.Tools.Inner', then 'Demo.Tools', then 'Demo'.
        /// The first prefix found decides, and an ambiguous one ends the search with null instead
        /// of trying shorter ones.
        /// </summary>
        private string Lookup(string frame)
        {
            string type;
            type = frame;
            int lastDot;
            lastDot = type.LastIndexOf('.');
            // With no dot after the first character there is no type part to look up.
            if (lastDot <= 0)
            {
                return null;
            }

            type = type.Substring(0, lastDot);
            int nested;
            nested = type.IndexOfAny(new char[] { '+', '/' });
            if (nested > 0)
            {
                type = type.Substring(0, nested);
            }

            string ns;
            ns = type;
            while (ns.Length > 0)
            {
                string guid;
                if (_byNamespace.TryGetValue(ns, out guid))
                {
                    return guid == Ambiguous ? null : guid;
                }

                int cut;
                cut = ns.LastIndexOf('.');
                if (cut <= 0)
                {
                    break;
                }

                ns = ns.Substring(0, cut);
            }

            return null;
        }

        /// <summary>
        /// Returns the first frame that Lookup can assign. With allowLibraries false, library
        /// frames are skipped, and if that finds none a second pass takes them after all. fallback
        /// comes back only when no frame resolves.
        /// </summary>
        private string FirstFrame(string message, string fallback, bool allowLibraries)
        {
            foreach (string frame in Frames(message))
            {
                if (!allowLibraries && ActivityRules.IsLibrary(frame))
                {
                    continue;
                }

                if (Lookup(frame) != null)
                {
                    return frame;
                }
            }

            if (!allowLibraries)
            {
                foreach (string frame in Frames(message))
                {
                    if (Lookup(frame) != null)
                    {
                        return frame;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Namespace.Type.Method from an exception message. Frames carry generic arguments and offsets; shapes without "at " are taken too.
        /// </summary>
        public static IEnumerable<string> Frames(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                yield break;
            }

            // If any line looks like a stack frame, all other lines are ignored; otherwise every
            // line that looks like a call is tried.
            bool own;
            own = HasOwnFrames(message);
            foreach (string raw in message.Split(new char[] { '\n' }))
            {
                string line;
                line = raw.Trim();
                if (own && !IsOwnFrame(line))
                {
                    continue;
                }

                bool atFrame;
                atFrame = line.StartsWith("at ", StringComparison.Ordinal);
                if (atFrame)
                {
                    line = line.Substring(3).Trim();
                }

                // Runtime wrapper frames and DMD frames are never returned; PatchedFrame reads DMD
                // frames separately.
                if (line.StartsWith("(wrapper", StringComparison.Ordinal) || line.IndexOf("DMD<", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }

                int arg;
                arg = line.IndexOf('(');
                // A line without 'at ' must hold a '(' to count as a call, and a line starting
                // with '(' has no name and is dropped.
                if (arg < 0 && !atFrame)
                {
                    continue;
                }

                if (arg > 0)
                {
                    line = line.Substring(0, arg).Trim();
                }
                else if (arg == 0)
                {
                    continue;
                }

                // Generic arguments in brackets are cut and ':' becomes '.'. So 'at
                // Demo.Tools.Cache.Get[T] (System.String k)' gives 'Demo.Tools.Cache.Get', and
                // 'Demo.Tools:Tick () (at x.cs:3)' gives 'Demo.Tools.Tick'. A name with a space
                // left in it, or with no dot after its first character, is dropped.
                int tail;
                tail = line.IndexOf('[');
                if (tail > 0)
                {
                    line = line.Substring(0, tail);
                }

                if (line.Length == 0 || line.IndexOf(' ') >= 0)
                {
                    continue;
                }

                line = line.Replace(':', '.');
                if (line.IndexOf('.') > 0)
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// One line from a failure message fit for a report: the sentence that was printed, without its stack or the frame that wrapped it.
        /// </summary>
        public static string Summary(string message, string @where)
        {
            string s;
            // Only the first line is used, so the stack never reaches the report.
            s = message ?? "";
            int nl;
            nl = s.IndexOf('\n');
            if (nl >= 0)
            {
                s = s.Substring(0, nl);
            }

            s = s.Trim();
            bool caught;
            caught = s.StartsWith("Error while running ", StringComparison.Ordinal);
            if (caught)
            {
                // The frame around a caught exception: the failure is the text after its ". Error: " label.
                int label;
                label = s.IndexOf(". Error: ", StringComparison.Ordinal);
                if (label > 0)
                {
                    s = s.Substring(label + ". Error: ".Length).Trim();
                }
            }

            // When the text before the first ': ' ends in 'Exception', only the short exception
            // name is kept and its message is dropped. For example, 'Error while running A.B::C
            // (). Error: System.InvalidOperationException: bad' with where 'A.B.C' gives
            // 'InvalidOperationException in A.B.C (caught, the game kept running)'.
            int colon;
            colon = s.IndexOf(": ", StringComparison.Ordinal);
            string kind;
            kind = s;
            if (colon > 0 && s.Substring(0, colon).EndsWith("Exception", StringComparison.Ordinal))
            {
                string full;
                full = s.Substring(0, colon);
                int lastDot;
                lastDot = full.LastIndexOf('.');
                kind = lastDot >= 0 ? full.Substring(lastDot + 1) : full;
            }

            // The kind is at most 120 characters: 117 are kept and '...' is added.
            if (kind.Length > 120)
            {
                kind = kind.Substring(0, 117) + "...";
            }

            string line;
            line = where != null ? kind + " in " + where : kind;
            return caught ? line + " (caught, the game kept running)" : line;
        }
    }
}
