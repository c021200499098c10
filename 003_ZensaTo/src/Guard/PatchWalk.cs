/*
 * Lists every method Harmony reports as patched and turns each prefix, postfix, transpiler and
 * finalizer on it into a PatchRecord, and separately yields just the patch methods for one target.
 * Read takes one snapshot of patched targets, calls GetPatchInfo once per target and hands each
 * patch list to Add, which builds the records. Describe supplies the short target name. Exceptions
 * from Harmony or reflection are caught, so a target or patch that cannot be read is left out
 * instead of ending the walk. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ZensaTo.Shared;

namespace ZensaTo.Guard
{
    internal static class PatchWalk
    {
        /// <summary>
        /// Reads every patched method Harmony knows of and turns each of its patches
        /// into a detached record. Returns what it has so far if enumeration fails.
        /// </summary>
        public static List<PatchRecord> Read()
        {
            var list = new List<PatchRecord>();
            List<MethodBase> originals;
            // ToList fixes the set of targets once, so the loop indexes a stable list even if
            // patches change while it runs.
            try { originals = Harmony.GetAllPatchedMethods().ToList(); } catch (Exception) { return list; }

            for (int i = 0; i < originals.Count; i++)
            {
                MethodBase original = originals[i];
                if (original == null) continue;

                Patches info;
                try { info = Harmony.GetPatchInfo(original); } catch (Exception) { continue; }
                if (info == null) continue;

                // The key is the target's position in this snapshot, so the third target gets "2";
                // it ties together the records of one target within the list this call returns.
                string key = i.ToString();
                string target = Describe(original), full = (original.DeclaringType != null ? original.DeclaringType.FullName + "::" : "") + original.Name;
                // Records for one target come out grouped by kind in this order: prefixes,
                // postfixes, transpilers, then finalizers.
                Add(list, key, target, full, "prefix", info.Prefixes);
                Add(list, key, target, full, "postfix", info.Postfixes);
                Add(list, key, target, full, "transpiler", info.Transpilers);
                Add(list, key, target, full, "finalizer", info.Finalizers);
            }

            return list;
        }

        /// <summary>
        /// Runs lazily: nothing is read until the result is enumerated, a failed or empty lookup
        /// yields nothing, and null patches or unresolvable patch methods are skipped.
        /// </summary>
        public static IEnumerable<MethodInfo> PatchMethodsOf(MethodBase original)
        {
            Patches info = null;
            try { info = Harmony.GetPatchInfo(original); } catch (Exception) {}
            if (info == null) yield break;

            foreach (var set in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
            {
                if (set == null) continue;
                foreach (var p in set)
                {
                    MethodInfo pm = null;
                    try { pm = p != null ? p.PatchMethod : null; } catch (Exception) {}
                    if (pm != null) yield return pm;
                }
            }
        }

        private static void Add(List<PatchRecord> list, string key, string target, string original, string kind, System.Collections.ObjectModel.ReadOnlyCollection<Patch> patches)
        {
            if (patches == null) return;
            foreach (var p in patches)
            {
                if (p == null) continue;

                MethodInfo pm = null;
                // Resolving the patch method can throw; pm then stays null and the record takes
                // the fallback identity below.
                try { pm = p.PatchMethod; } catch (Exception) {}

                var r = new PatchRecord();
                r.TargetKey = key; r.Target = target; r.Original = original; r.Kind = kind; r.Owner = p.owner; r.Priority = p.priority; r.Index = p.index;
                r.Before = p.before; r.After = p.after;

                if (pm == null)
                {
                    // With no method, identity comes from owner and index, so owner "x.y" at index
                    // 3 gives "owner:x.y#3"; TypeName and Assembly stay null.
                    r.MethodId = "owner:" + p.owner + "#" + p.index;
                    r.MethodName = "?";
                }
                else
                {
                    Type t = pm.DeclaringType;
                    // The module version id plus the metadata token picks out the method within
                    // the exact module build it came from.
                    r.MethodId = pm.Module.ModuleVersionId + ":" + pm.MetadataToken;
                    r.TypeName = t != null ? t.FullName : null;
                    r.MethodName = (t != null ? t.FullName + "." : "") + pm.Name;
                    // A method with no declaring type takes its assembly from its module instead.
                    r.Assembly = (t != null ? t.Assembly : pm.Module.Assembly).GetName().Name;
                    // Only a prefix returning bool is flagged, since such a prefix can stop
                    // Harmony from running the original.
                    r.BoolPrefix = kind == "prefix" && pm.ReturnType == typeof(bool);
                }

                list.Add(r);
            }
        }

        /// <summary>
        /// A short name for a method: its declaring type's name, if any, and the method name.
        /// </summary>
        public static string Describe(MethodBase m)
        {
            // Uses the short type name, so namespaces are dropped: Update on a type Player gives
            // "Player.Update", unlike the full name kept in MethodName.
            string t = m.DeclaringType != null ? m.DeclaringType.Name : "";
            return (t.Length > 0 ? t + "." : "") + m.Name;
        }
    }
}
