/*
 * Reads Harmony patch failures out of error messages and decides when a failing patch is switched
 * off. PatchOf and OriginalOf pull the patch method and the wrapped original out of one message.
 * NamesOf lists the names a known patch may appear under, and Pick with ModsOf narrows the
 * registered candidates to the mods that could have failed. FirewallDoor keeps one target's tally
 * and opens once failures are too many or too close together, and the Line methods word the
 * outcome.
 */
using System;
using System.Collections.Generic;

namespace ZensaTo.Shared
{
    /// <summary>
    /// The firewall's decisions, kept apart from Harmony's types.
    /// </summary>
    internal class FirewallCandidate
    {
        /// <summary>
        /// Type and method of the patch itself; Pick compares them with the patch name passed in.
        /// </summary>
        public string TypeFullName;
        public string Method;
        /// <summary>
        /// Pick compares this with the original passed in.
        /// </summary>
        public string OriginalName;
        /// <summary>
        /// Owner name collected by ModsOf.
        /// </summary>
        public string Mod;
    }

    internal static class FirewallRules
    {
        public const string ErrorPrefix = "Error while running ";
        /// <summary>
        /// Thresholds for FirewallDoor: five failures within ten seconds, or twenty in a session.
        /// </summary>
        public const int BurstCount = 5;
        public const double BurstSeconds = 10;
        public const int SessionCount = 20;

