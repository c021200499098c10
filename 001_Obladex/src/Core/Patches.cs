/*
 * Keeps a record per name of patch modules, each resolved and patched as a unit by Apply. Apply
 * first resolves every patch target through AccessTools and gathers the member checks its caller
 * already ran. Any gap goes into the module's Missing list and stops all patching for it. Only
 * when nothing is missing are the patches applied, and a failure partway removes the ones already
 * made. IsActive and MemberInfoCheck.Module read the stored outcome, so a module that depends on
 * another must be applied after it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Obladex.Core
{
    /// <summary>
    /// One patch module. The plugin loads every module, and each module turns itself
    /// off when the game no longer has what it needs, naming the missing piece. Each
    /// module patches under its own harmony ID.
    /// </summary>
    public static class Patches
    {
        /// <summary>
        /// Outcome of one Apply call. It stays in Modules whether or not the module came up, so
        /// Report can show OFF modules along with their missing pieces.
        /// </summary>
        private sealed class ModuleState
        {
            public string Name;
            public bool Active;
            public int PatchCount;
            public Harmony Harmony;
            public List<string> Missing = new List<string>();
        }

        /// <summary>
        /// Keyed by module name with ordinal comparison, so names that differ only in case are
        /// separate modules. A second Apply with the same name replaces the earlier record.
        /// </summary>
        private static readonly Dictionary<string, ModuleState> Modules =
            new Dictionary<string, ModuleState>(StringComparer.Ordinal);

        public static bool IsActive(string module)
        {
            ModuleState s;
            // False both for a name never applied and for a module that was applied but turned
            // itself off.
            return Modules.TryGetValue(module, out s) && s.Active;
        }

        /// <summary>
        /// Resolves every patch target, then patches with Harmony. When anything is
        /// missing, nothing is patched and the module is off.
        /// </summary>
        internal static bool Apply(string module, IList<PatchSpec> specs, IList<MemberInfoCheck> members = null)
        {
            var state = new ModuleState { Name = module, Harmony = new Harmony("dalsalix.obladex." + module) };
            // The record is stored before any check runs, so even a module that fails is listed by
            // Report and reads as inactive.
            Modules[module] = state;

            // Resolved targets are held back until every spec and member has been checked, so a
            // module is patched in full or not at all.
            var bound = new List<KeyValuePair<MethodBase, PatchSpec>>();
            foreach (PatchSpec spec in specs)
            {
                MethodBase target = null;
                string extra = "";
                try
                {
                    // A spec with no target type counts as missing instead of throwing.
                    target = spec.Target == null ? null : AccessTools.Method(spec.Target, spec.Method, spec.Args);
                }
                catch (AmbiguousMatchException)
                {
                    // AccessTools throws here when the name now matches several overloads and no
                    // argument types were given. The hint is appended to the missing entry.
                    extra = " (now overloaded: give argument types)";
                }
                if (target == null)
                {
                    state.Missing.Add("method " + spec.Describe() + extra);
                    continue;
                }
                bound.Add(new KeyValuePair<MethodBase, PatchSpec>(target, spec));
            }
            if (members != null)
            {
                foreach (MemberInfoCheck m in members)
                {
                    if (!m.Found)
                    {
                        state.Missing.Add(m.Description);
                    }
                }
            }

            // Any missing piece turns the whole module off before Harmony touches the game.
            if (state.Missing.Count > 0)
            {
                Log.Error("Module " + module + " is OFF: the game no longer has " +
                    string.Join("; ", state.Missing.ToArray()) +
                    ". Mods that use this module will report it; update Obladex.");
                return false;
            }

            try
            {
                foreach (KeyValuePair<MethodBase, PatchSpec> b in bound)
                {
                    // Each patch carries its own priority and optional before and after ordering
                    // against other Harmony owners.
                    var hm = new HarmonyMethod(b.Value.Patch);
                    hm.priority = b.Value.Priority;
                    if (b.Value.Before != null) { hm.before = b.Value.Before; }
                    if (b.Value.After != null) { hm.after = b.Value.After; }
                    switch (b.Value.Kind)
                    {
                        case PatchKind.Prefix:
                            state.Harmony.Patch(b.Key, prefix: hm); break;
                        case PatchKind.Postfix:
                            state.Harmony.Patch(b.Key, postfix: hm); break;
                        // Every kind other than Prefix and Postfix is applied as a finalizer.
                        default:
                            state.Harmony.Patch(b.Key, finalizer: hm); break;
                    }
                    state.PatchCount++;
                }
            }
            catch (Exception e)
            {
                Log.Error("Module " + module + " is OFF: applying its patches failed: " + e);
                // Removes the patches already applied under this module's own ID. This undoes a
                // partial run without touching other modules' patches.
                state.Harmony.UnpatchAll(state.Harmony.Id);
                state.PatchCount = 0;
                return false;
            }

            // Active is set only after every patch went in.
            state.Active = true;
            return true;
        }

        internal static string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Obladex " + ObladexPlugin.Version + " startup self-test:");
            foreach (ModuleState s in Modules.Values)
            {
                // The columns have fixed widths: the name is padded to 14 characters, the status
                // to 4, and the count is right-aligned in 3. So Content with four patches prints
                // as Content, seven spaces, then ON, then the count 4 and the word patches.
                sb.AppendLine(string.Format("  {0,-14} {1,-4} {2,3} patches{3}",
                    s.Name, s.Active ? "ON" : "OFF", s.PatchCount,
                    s.Missing.Count > 0 ? "  missing: " + string.Join("; ", s.Missing.ToArray()) : ""));
            }
            // Drops the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// A member a module depends on along with ones it patches. Resolvers fill it in
    /// and the module checks Found before its patches apply.
    /// </summary>
    internal sealed class MemberInfoCheck
    {
        public string Description;
        public bool Found;

        internal static MemberInfoCheck Field(Type type, string name, out FieldInfo field)
        {
            // The out parameter hands the FieldInfo back to the caller. A null result becomes a
            // failed check with a description for the missing list.
            field = AccessTools.Field(type, name);
            return new MemberInfoCheck { Description = "field " + type.Name + "." + name, Found = field != null };
        }

        internal static MemberInfoCheck Module(string name)
        {
            // Found reflects the other module's state at the time of this call. If the named
            // module has not been applied yet, it reads as off.
            return new MemberInfoCheck { Description = "module " + name + " (it is OFF)", Found = Patches.IsActive(name) };
        }

        internal static MemberInfoCheck Method(Type type, string name, Type[] args, out MethodInfo method)
        {
            method = AccessTools.Method(type, name, args);
            return new MemberInfoCheck { Description = "method " + type.Name + "." + name, Found = method != null };
        }
    }
}
