/*
 * Groups content entries by the mod that declared them, then sorts and deduplicates each group.
 * Each group is reduced to a 64-bit hash plus an entry count, so each side's catalogue can be
 * compared cheaply. DifferingOwners compares two such hash sets. ContentCheck.Decide turns that
 * list, the client's library version and the mismatch policy into a ContentVerdict. Diff goes back
 * to the raw entries to show which names only one side has. Hashing and diffing share the private
 * Group step, so both work on the same sorted, repeat-free, ordinally compared lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obladex.Pure
{
    // The content fingerprint: what catalogues each mod declared, hashed per mod. Plain .NET,
    // so the unit tests reach it.
    public static class ContentFingerprint
    {
        // Per declaring mod: SHA-256 over the sorted kind and name of each entry, the first
        // eight bytes read little-endian, together with the entry count.
        public static ContentHashes Compute(IEnumerable<ContentEntry> entries)
        {
            var hashes = new ContentHashes();
            // Group drops entries with a null owner or name and removes repeats, so input order
            // and duplicate declarations change neither a hash nor a count.
            foreach (KeyValuePair<string, List<ContentEntry>> group in Group(entries))
            {
                List<ContentEntry> owned = group.Value;
                using (SHA256 sha = SHA256.Create())
                {
                    var packed = new List<byte>();
                    foreach (ContentEntry e in owned)
                    {
                        // Each entry adds its kind byte, its UTF-8 name and a zero byte, in the
                        // sorted order Group left.
                        packed.Add((byte)e.Kind);
                        packed.AddRange(Encoding.UTF8.GetBytes(e.Name));
                        packed.Add(0);
                    }
                    byte[] hash = sha.ComputeHash(packed.ToArray());
                    ulong h = 0;
                    // Byte 7 is shifted in first and ends up highest, byte 0 lowest: hash bytes 01
                    // 02 03 04 05 06 07 08 give 0x0807060504030201.
                    for (int i = 7; i >= 0; i--)
                    {
                        h = (h << 8) | hash[i];
                    }
                    // Count is the deduplicated entry count, so a side that declares the same name
                    // twice still agrees with one that declares it once.
                    hashes.Owners[group.Key] = new OwnerHash { Hash = h, Count = owned.Count };
                }
            }
            return hashes;
        }

        /// <summary>
        /// Builds a new dictionary from the given hashes. A null argument or null Owners yields an
        /// empty set instead of throwing. Adding or removing owners on the copy leaves the source
        /// dictionary unchanged.
        /// </summary>
        internal static ContentHashes Copy(ContentHashes hashes)
        {
            var copy = new ContentHashes();
            if (hashes != null && hashes.Owners != null)
            {
                foreach (KeyValuePair<string, OwnerHash> pair in hashes.Owners)
                {
                    if (pair.Key != null)
                    {
                        copy.Owners[pair.Key] = pair.Value;
                    }
                }
            }
            return copy;
        }

        // The mods both sides fingerprinted whose hash or entry count differs, sorted
        // ordinally. A mod only one side has is not listed.
        public static List<string> DifferingOwners(ContentHashes a, ContentHashes b)
        {
            var differing = new List<string>();
            // Any null side yields an empty list, which Decide reads as matching content.
            if (a == null || b == null || a.Owners == null || b.Owners == null)
            {
                return differing;
            }
            // Only a's owners are walked. Example: a has x (hash H, 3 entries) and y, and b has x
            // (hash H, 4 entries). The counts differ, so the result is [x], and y is skipped
            // because b lacks it.
            foreach (KeyValuePair<string, OwnerHash> mine in a.Owners)
            {
                OwnerHash theirs;
                if (b.Owners.TryGetValue(mine.Key, out theirs) &&
                    (theirs.Hash != mine.Value.Hash || theirs.Count != mine.Value.Count))
                {
                    differing.Add(mine.Key);
                }
            }
            // The ordinal sort keeps the order independent of dictionary layout, so Decide's
            // Reason and problem list come out the same each run.
            differing.Sort(StringComparer.Ordinal);
            return differing;
        }

        // For the lines the log shows when a fingerprint does not match. The result is sorted
        // by owner, and every owner the caller names comes back even when no entry went
        // unmatched, with both lists empty. An owner neither side catalogued has no entries
        // either, so it reads the same as agreement.
        public static List<ContentDifference> Diff(IEnumerable<ContentEntry> server,
            IEnumerable<ContentEntry> client, ICollection<string> owners)
        {
            // Both sides go through Group, so the lists are sorted by kind then name and free of
            // repeats, and the counts recorded below are those deduplicated counts.
            Dictionary<string, List<ContentEntry>> serverCatalogue = Group(server);
            Dictionary<string, List<ContentEntry>> clientCatalogue = Group(client);
            var names = new List<string>();
            // Repeated and null owners are dropped, and a null collection gives an empty result.
            if (owners != null)
            {
                foreach (string owner in owners)
                {
                    if (owner != null && !names.Contains(owner))
                    {
                        names.Add(owner);
                    }
                }
            }
            names.Sort(StringComparer.Ordinal);
            var result = new List<ContentDifference>();
            foreach (string owner in names)
            {
                List<ContentEntry> serverEntries;
                // An owner missing from one side's catalogue counts as having no entries there, so
                // everything the other side has shows as only on that side.
                if (!serverCatalogue.TryGetValue(owner, out serverEntries))
                {
                    serverEntries = new List<ContentEntry>();
                }
                List<ContentEntry> clientEntries;
                if (!clientCatalogue.TryGetValue(owner, out clientEntries))
                {
                    clientEntries = new List<ContentEntry>();
                }
                // Set lookups use ContentEntry's ordinal equality. Example: the server has entries
                // A and B and the client has B and C, all of one kind. OnlyOnServer gets A,
                // OnlyOnClient gets C, and both counts are 2.
                var onClient = new HashSet<ContentEntry>(clientEntries);
                var onServer = new HashSet<ContentEntry>(serverEntries);
                var difference = new ContentDifference { Owner = owner, ServerCount = serverEntries.Count, ClientCount = clientEntries.Count };
                foreach (ContentEntry e in serverEntries)
                {
                    if (!onClient.Contains(e))
                    {
                        difference.OnlyOnServer.Add(e);
                    }
                }
                foreach (ContentEntry e in clientEntries)
                {
                    if (!onServer.Contains(e))
                    {
                        difference.OnlyOnClient.Add(e);
                    }
                }
                result.Add(difference);
            }
            return result;
        }

        /// <summary>
        /// Returns, per owner, a list sorted by CompareKindName that holds one entry per kind and
        /// name.
        /// </summary>
        private static Dictionary<string, List<ContentEntry>> Group(IEnumerable<ContentEntry> entries)
        {
            var grouped = new Dictionary<string, List<ContentEntry>>(StringComparer.Ordinal);
            if (entries == null)
            {
                return grouped;
            }
            foreach (ContentEntry e in entries)
            {
                if (e.Owner == null || e.Name == null)
                {
                    continue;
                }
                List<ContentEntry> owned;
                if (!grouped.TryGetValue(e.Owner, out owned))
                {
                    grouped[e.Owner] = owned = new List<ContentEntry>();
                }
                owned.Add(e);
            }
            // Copies the keys first, because storing the new list under an existing key while
            // enumerating Keys would invalidate the enumerator.
            foreach (string owner in new List<string>(grouped.Keys))
            {
                List<ContentEntry> owned = grouped[owner];
                owned.Sort(CompareKindName);
                var unique = new List<ContentEntry>(owned.Count);
                foreach (ContentEntry e in owned)
                {
                    // Sorting puts equal kind-and-name pairs next to each other, so comparing with
                    // the last kept entry is enough, and the first of each run is kept. Within one
                    // owner, equal kind and name means equal entries.
                    if (unique.Count == 0 || CompareKindName(unique[unique.Count - 1], e) != 0)
                    {
                        unique.Add(e);
                    }
                }
                grouped[owner] = unique;
            }
            return grouped;
        }

        private static int CompareKindName(ContentEntry a, ContentEntry b)
        {
            // Orders by the kind's byte value, then by ordinal name.
            int byKind = ((byte)a.Kind).CompareTo((byte)b.Kind);
            return byKind != 0 ? byKind : string.CompareOrdinal(a.Name, b.Name);
        }
    }

    // The hashes per declaring mod, keyed by owner guid.
    public sealed class ContentHashes
    {
        /// <summary>
        /// Keys compare ordinally, so owner guids that differ in case are separate mods.
        /// </summary>
        public Dictionary<string, OwnerHash> Owners = new Dictionary<string, OwnerHash>(StringComparer.Ordinal);
    }

    // The entries behind one mod whose hashes differ: the counts on each side and what only
    // one side has.
    public sealed class ContentDifference
    {
        public string Owner;
        /// <summary>
        /// Counts taken after Group removes repeats and entries with a null owner or name, not the
        /// raw input sizes.
        /// </summary>
        public int ServerCount;
        public int ClientCount;
        public List<ContentEntry> OnlyOnServer = new List<ContentEntry>();
        public List<ContentEntry> OnlyOnClient = new List<ContentEntry>();
    }

    // The outcome of a content check with the differences behind it.
    public sealed class ContentReport
    {
        public ContentState State;
        public List<ContentDifference> Differences = new List<ContentDifference>();
    }

    #region decision

    // What the content check decided, for the caller to apply.
    public sealed class ContentVerdict
    {
        public ContentState State;
        /// <summary>
        /// Decide sets this from the policy, and Failed always sets it. A client that sent no hello
        /// is never refused.
        /// </summary>
        public bool Refuse;
        /// <summary>
        /// Set when the client should have sent a content report but none could be used.
        /// </summary>
        public bool ProtocolError;
        public string Reason;
        /// <summary>
        /// Filled only when Refuse is true, so a verdict that admits the client carries a reason
        /// but no problems.
        /// </summary>
        public List<CompatibilityProblem> Problems = new List<CompatibilityProblem>();
        /// <summary>
        /// Empty unless Decide gets as far as the hash comparison.
        /// </summary>
        public List<string> DifferingOwners = new List<string>();
    }

    // The content check end to end over the pure parts, so the decision and the problems it
    // reports are tested where the game is not loaded.
    public static class ContentCheck
    {
        /// <summary>
        /// Steps run in order, and each returns early: missing hello, then missing client report,
        /// then hash comparison. The policy only affects Refuse and Problems. State and Reason come
        /// out the same under either policy.
        /// </summary>
        public static ContentVerdict Decide(ContentHashes server, ContentHashes client,
            bool clientSentHello, SemVer clientLibrary, ContentMismatchPolicy policy,
            Func<string, string> ownerName = null)
        {
            var v = new ContentVerdict();
            bool refuse = policy == ContentMismatchPolicy.Refuse;
            if (!clientSentHello)
            {
                // no Obladex on the client: the content rules live in the mods,
                // so nothing here decides anything
                v.State = ContentState.Unknown;
                v.Reason = "the client has no Obladex; the mod rules decide";
                return v;
            }
            if (client == null)
            {
                // the client sent its handshake but no content report; a report from 1.1.0 on
                // always comes before PeerInfo, so its absence after PeerInfo means it could not
                // build one
                v.State = ContentState.Unknown;
                v.Refuse = refuse;
                // Below SinceVersion the missing report is expected, so the problem asks for a
                // newer library. At or above it the report should have arrived, so the case is a
                // protocol error.
                if (clientLibrary < HelloExt.SinceVersion)
                {
                    v.Reason = "the client's Obladex " + clientLibrary + " sends no content report (older than " +
                               HelloExt.SinceVersion + ")";
                    if (refuse)
                    {
                        v.Problems.Add(OldObladexProblem(clientLibrary));
                    }
                }
                else
                {
                    v.ProtocolError = true;
                    v.Reason = "content report not received before PeerInfo";
                    if (refuse)
                    {
                        v.Problems.Add(ProtocolErrorProblem());
                    }
                }
                return v;
            }
            // A null server set compares as empty, which lists no owners, so the result is Same. A
            // null client was already handled above.
            v.DifferingOwners = ContentFingerprint.DifferingOwners(server ?? new ContentHashes(), client);
            if (v.DifferingOwners.Count == 0)
            {
                v.State = ContentState.Same;
                v.Reason = "content is the same";
                return v;
            }
            v.State = ContentState.Different;
            v.Refuse = refuse;
            v.Reason = "content differs for " + string.Join(", ", v.DifferingOwners.ToArray());
            if (refuse)
            {
                // Example: owner m has 12 entries on the server and 10 on the client, so the
                // problem reads server 12 entries, you 10.
                foreach (string owner in v.DifferingOwners)
                {
                    OwnerHash mine;
                    if (server == null || !server.Owners.TryGetValue(owner, out mine))
                    {
                        mine = new OwnerHash();
                    }
                    OwnerHash theirs;
                    // The lookup finds the owner here, since DifferingOwners lists only owners
                    // that both sides have.
                    client.Owners.TryGetValue(owner, out theirs);
                    v.Problems.Add(ContentProblem(owner, Name(ownerName, owner), mine.Count, theirs.Count));
                }
            }
            return v;
        }

        // The check stopped partway (a flat buffer that refuses the content report, a
        // fingerprint that cannot be read): the join stops instead of stalling on PeerInfo.
        internal static ContentVerdict Failed(string why)
        {
            // Unlike Decide, this refuses whatever the policy says and always adds the
            // protocol-error problem.
            var v = new ContentVerdict { State = ContentState.Unknown, Refuse = true, ProtocolError = true,
                Reason = "content check failed: " + why };
            v.Problems.Add(ProtocolErrorProblem());
            return v;
        }

        internal static CompatibilityProblem ContentProblem(string owner, string name, int serverCount, int clientCount)
        {
            // The message uses the resolved display name and both counts, with the server's count
            // first as Decide passes it.
            return new CompatibilityProblem(owner,
                name + ": the server's content differs from yours (server " + serverCount + " entries, you " +
                clientCount + "). Same mod version but different items/pieces; check both sides' config.",
                ProblemAction.ContentDiffers, name, null, null);
        }

        internal static CompatibilityProblem OldObladexProblem(SemVer clientLibrary)
        {
            return new CompatibilityProblem(Compatibility.ObladexGuid,
                "Install Obladex " + HelloExt.SinceVersion + " or newer: this server checks mod content",
                ProblemAction.ChangeVersion, "Obladex", HelloExt.SinceVersion, clientLibrary)
            {
                PackageId = Compatibility.ObladexPackage
            };
        }

        internal static CompatibilityProblem ProtocolErrorProblem()
        {
            return new CompatibilityProblem(Compatibility.ObladexGuid,
                "Obladex: the server did not get your content report before the join (join protocol error). " +
                "Try again; if it repeats, send both logs to the server admin.");
        }

        private static string Name(Func<string, string> ownerName, string owner)
        {
            // Falls back to the guid when no resolver is given, when it returns null or empty, or
            // when it throws, so a lookup failure cannot stop the check.
            if (ownerName == null)
            {
                return owner;
            }
            try
            {
                string name = ownerName(owner);
                return string.IsNullOrEmpty(name) ? owner : name;
            }
            catch (Exception)
            {
                return owner;
            }
        }
    }
    #endregion
}
