/*
 * Mod compatibility at join: each side announces its mods in a Hello (Pure HelloCodec) on a
 * handshake channel. A client sends its Hello when it reaches the server; the server keeps the
 * client's list, answers with its own and, when Pure Compatibility finds problems, sends the
 * reject block (RejectCodec) and ends the connection. A content report (HelloExtCodec) follows each
 * Hello; the server adds ContentCheck's problems with the client's report to the refusal. The
 * client keeps the server's list (ServerHas, ServerVersion) and raises ServerModsKnown, also when
 * the server's PeerInfo comes with no list before it (the server has no Obladex).
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Obladex.Content;
using Obladex.Core;
using Obladex.Net;
using Obladex.Pure;
using Obladex.UI;

namespace Obladex.Compat;

/// <summary>The local mods announced at join, and what the other side announced.</summary>
public static class ModCompat
{
    private const string HelloChannel = "obladex.hello";
    private const string RejectChannel = "obladex.reject";

    private static readonly List<ModInfo> Capabilities = new List<ModInfo>();
    private static readonly Dictionary<NetPeer, Hello> Clients = new Dictionary<NetPeer, Hello>();
    private static List<ModInfo> _serverMods = new List<ModInfo>();
    private static bool _serverKnown;
    private static bool _serverRunsObladex;
    private static Channel _hello;
    private static Channel _reject;

    /// <summary>Raised on a client once the server's mod list has arrived (or the server has no Obladex).</summary>
    public static event Action ServerModsKnown;

    internal static void Init()
    {
        if (!Patches.Apply("Compat", new List<PatchSpec> { PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }, PatchKind.Postfix, typeof(ModCompat), nameof(PeerInfoPostfix)) }, new List<MemberInfoCheck> { MemberInfoCheck.Module("Net") })) return;
        _hello = RuneNet.Register(HelloChannel, OnHello, new ChannelOptions { Handshake = true });
        _reject = RuneNet.Register(RejectChannel, OnReject, new ChannelOptions { Handshake = true, Direction = ChannelDirection.ServerToClient });
        RuneNet.PeerConnected += OnPeerConnected;
        RuneNet.PeerDisconnected += peer => Clients.Remove(peer);
    }

    /// <summary>Adds a line to the local Hello for a feature other peers may ask about.</summary>
    public static void AddCapability(ModInfo capability)
    {
        if (capability == null) throw new ArgumentNullException("capability");
        Capabilities.RemoveAll(c => c.Guid == capability.Guid);
        Capabilities.Add(capability);
    }

    /// <summary>What this process announces: Obladex, the capabilities, the plug-ins marked [ObladexMod] and the mods Jotunn manages.</summary>
    public static List<ModInfo> LocalMods
    {
        get
        {
            var list = new List<ModInfo> { new ModInfo(Compatibility.ObladexGuid, "Obladex", SemVer.Parse(ObladexPlugin.Version), ModRequirement.VersionCheckOnly, VersionMatch.Major) { PackageId = Compatibility.ObladexPackage } };
            list.AddRange(Capabilities);
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Metadata == null || info.Instance == null) continue;
                var mark = (ObladexModAttribute)Attribute.GetCustomAttribute(info.Instance.GetType(), typeof(ObladexModAttribute));
                if (mark == null) continue;
                SemVer version, minimum;
                SemVer.TryParse(info.Metadata.Version == null ? null : info.Metadata.Version.ToString(), out version);
                list.Add(new ModInfo(info.Metadata.GUID, info.Metadata.Name, version, mark.Requirement, mark.VersionRule,
                    SemVer.TryParse(mark.MinimumOtherVersion, out minimum) ? minimum : (SemVer?)null) { PackageId = mark.ThunderstorePackage });
            }
            var listed = new List<string>();
            foreach (ModInfo m in list) listed.Add(m.Guid);
            list.AddRange(JotunnInterop.HelloEntries(listed));
            return list;
        }
    }

    /// <summary>The server's announced mods; on the server, its own.</summary>
    public static IList<ModInfo> ServerMods { get { return Session.IsClient ? _serverMods : LocalMods; } }

    public static bool IsServerModsKnown { get { return !Session.IsClient || _serverKnown; } }

    public static bool ServerRunsObladex { get { return !Session.IsClient || _serverRunsObladex; } }

    public static SemVer? ServerVersion(string guid)
    {
        foreach (ModInfo m in ServerMods) if (m.Guid == guid) return m.Version;
        return null;
    }

    public static ServerModState ServerHas(string guid)
    {
        bool inHello = ServerVersion(guid) != null;
        return (ServerModState)JotunnRules.ServerAnswer(IsServerModsKnown, inHello, inHello ? null : JotunnInterop.IsModuleOnServer(guid));
    }

    public static bool ClientHasObladex(NetPeer peer) { return peer != null && (peer.IsLocal || Clients.ContainsKey(peer)); }

    public static SemVer? ClientObladexVersion(NetPeer peer)
    {
        if (peer != null && peer.IsLocal) return SemVer.Parse(ObladexPlugin.Version);
        Hello hello;
        return peer != null && Clients.TryGetValue(peer, out hello) ? hello.LibraryVersion : (SemVer?)null;
    }

    public static List<ModInfo> ClientMods(NetPeer peer)
    {
        if (peer != null && peer.IsLocal) return LocalMods;
        Hello hello;
        return peer != null && Clients.TryGetValue(peer, out hello) ? hello.Mods : new List<ModInfo>();
    }

    /// <summary>Loaded plug-ins that depend on Obladex but announce nothing.</summary>
    public static List<string> ObladexDependents() { return Plugins(true); }

    /// <summary>Loaded plug-ins that neither are Obladex, depend on it nor are announced.</summary>
    public static List<string> OtherPlugins() { return Plugins(false); }

    private static List<string> Plugins(bool dependents)
    {
        var announced = new HashSet<string>();
        foreach (ModInfo m in LocalMods) announced.Add(m.Guid);
        var lines = new List<string>();
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info.Metadata == null || announced.Contains(info.Metadata.GUID)) continue;
            bool uses = false;
            if (info.Dependencies != null)
                foreach (BepInDependency d in info.Dependencies) uses |= d.DependencyGUID == Compatibility.ObladexGuid;
            if (uses == dependents) lines.Add(info.Metadata.GUID + " " + info.Metadata.Name + " " + info.Metadata.Version);
        }
        return lines;
    }

    internal static void OnSessionStarted()
    {
        Clients.Clear();
        _serverMods = new List<ModInfo>();
        _serverKnown = false;
        _serverRunsObladex = false;
    }

    private static ZPackage HelloPackage()
    {
        var hello = new Hello { HandshakeProtocol = HelloCodec.CurrentProtocol, LibraryVersion = SemVer.Parse(ObladexPlugin.Version), Mods = LocalMods };
        var package = new ZPackage();
        package.Write(HelloCodec.Write(hello));
        package.Write(HelloExtCodec.Write(ContentReport()));
        return package;
    }

    // The content report after the hello: what the mods added, and from the server its join policy.
    private static HelloExt ContentReport()
    {
        bool server = RuneNet.IsServer;
        return new HelloExt { Kind = server ? HelloExtKind.Announce : HelloExtKind.Offer, Content = ContentModule.Fingerprint,
            ContentNames = new List<ContentEntry>(ContentModule.Entries), Policy = server ? ContentMismatchPolicy.Refuse : (ContentMismatchPolicy?)null };
    }

    // A client announces itself as soon as it reaches the server.
    private static void OnPeerConnected(NetPeer peer)
    {
        if (Session.IsClient && peer.IsServer) _hello.Send(peer, HelloPackage(), true);
    }

    // A package too short to hold its length, or with a negative one, reads as no bytes: the codecs report it unreadable.
    private static byte[] Bytes(ZPackage message)
    {
        try { return message.ReadByteArray(); }
        catch (Exception e) when (e is System.IO.EndOfStreamException || e is ArgumentException) { return new byte[0]; }
    }

    private static void OnHello(NetPeer from, ZPackage message)
    {
        Hello hello;
        string error;
        if (!HelloCodec.TryRead(Bytes(message), out hello, out error))
        {
            Log.Warn("Unreadable mod list from " + from + ": " + error);
            return;
        }
        if (!RuneNet.IsServer)
        {
            _serverMods = hello.Mods;
            _serverKnown = true;
            _serverRunsObladex = true;
            foreach (CompatibilityProblem p in Compatibility.Evaluate(_serverMods, LocalMods)) Log.Warn("Mod mismatch with the server: " + p.Message);
            SafeEvents.Invoke(ServerModsKnown, "ModCompat.ServerModsKnown");
            return;
        }
        Clients[from] = hello;
        _hello.Send(from, HelloPackage(), true);
        List<CompatibilityProblem> problems = hello.HandshakeProtocol != HelloCodec.CurrentProtocol
            ? new List<CompatibilityProblem> { Compatibility.HandshakeMismatchProblem(SemVer.Parse(ObladexPlugin.Version), hello.LibraryVersion) }
            : Compatibility.Evaluate(LocalMods, hello.Mods);
        // The client's content report, when it sent one, against the server's.
        HelloExt ext = null;
        ContentVerdict content = message.GetPos() < message.Size() && !HelloExtCodec.TryRead(Bytes(message), out ext, out error)
            ? ContentCheck.Failed(error)
            : ContentCheck.Decide(ContentModule.Fingerprint, ext == null ? null : ext.Content, true, hello.LibraryVersion, ContentMismatchPolicy.Refuse);
        problems.AddRange(content.Problems);
        if (problems.Count == 0) return;
        Log.Warn("Refused " + from + ":\n" + JoinReport.RejectText(problems));
        var block = new ZPackage();
        block.Write(RejectCodec.Write(new RejectBlock { Problems = problems, Ext = content.Problems.Count > 0 ? ContentReport() : null }, RuneNet.Limits.MaxMessageBytes - 64));
        _reject.Send(from, block, true);
        if (from.Peer != null && ZNet.instance != null) ZNet.instance.Disconnect(from.Peer);
    }

    // The server answers a hello before its PeerInfo: a client with no mod list by then knows the server has no Obladex.
    private static void PeerInfoPostfix(ZNet __instance)
    {
        if (__instance.IsServer() || !Session.IsClient || _serverKnown) return;
        _serverKnown = true;
        Log.Info("The server sent no mod list before its PeerInfo: it has no Obladex.");
        SafeEvents.Invoke(ServerModsKnown, "ModCompat.ServerModsKnown");
    }

    // The server refused this client: show why.
    private static void OnReject(NetPeer from, ZPackage message)
    {
        RejectBlock block;
        string error;
        if (!RejectCodec.TryRead(Bytes(message), out block, out error)) { Log.Warn("Unreadable refusal from the server: " + error); return; }
        string text = JoinReport.ScreenText(block.Problems);
        Log.Error("The server refused the join:\n" + text);
        GameMessages.Center(text);
        JoinErrorScreen.Last = block;
        FejdStartup screen = FejdStartup.instance;
        if (screen == null) return;
        if (JotunnInterop.Loaded) JotunnInterop.PutObladexReportFirst(screen);
        if (!screen.m_connectionFailedPanel.activeSelf) screen.m_connectionFailedPanel.SetActive(true);
        JoinErrorScreen.Update(screen, true);
    }
}
