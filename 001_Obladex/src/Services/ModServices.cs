/*
 * Keeps one process-wide service table where mods offer services under ids that start with a
 * plugin GUID they own, look services up by type and minimum version, or leave callbacks to run
 * once a match appears. Each public entry point records the calling assembly, hands the request to
 * the table, and registers the report section on first use. The table collects the callbacks that
 * become ready into a list, and this class invokes them after the table call returns. The
 * chainloader's loaded-plugin map decides which GUIDs count as installed and which file owns each
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Services
{
    /// <summary>The one service book for this process.
    ///
    /// Callbacks that become ready are run only after the table call has returned, so
    /// consumer code never runs inside the table.</summary>
    public static class ModServices
    {
        private static readonly ServiceTable Table = new ServiceTable();
        /// <summary>
        /// Set by the first table call of any kind, so the report section is added once.
        /// </summary>
        private static bool _sectionAdded;

        /// <summary>Offer a service under an id you own.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Provide<T>(string id, T service, string version) where T : class
        {
            // NoInlining keeps this method as its own stack frame, so GetCallingAssembly names the
            // mod that called Provide and not an assembly further up the stack.
            var caller = Assembly.GetCallingAssembly();
            var ready = new List<KeyValuePair<Action<object>, string>>();
            // The table fills ready with the waiting callbacks this service satisfies. The
            // owner-check delegate lets the table refuse an id whose GUID belongs to another
            // plugin's file. A null reason means the service was accepted.
            string why = Table.Provide(id, service, typeof(T), version, OwnerName(id),
                guid => OwnerCheck(guid, caller), ready);
            // Runs before the failure check, so even a rejected first call makes the table appear
            // in the report.
            EnsureSection();
            if (why != null)
            {
                Log.Warn("ModServices: " + Name(caller) + " could not provide a service: " + why + ".");
                return false;
            }
            Log.Debug("ModServices: " + id + " " + version + " provided by " + Name(caller) + ".");
            // Waiting callbacks run only after success has been logged.
            Run(ready, id);
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryGet<T>(string id, string minimumVersion, out T service) where T : class
        {
            var caller = Assembly.GetCallingAssembly();
            object found;
            // Any reason from the table gives false with service null. A found object that is not
            // a T also comes back null through the as cast.
            string why = Table.Find(id, typeof(T), minimumVersion, Installed, Name(caller), out found);
            EnsureSection();
            service = why == null ? found as T : null;
            return service != null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool WhenAvailable<T>(string id, string minimumVersion, Action<T> callback) where T : class
        {
            var caller = Assembly.GetCallingAssembly();
            // A null callback is refused before it reaches the table, so no empty waiter is ever
            // stored.
            if (callback == null)
            {
                Log.Warn("ModServices: " + Name(caller) + " asked for '" + id + "' with no callback.");
                return false;
            }
            var original = callback;
            // The wrapper casts to T, giving null when the object is not one, and passes any
            // exception to SafeEvents.Report. A throwing consumer then neither stops the other
            // callbacks in the same batch nor unwinds into the caller.
            Action<object> wrapped = o =>
            {
                try { original(o as T); }
                catch (Exception ex) { SafeEvents.Report(original, "ModServices.WhenAvailable(" + id + ")", ex); }
            };
            var ready = new List<KeyValuePair<Action<object>, string>>();
            string why = Table.WhenAvailable(id, typeof(T), minimumVersion, wrapped, Name(caller), ready);
            EnsureSection();
            if (why != null)
            {
                Log.Warn("ModServices: " + Name(caller) + " asked for a service: " + why + ".");
                return false;
            }
            // If the service is already present, the table hands the wrapper back in ready. The
            // service is looked up again with the caller's type and version and passed to each
            // ready entry before true is returned.
            if (ready.Count > 0)
            {
                object now;
                Table.Find(id, typeof(T), minimumVersion, Installed, null, out now);
                foreach (var entry in ready) entry.Key(now);
            }
            return true;
        }

        public static string WhyMissing(string id)
        {
            return Table.WhyMissing(id, Installed);
        }

        /// <summary>
        /// Null when TryGet for T at this minimum version would succeed; otherwise it is the reason
        /// that TryGet does not report.
        /// </summary>
        public static string WhyMissing<T>(string id, string minimumVersion) where T : class
        {
            object found;
            return Table.Find(id, typeof(T), minimumVersion, Installed, null, out found);
        }

        private static void Run(List<KeyValuePair<Action<object>, string>> ready, string id)
        {
            if (ready.Count == 0) return;
            object service;
            // No type and the lowest version are used, so whatever was provided under the id goes
            // to every waiter, and each wrapper casts it to its own T.
            Table.Find(id, null, "0.0.0", Installed, null, out service);
            foreach (var entry in ready)
            {
                entry.Key(service);
            }
        }

        private static bool Installed(string guid)
        {
            var infos = Chainloader.PluginInfos;
            // A null plugin map counts as nothing installed.
            return infos != null && infos.ContainsKey(guid);
        }

        /// <summary>Only the mod with this plugin GUID may provide under it: the guid has to
        /// name a loaded plugin whose file is the calling assembly.</summary>
        private static string OwnerCheck(string guid, Assembly caller)
        {
            var infos = Chainloader.PluginInfos;
            PluginInfo info;
            if (infos == null || !infos.TryGetValue(guid, out info) || info == null)
                return "the id must start with your own plugin GUID, and no plugin '" + guid + "' is loaded";
            string mine = SafeLocation(caller);
            string theirs = info.Location;
            // When either location is empty, the file comparison is skipped and a loaded GUID on
            // its own is accepted.
            if (!string.IsNullOrEmpty(mine) && !string.IsNullOrEmpty(theirs) && !SamePath(mine, theirs))
                return "the id must start with your own plugin GUID; '" + guid + "' is another mod ("
                    + Path.GetFileName(theirs) + ")";
            return null;
        }

        private static string OwnerName(string id)
        {
            string guid;
            // A malformed id is shown as written, or as empty when it is null. Otherwise the GUID
            // gets the plugin's display name, so name "Foo" and guid "x.foo" give "Foo (x.foo)".
            if (ServiceTable.CheckId(id, out guid) != null) return id ?? "";
            var infos = Chainloader.PluginInfos;
            PluginInfo info;
            if (infos != null && infos.TryGetValue(guid, out info) && info != null && info.Metadata != null
                && !string.IsNullOrEmpty(info.Metadata.Name))
                return info.Metadata.Name + " (" + guid + ")";
            return guid;
        }

        private static string SafeLocation(Assembly a)
        {
            // Assembly.Location can throw, for example on dynamic assemblies. Any exception yields
            // null, which OwnerCheck treats as an unknown path.
            try { return a == null ? null : a.Location; } catch (Exception) { return null; }
        }

        private static bool SamePath(string a, string b)
        {
            // Full paths are compared ignoring case. If normalising either path throws, the raw
            // strings are compared the same way.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private static string Name(Assembly a)
        {
            return a == null ? "unknown" : a.GetName().Name;
        }

        private static void EnsureSection()
        {
            if (_sectionAdded) return;
            _sectionAdded = true;
            // Table.Describe is passed as a delegate, so each report reads the table as it is at
            // that moment.
            ObladexReport.AddSection("Mod services", Table.Describe);
        }
    }
}
