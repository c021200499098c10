/*
 * Compares a server's mods with a client's or with the connected players', and turns each mismatch
 * into a message and a fix. Evaluate indexes both lists by GUID, then walks the server's mods for
 * ones the client lacks or runs at a version failing the stricter match rule or a minimum, and
 * then the client's mods for ones the server needs but lacks. Each problem carries an action, the
 * needed and installed versions and a package id, so a menu can offer a one-click fix. ModMatrix
 * builds the admin view: one row per mod with per-player counts, and one player's differences as
 * text.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
  public sealed class ModInfo
  {
    public ModInfo(string guid, string name, SemVer version, ModRequirement requirement,
      VersionMatch match, SemVer? minimumOther = null)
    {
      // A null GUID throws; an empty one is accepted here, but Index, and so Evaluate, skips it.
      Guid = guid ?? throw new ArgumentNullException(nameof(guid));
      // A null or empty name falls back to the GUID, so messages always have a name to show.
      Name = string.IsNullOrEmpty(name) ? guid : name;
      Version = version;
      Requirement = requirement;
      Match = match;
      MinimumOtherVersion = minimumOther;
    }

    public string Guid;
    public string Name;
    public SemVer Version;
    public ModRequirement Requirement;
    public VersionMatch Match;
    // The lowest version of this mod the other side will talk to at all.
    public SemVer? MinimumOtherVersion;
    // The package id of this mod, passed on to the problems found for it. Not
    // used by the compatibility matching itself.
    public string PackageId;
  }

  public sealed class CompatibilityProblem
  {
    public readonly string Guid;
    public readonly string Message;
    public readonly ProblemAction Action;
    // The mod's display name, for building links and button text.
    public readonly string ModName;
    // The version the server asks for (Install / ChangeVersion / Update) or the
    // lowest version of this mod the other side accepts (ServerUpdate), and the
    // version installed on this client (Remove).
    public readonly SemVer? Needed;
    public readonly SemVer? Installed;
    // The package id of this mod, for links.
    public string PackageId;

    /// <summary>
    /// This overload offers no fix: Action is Other, both versions are null and the GUID serves as
    /// the name.
    /// </summary>
    public CompatibilityProblem(string guid, string message)
    {
      Guid = guid;
      Message = message;
      Action = ProblemAction.Other;
      ModName = guid;
    }

    public CompatibilityProblem(string guid, string message, ProblemAction action, string modName,
      SemVer? needed, SemVer? installed)
    {
      Guid = guid;
      Message = message;
      Action = action;
      ModName = string.IsNullOrEmpty(modName) ? guid : modName;
      Needed = needed;
      Installed = installed;
    }

    public override string ToString() { return Message; }
  }

  public static class Compatibility
  {
    // GUID the handshake reports its Obladex version under. Kept here so the
    // client menu can match a problem to the mod it should point at.
    internal const string ObladexGuid = "dalsalix.obladex";
    // Package id of Obladex itself.
    internal const string ObladexPackage = "DALSALIX-Obladex";

    /// <summary>
    /// Exact needs the whole version equal; Minor matches 1.2.3 with 1.2.9; Major matches 1.2.0
    /// with 1.9.0; any other rule matches every pair.
    /// </summary>
    public static bool VersionsMatch(SemVer a, SemVer b, VersionMatch match)
    {
      switch (match)
      {
        case VersionMatch.Exact: return a.Equals(b);
        case VersionMatch.Minor: return a.Major == b.Major && a.Minor == b.Minor;
        case VersionMatch.Major: return a.Major == b.Major;
        default: return true;
      }
    }

    /// <summary>
    /// Takes the lower enum value, which picks the stricter rule only while VersionMatch gives
    /// stricter rules lower numbers; then Minor and Exact give Exact.
    /// </summary>
    public static VersionMatch Stricter(VersionMatch a, VersionMatch b) { return (VersionMatch)Math.Min((int)a, (int)b); }

    public static List<CompatibilityProblem> Evaluate(
      IEnumerable<ModInfo> serverMods,
      IEnumerable<ModInfo> clientMods)
    {
      List<CompatibilityProblem> problems = new List<CompatibilityProblem>();
      // A GUID listed twice keeps its last entry.
      Dictionary<string, ModInfo> server = Index(serverMods);
      Dictionary<string, ModInfo> client = Index(clientMods);

      foreach (ModInfo s in server.Values)
      {
        ModInfo c;
        if (!client.TryGetValue(s.Guid, out c))
        {
          // A missing mod the client need not have gives no problem; a required one gives Install
          // with Needed set to the server's version.
          if (s.Requirement == ModRequirement.EveryoneMustHave || s.Requirement == ModRequirement.ClientMustHave)
            // The server asks for this mod: installing it is the one-click fix.
            problems.Add(new CompatibilityProblem(s.Guid,
              s.Name + " " + s.Version + " is required by the server but is not installed. " +
              "Install " + s.Name + " " + s.Version + " to join.",
              ProblemAction.Install, s.Name, s.Version, null) { PackageId = s.PackageId });
          continue;
        }
        CheckPair(s, c, problems);
      }

      foreach (ModInfo c in client.Values)
      {
        // A client mod is reported only if the server lacks it and the mod needs the server side,
        // giving Remove with Installed set to the client's version.
        if (!server.ContainsKey(c.Guid) && (c.Requirement == ModRequirement.EveryoneMustHave || c.Requirement == ModRequirement.ServerMustHave))
          // The server does not have this mod: disabling it is the one-click fix.
          problems.Add(new CompatibilityProblem(c.Guid,
            c.Name + " " + c.Version + " is installed but the server does not have it. " +
            "Disable " + c.Name + " to join this server, or ask the server admin to install it.",
            ProblemAction.Remove, c.Name, null, c.Version) { PackageId = c.PackageId });
      }

      // Server-side problems come first, then client-only ones; an empty list means no mismatch
      // was found.
      return problems;
    }

    /// <summary>
    /// Once either side checks the mod, versions are compared even if the other side marks it
    /// NotChecked.
    /// </summary>
    private static void CheckPair(ModInfo s, ModInfo c, List<CompatibilityProblem> problems)
    {
      // A mod neither side checks is not compared.
      if (s.Requirement == ModRequirement.NotChecked && c.Requirement == ModRequirement.NotChecked) return;

      // The stricter rule of the two sides' own chosen versions rules when the
      // versions must match.
      VersionMatch rule = Stricter(s.Match, c.Match);
      // The server's package id is used, or the client's when the server gave none.
      string package = !string.IsNullOrEmpty(s.PackageId) ? s.PackageId : c.PackageId;
      // A mismatch under the rule gives one ChangeVersion problem and returns, so the minimum
      // checks are skipped for that mod.
      if (!VersionsMatch(s.Version, c.Version, rule))
      {
        problems.Add(new CompatibilityProblem(s.Guid,
          s.Name + ": server has " + s.Version + ", you have " + c.Version +
          " (" + RuleText(rule) + " must match). Install " + s.Name + " " + s.Version + " to join this server.",
          ProblemAction.ChangeVersion, s.Name, s.Version, c.Version) { PackageId = package });
        return;
      }

      // Minimum versions are checked once the versions match.
      if (s.MinimumOtherVersion.HasValue && c.Version < s.MinimumOtherVersion.Value)
        problems.Add(new CompatibilityProblem(s.Guid,
          s.Name + ": the server needs at least " + s.MinimumOtherVersion.Value +
          ", you have " + c.Version + ". Update " + s.Name + " to " + s.MinimumOtherVersion.Value + " or newer.",
          ProblemAction.Update, s.Name, s.MinimumOtherVersion.Value, c.Version) { PackageId = package });
      // Both minimum checks can fire for one mod. Example: server 2.3.0 and client 2.5.0 under
      // Major match, but the client's minimum 2.4.0 exceeds 2.3.0, so ServerUpdate is added with
      // Needed 2.4.0 and Installed holding the server's 2.3.0.
      if (c.MinimumOtherVersion.HasValue && s.Version < c.MinimumOtherVersion.Value)
        problems.Add(new CompatibilityProblem(s.Guid,
          s.Name + ": your version needs a server with at least " + c.MinimumOtherVersion.Value +
          ", the server has " + s.Version + ". Ask the server admin to update " + s.Name +
          " to " + c.MinimumOtherVersion.Value + " or newer.",
          ProblemAction.ServerUpdate, s.Name, c.MinimumOtherVersion.Value, s.Version) { PackageId = package });
    }

    /// <summary>
    /// Builds a ChangeVersion problem for a join handshake mismatch, with Obladex's own GUID and
    /// package id so the menu points at Obladex itself.
    /// </summary>
    internal static CompatibilityProblem HandshakeMismatchProblem(SemVer serverObladex, SemVer clientObladex)
    {
      return new CompatibilityProblem(ObladexGuid,
        HandshakeMismatch(serverObladex, clientObladex),
        ProblemAction.ChangeVersion, "Obladex", serverObladex, clientObladex) { PackageId = ObladexPackage };
    }

    internal static string HandshakeMismatch(SemVer serverObladex, SemVer clientObladex)
    {
      return "Obladex: the server has " + serverObladex + ", you have " + clientObladex +
        " (they use different join handshakes). Install Obladex " + serverObladex + " to join this server.";
    }

    /// <summary>
    /// Gives the wording used in version mismatch messages, with the same cases as VersionsMatch.
    /// </summary>
    private static string RuleText(VersionMatch rule)
    {
      switch (rule)
      {
        case VersionMatch.Exact: return "the full version";
        case VersionMatch.Minor: return "major and minor version";
        case VersionMatch.Major: return "the major version";
        default: return "any version";
      }
    }

    private static Dictionary<string, ModInfo> Index(IEnumerable<ModInfo> mods)
    {
      var dict = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
      if (mods == null) return dict;
      foreach (ModInfo m in mods)
      {
        if (m == null || string.IsNullOrEmpty(m.Guid)) continue;
        dict[m.Guid] = m;
      }
      return dict;
    }
  }

  // The mods a server runs set against its players' mods, pure (no game or
  // UnityEngine types) so it is testable: one row per mod, and whether one
  // client's own mods match the server's.
  internal sealed class ModMatrixRow
  {
    public string Guid = "";
    public string Name = "";
    public SemVer? ServerVersion;                    // null for a mod the server does not run
    public List<string> Different = new List<string>();  // "#n player ver" a copy that differs from ServerVersion
    public List<string> Missing = new List<string>();    // "#n" a player whose mods do not carry it
    public List<string> ExtraOn = new List<string>();    // "#n ver" any player that has it (when the server has not)
    public int PlayersKnown;     // players whose mods are known
    public int PlayersSame;      // of those, installed with the server's version
    public int PlayersUnknown;   // players whose mods are not known

    /// <summary>
    /// Example: a server mod that 2 of 3 known players run at the server's version, with one player
    /// missing it and one player unknown, gives "&lt;guid&gt;, server &lt;version&gt;, 2 of 3
    /// players same, missing: #4, unknown: 1".
    /// </summary>
    public string Describe()
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append(Guid);
      if (!string.Equals(Name, Guid, StringComparison.Ordinal)) sb.Append(' ').Append(Name);
      if (ServerVersion.HasValue)
      {
        sb.Append(", server ").Append(ServerVersion.Value)
          .Append(", ").Append(PlayersSame).Append(" of ").Append(PlayersKnown).Append(" players same");
        if (Different.Count > 0) sb.Append(", different: ").Append(string.Join(", ", Different.ToArray()));
        if (Missing.Count > 0) sb.Append(", missing: ").Append(string.Join(", ", Missing.ToArray()));
      }
      else
      {
        // Build fills no counts for a row without a server version, so only the players who have
        // the mod are listed.
        sb.Append(", not on the server, installed on: ").Append(string.Join(", ", ExtraOn.ToArray()));
      }
      if (PlayersUnknown > 0) sb.Append(", unknown: ").Append(PlayersUnknown);
      return sb.ToString();
    }
  }

  internal static class ModMatrix
  {
    // serverMods: what the server runs. peers: the connected processes; the
    // server process itself is skipped. Peers without a known mod list are
    // counted as unknown, never as different.
    public static List<ModMatrixRow> Build(IList<ModInfo> serverMods, IList<PeerSummary> peers)
    {
      // rows keeps display order: server mods in the server's order, then mods only players have,
      // in the order first seen; byGuid finds a row by GUID.
      List<ModMatrixRow> rows = new List<ModMatrixRow>();
      Dictionary<string, ModMatrixRow> byGuid = new Dictionary<string, ModMatrixRow>(StringComparer.Ordinal);
      if (serverMods != null)
      {
        foreach (ModInfo m in serverMods)
        {
          // A repeated GUID keeps its first entry here, unlike Compatibility.Index, where the last
          // wins.
          if (m == null || byGuid.ContainsKey(m.Guid)) continue;
          ModMatrixRow row = new ModMatrixRow { Guid = m.Guid, Name = m.Name ?? m.Guid, ServerVersion = m.Version };
          byGuid[m.Guid] = row;
          rows.Add(row);
        }
      }

      // The server process counts neither as a player nor as unknown.
      List<PeerSummary> clients = new List<PeerSummary>();
      if (peers != null)
        foreach (PeerSummary p in peers)
          if (p != null && !p.IsServerProcess) clients.Add(p);

      foreach (PeerSummary peer in clients)
      {
        // An unknown peer adds to PlayersUnknown of every server row and to no other list.
        bool known = peer.HasObladex && peer.ModsShown;
        Dictionary<string, ModInfo> have = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
        if (known && peer.Mods != null)
          foreach (ModInfo m in peer.Mods)
            if (m != null) have[m.Guid] = m;

        // Rows made by earlier peers for mods off the server are in this list too; the next line
        // skips them.
        foreach (ModMatrixRow row in rows)
        {
          if (!row.ServerVersion.HasValue) continue;   // judged against the server below
          if (!known) { row.PlayersUnknown++; continue; }
          row.PlayersKnown++;
          ModInfo copy;
          // A missing copy is recorded by player number only, a differing one also with the
          // player's name and version.
          if (!have.TryGetValue(row.Guid, out copy)) row.Missing.Add("#" + peer.Number);
          else if (copy.Version == row.ServerVersion.Value) row.PlayersSame++;
          else row.Different.Add("#" + peer.Number + " " + peer.PlayerName + " " + copy.Version);
        }

        if (known)
        {
          foreach (ModInfo m in have.Values)
          {
            // Extra mods share one row across peers: peers #2 and #5 both running a mod the server
            // lacks give one row with ExtraOn "#2 <version>" and "#5 <version>".
            if (byGuid.ContainsKey(m.Guid) && byGuid[m.Guid].ServerVersion.HasValue) continue;
            ModMatrixRow row;
            if (!byGuid.TryGetValue(m.Guid, out row))
            {
              row = new ModMatrixRow { Guid = m.Guid, Name = m.Name ?? m.Guid };
              byGuid[m.Guid] = row;
              rows.Add(row);
            }
            row.ExtraOn.Add("#" + peer.Number + " " + m.Version);
          }
        }
      }
      return rows;
    }

    // The differences between one client's own mods and the server's: missing
    // from the client, different versions, and installed only there.
    public static List<string> PeerDifferences(IList<ModInfo> serverMods, PeerSummary peer)
    {
      // A null peer gives an empty list, the same as a peer with no differences.
      List<string> result = new List<string>();
      if (peer == null) return result;
      // Here and on the next check, a single line says why nothing could be compared instead of
      // returning an empty list.
      if (!peer.HasObladex) { result.Add("no Obladex: mods unknown"); return result; }
      if (!peer.ModsShown) { result.Add("mods not shown (the answer was too large)"); return result; }

      Dictionary<string, ModInfo> have = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
      Dictionary<string, ModInfo> server = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
      if (serverMods != null)
        foreach (ModInfo m in serverMods)
          if (m != null) server[m.Guid] = m;
      if (peer.Mods != null)
        foreach (ModInfo m in peer.Mods)
          if (m != null) have[m.Guid] = m;

      foreach (ModInfo s in server.Values)
      {
        ModInfo c;
        if (!have.TryGetValue(s.Guid, out c)) result.Add("missing: " + s.Guid + " " + s.Version);
        else if (c.Version != s.Version) result.Add("different: " + s.Guid + " " + c.Version + " (server " + s.Version + ")");
      }
      // Every client mod the server lacks is listed, whatever its requirement, unlike Evaluate,
      // which reports only mods that need the server.
      foreach (ModInfo c in have.Values)
        if (!server.ContainsKey(c.Guid)) result.Add("not on the server: " + c.Guid + " " + c.Version);
      return result;
    }
  }
}
