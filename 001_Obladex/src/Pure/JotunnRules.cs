using System.Collections.Generic;

namespace Obladex.Pure
{
    // What Jotunn itself knows about one mod: the identity it was installed under, the attribute it
    // carries, and the plugin version it registers itself under.
    internal sealed class JotunnModFacts
    {
        public string Guid;
        public string Name;
        public SemVer Version;
        public int? Level;
        public int? Strictness;
    }

    // The part of Jotunn rule 2 this mod acts on: a local non-Jotunn mod whose NetworkCompatibility
    // attribute says it must exist, or must match, on the server.
    internal static class JotunnRules
    {
        internal const string JotunnGuid = "com.jotunn.jotunn";

        internal const int Unknown = 0;
        internal const int Present = 1;
        internal const int Absent = 2;

        // Jotunn.Configs.CompatibilityLevel, by its number. The numbers are Jotunn's own, not this
        // mod's policy.
        internal static string LevelName(int? level)
        {
            if (level == null) return "no NetworkCompatibility attribute";
            switch (level.Value)
            {
                case 0: return "NoNeedForSync";
                case 1: return "OnlySyncWhenInstalled";
                case 2: return "EveryoneMustHaveMod";
                case 3: return "ClientMustHaveMod";
                case 4: return "ServerMustHaveMod";
                case 5: return "VersionCheckOnly";
                case 6: return "NotEnforced";
                default: return "level " + level.Value;
            }
        }

        // Jotunn.Configs.VersionStrictness, by its number.
        internal static string StrictnessName(int? strictness)
        {
            if (strictness == null) return "";
            switch (strictness.Value)
            {
                case 0: return "None";
                case 1: return "Major";
                case 2: return "Minor";
                case 3: return "Patch";
                default: return "strictness " + strictness.Value;
            }
        }

        // The entries this mod adds to its own Hello. `alreadyListed` covers Jotunn's own mod entries,
        // introduced by a message id this mod does not cancel: a mod reported twice would be refused twice.
        internal static List<ModInfo> HelloEntries(SemVer? jotunnVersion,
            IEnumerable<JotunnModFacts> mods, ICollection<string> alreadyListed)
        {
            List<ModInfo> list = new List<ModInfo>();
            HashSet<string> done = new HashSet<string>(System.StringComparer.Ordinal);
            if (alreadyListed != null)
                foreach (string g in alreadyListed) done.Add(g);

            if (jotunnVersion != null && done.Add(JotunnGuid))
            {
                list.Add(new ModInfo(JotunnGuid, "Jotunn", jotunnVersion.Value, ModRequirement.NotChecked, VersionMatch.Any, null));
            }
            if (mods != null)
            {
                foreach (JotunnModFacts m in mods)
                {
                    if (m == null || string.IsNullOrEmpty(m.Guid)) continue;
                    if (done.Add(m.Guid))
                    {
                        list.Add(new ModInfo(m.Guid, m.Name, m.Version, ModRequirement.NotChecked, VersionMatch.Any, null));
                    }
                }
            }
            return list;
        }

        // The server's answer for one Hello: present on the server, absent from it, or not said.
        internal static int ServerAnswer(bool serverModsKnown, bool inHello, bool? jotunnSays)
        {
            if (inHello) return Present;
            if (jotunnSays == true) return Present;
            if (!serverModsKnown) return Unknown;
            return Absent;
        }

        // What the join report's Copy button carries for one local mod: "<guid> <name> <version>,
        // Jotunn rule: <level>, versions <strictness>". The strictness part is not included when
        // there is no rule to attach it to.
        internal static string ReportLine(JotunnModFacts m)
        {
            string level = LevelName(m.Level);
            string strictness = StrictnessName(m.Strictness);
            return m.Guid + " " + m.Name + " " + m.Version.ToString()
                + ", Jotunn rule: " + level
                + (strictness.Length > 0 ? ", versions " + strictness : "");
        }

        // Where a local Jotunn mod and the server's mod list disagree: absent from it, or at a
        // different version. Returns texts only when the server runs Jotunn, which is how Jotunn
        // itself knows the mod: another framework mod's local rule is not checked over this link.
        internal static List<string> ServerDifferences(IEnumerable<JotunnModFacts> local, IEnumerable<ModInfo> server)
        {
            List<string> list = new List<string>();
            if (local == null || server == null) return list;

            Dictionary<string, ModInfo> byGuid = new Dictionary<string, ModInfo>(System.StringComparer.Ordinal);
            foreach (ModInfo m in server)
            {
                if (m != null && !byGuid.ContainsKey(m.Guid)) byGuid.Add(m.Guid, m);
            }
            if (!byGuid.ContainsKey(JotunnGuid)) return list;

            foreach (JotunnModFacts m in local)
            {
                if (m == null) continue;
                ModInfo theirs;
                if (!byGuid.TryGetValue(m.Guid, out theirs))
                {
                    list.Add("Jotunn mod " + m.Name + " " + m.Version + " is not on the server (Jotunn rule: "
                        + LevelName(m.Level) + ").");
                    continue;
                }
                if (!theirs.Version.Equals(m.Version))
                {
                    list.Add("Jotunn mod " + m.Name + ": server has " + theirs.Version + ", you have " + m.Version
                        + " (Jotunn rule: " + LevelName(m.Level) + (m.Strictness != null ? ", versions " + StrictnessName(m.Strictness) : "") + ").");
                }
            }
            return list;
        }
    }
}
