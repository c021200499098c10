/*
 * Checks mod package ids of the form namespace-name and builds from them two mod page links and an
 * id taken from an install folder. An id is valid when it has 1 to 128 characters, exactly one
 * dash with text on both sides, and otherwise only ASCII letters, digits and underscores;
 * "Foo-Bar_2" splits into "Foo" and "Bar_2", while "-Bar", "Foo-" and "a-b-c" fail.
 */
using System;

namespace Obladex.Pure
{
    public static class PackageIds
    {
        public const int MaxLength = 128;

        public static bool IsValid(string id)
        {
            string a, b;
            return TrySplit(id, out a, out b);
        }

        public static bool TrySplit(string id, out string ns, out string name)
        {
            // Both outputs stay null whenever the id is rejected.
            ns = null;
            name = null;
            if (string.IsNullOrEmpty(id) || id.Length > MaxLength)
                return false;
            int dash = id.IndexOf('-');
            if (dash <= 0 || dash == id.Length - 1)
                return false;
            if (id.IndexOf('-', dash + 1) >= 0)
                return false;
            for (int i = 0; i < id.Length; i++)
            {
                if (i == dash)
                    continue;
                char c = id[i];
                bool ok = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z'
                    || c >= '0' && c <= '9' || c == '_';
                if (!ok)
                    return false;
            }
            ns = id.Substring(0, dash);
            name = id.Substring(dash + 1);
            return true;
        }

        /// <summary>
        /// Returns null for an invalid id; ThunderstoreUrl does the same.
        /// </summary>
        public static string HexiumUrl(string id)
        {
            string ns, name;
            if (!TrySplit(id, out ns, out name))
                return null;
            return "https://valheim.hexium.gg/mods/" + ns + "/" + name;
        }

        public static string ThunderstoreUrl(string id)
        {
            string ns, name;
            if (!TrySplit(id, out ns, out name))
                return null;
            return "https://thunderstore.io/c/valheim/p/" + ns + "/" + name + "/";
        }

        // BepInEx folder "ns-name" plus manifest name; the name part must match the manifest.
        public static string FromInstallFolder(string folderName, string manifestName)
        {
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrEmpty(manifestName))
                return null;
            string id = folderName;
            string ns, name;
            if (!TrySplit(id, out ns, out name))
                return null;
            // Ordinal compare, so case must match too: folder "Foo-Tools" with manifest name
            // "tools" gives null.
            if (!string.Equals(name, manifestName, StringComparison.Ordinal))
                return null;
            return id;
        }
    }
}