        // "Error while running Namespace.Type::Method (args): message". The name only identifies the method.
        public static string PatchOf(string message)
        {
            // Only messages starting with ErrorPrefix are read. The name is the last
            // space-separated word before the first '(', and it must contain '::' after its first
            // character, otherwise the result is null.
            if (message == null || !message.StartsWith(ErrorPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            int open;
            open = message.IndexOf('(', ErrorPrefix.Length);
            if (open < 0)
            {
                return null;
            }

            string head;
            head = message.Substring(ErrorPrefix.Length, open - ErrorPrefix.Length).Trim();
            int sp;
            sp = head.LastIndexOf(' ');
            string patch;
            patch = sp >= 0 ? head.Substring(sp + 1) : head;
            return patch.IndexOf("::", StringComparison.Ordinal) > 0 ? patch : null;
        }

        // The original method, named inside the wrapper Harmony builds: "DMD<Type::Method>".
        public static string OriginalOf(string message)
        {
            if (message == null)
            {
                return null;
            }

            int at;
            at = message.IndexOf("DMD<", StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }

            int start;
            start = at + "DMD<".Length;
            int depth;
            depth = 1;
            int end;
            end = start;
            // Counts nested angle brackets so that generic arguments stay inside the name:
            // 'DMD<Cache<T>::Get>' gives 'Cache<T>::Get'. The loop leaves end one past the closing
            // '>', hence end - 1, and an unclosed bracket gives null.
            for (; end < message.Length && depth > 0; end++)
            {
                if (message[end] == '<')
                {
                    depth++;
                }
                else if (message[end] == '>')
                {
                    depth--;
                }
            }

            if (depth != 0)
            {
                return null;
            }

            string name;
            name = message.Substring(start, end - 1 - start);
            return name.IndexOf("::", StringComparison.Ordinal) > 0 ? name : null;
        }

        /// <summary>What a patch may be called as: Harmony writes nested types with '+', the error with '.' or with the class only.</summary>
        public static IEnumerable<string> NamesOf(string typeFullName, string typeName, string method)
        {
            // For example, 'Demo.Outer+Hook', 'Hook' and 'Prefix' yield 'Demo.Outer+Hook::Prefix',
            // 'Demo.Outer.Hook::Prefix' and 'Hook::Prefix'.
            if (!string.IsNullOrEmpty(typeFullName))
            {
                yield return typeFullName + "::" + method;
                if (typeFullName.IndexOf('+') >= 0)
                {
                    yield return typeFullName.Replace('+', '.') + "::" + method;
                }
            }

            if (!string.IsNullOrEmpty(typeName) && typeName != typeFullName)
            {
                yield return typeName + "::" + method;
            }
        }

        public static List<T> Pick<T>(List<T> candidates, string patch, string original) where T : FirewallCandidate
        {
            List<T> kept;
            // Keeps the candidates whose patch name equals patch in either nested-type form, and
            // keeps all of them if none match. The original then narrows further, but only when
            // that leaves at least one. The result may be the caller's own list.
            kept = candidates.FindAll(c => c.TypeFullName != null && (patch == c.TypeFullName + "::" + c.Method || patch == c.TypeFullName.Replace('+', '.') + "::" + c.Method));
            if (kept.Count == 0)
            {
                kept = candidates;
            }

            if (original != null)
            {
                List<T> same;
                same = kept.FindAll(c => c.OriginalName == original);
                if (same.Count > 0)
                {
                    kept = same;
                }
            }

            return kept;
        }

        public static List<string> ModsOf<T>(List<T> picked) where T : FirewallCandidate
        {
            List<string> mods;
            mods = new List<string>();
            foreach (T c in picked)
            {
                // Lists each mod once and sorts them without regard to case, so the order is the
                // same however the candidates arrived.
                if (!mods.Contains(c.Mod))
                {
                    mods.Add(c.Mod);
                }
            }

            mods.Sort(StringComparer.OrdinalIgnoreCase);
            return mods;
        }

        public static string Short(string typeAndMethod)
        {
            if (typeAndMethod == null)
            {
                return "?";
            }

            int sep;
            sep = typeAndMethod.IndexOf("::", StringComparison.Ordinal);
            if (sep < 0)
            {
                return typeAndMethod;
            }

            string type;
            type = typeAndMethod.Substring(0, sep);
            int dot;
            // For example, 'Demo.Outer+Hook::Prefix' becomes 'Hook.Prefix'.
            dot = Math.Max(type.LastIndexOf('.'), type.LastIndexOf('+'));
            return (dot >= 0 ? type.Substring(dot + 1) : type) + "." + typeAndMethod.Substring(sep + 2);
        }

        public static string UnsureLine(IList<string> mods, string target, int errors)
        {
            return string.Join(" or ", new List<string>(mods).ToArray()) + ": a patch on " + target + " failed " + errors + " times; these mods carry the same code and the error does not say whose copy failed, so nothing is switched off";
        }

        public static string BreakerLine(string mod, string target, int errors, bool burst)
        {
            return mod + ": its patch on " + target + " failed " + errors + " times" + (burst ? " (" + BurstCount + " within " + BurstSeconds + " s)" : "") + " and is switched off until the game restarts; that part of the game now runs as if " + mod + " were not installed";
        }
    }

    /// <summary>One target's failure tally and circuit state, kept off Harmony's types.</summary>
    internal sealed class FirewallDoor
    {
        public int Errors;
        public bool Open;
        public bool OpenedByBurst;

        private readonly Queue<double> _recent = new Queue<double>();

        /// <summary>
        /// Counts the failure and keeps only the times within BurstSeconds of this one. Pruning
        /// reads only the oldest entry, so times are expected in rising order. Returns true only on
        /// the call that opens the door. A failure every 3 s never puts more than four in the
        /// window, so the door opens at the 20th with OpenedByBurst false; five failures inside 4 s
        /// open it on the fifth.
        /// </summary>
        public bool Add(double seconds)
        {
            Errors++;
            _recent.Enqueue(seconds);
            while (_recent.Count > 0 && seconds - _recent.Peek() > FirewallRules.BurstSeconds)
            {
                _recent.Dequeue();
            }

            // An open door still counts failures but never reports opening again.
            if (Open)
            {
                return false;
            }

            bool burst;
            burst = _recent.Count >= FirewallRules.BurstCount;
            if (!burst && Errors < FirewallRules.SessionCount)
            {
                return false;
            }

            Open = true;
            OpenedByBurst = burst;
            return true;
        }
    }
}
