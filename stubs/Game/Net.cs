/*
 * Stand-in for the game (a host program, not rebuilt): its network, with only the members the
 * project calls. Connections are in-process: a socket pair joins two ZRpc ends, ZRpc.Invoke
 * packs the arguments into a ZPackage and queues them, and ZNet.Update delivers the queue once a
 * frame to the handler the other end registered. ZRoutedRpc routes named calls over those
 * connections to one peer id or to everybody, as the game's server does. ZPackage is a real
 * binary reader/writer. ZDOMan keeps the world's objects (ZDO) in one store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream _stream;
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage() { Load(new byte[0]); }

    public ZPackage(byte[] data) { Load(data ?? new byte[0]); }

    private void Load(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(uint value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(ulong value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(double value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(byte value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? "");
    public void Write(byte[] array) { _writer.Write(array.Length); _writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    /// <summary>Every byte written, whatever the read position.</summary>
    public byte[] GetArray() => _stream.ToArray();

    public int Size() => (int)_stream.Length;

    public int GetPos() => (int)_stream.Position;

    /// <summary>Packs call arguments the way the game's RPCs carry them.</summary>
    internal static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case byte[] a: pkg.Write(a); break;
                case ZPackage z: pkg.Write(z); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector3 v: pkg.Write(v); break;
                default: throw new ArgumentException("Cannot send a parameter of type " + (p == null ? "null" : p.GetType().Name));
            }
        }
        return pkg;
    }

    internal object Read(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("Cannot read a parameter of type " + type.Name);
    }
}

/// <summary>A connection end. Two in-process sockets made by Pair share one link.</summary>
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    int GetSendQueueSize();
    void Close();
    /// <summary>Connection quality (0 to 1), ping in ms, and bytes per second each way.</summary>
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public sealed class ZSocket : ISocket
{
    private sealed class Link { public bool Connected = true; }

    private readonly Link _link;
    private readonly string _hostName;
    internal ZRpc Owner;

    private ZSocket(Link link, string hostName) { _link = link; _hostName = hostName; }

    /// <summary>Two connected ends; each names the host at the other end.</summary>
    public static void Pair(string hostA, string hostB, out ZSocket a, out ZSocket b)
    {
        var link = new Link();
        a = new ZSocket(link, hostB);
        b = new ZSocket(link, hostA);
    }

    public bool IsConnected() => _link.Connected;
    public string GetHostName() => _hostName;
    public int GetSendQueueSize() => ZRpc.QueuedBytesFrom(Owner);
    public void Close() => _link.Connected = false;

    private readonly float _opened = Time.realtimeSinceStartup;
    internal long SentBytes, ReceivedBytes;

    /// <summary>In-process, so no delay; the rates are the bytes moved since the socket opened.</summary>
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = IsConnected() ? 1f : 0f;
        // Ping is always 0 here, and both quality values are only 1 or 0 depending on whether the
        // link is open, unlike the game's sockets, which measure them on a real network
        // connection.
        ping = 0;
        float seconds = Math.Max(0.001f, Time.realtimeSinceStartup - _opened);
        outByteSec = SentBytes / seconds;
        inByteSec = ReceivedBytes / seconds;
    }
}

public class ZRpc
{
    private struct Queued { public ZRpc From; public ZRpc To; public int Method; public byte[] Data; }

    private static readonly Queue<Queued> Pending = new Queue<Queued>();
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private readonly ISocket _socket;
    /// <summary>The ZRpc at the other end of the connection.</summary>
    internal ZRpc Remote;

    public ZRpc(ISocket socket)
    {
        _socket = socket;
        if (socket is ZSocket z) z.Owner = this;
    }

    /// <summary>Joins two in-process ends so that each one's Invoke reaches the other.</summary>
    public static void Connect(ZRpc a, ZRpc b) { a.Remote = b; b.Remote = a; }

    public bool IsConnected() => _socket != null && _socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f) => _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)pkg.Read(typeof(T)));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
        => _functions[name.GetStableHashCode()] = (rpc, pkg) => { var t = (T)pkg.Read(typeof(T)); f(rpc, t, (U)pkg.Read(typeof(U))); };

    /// <summary>Queues the call for the other end; ZRpc.Deliver hands it over.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected() || Remote == null) return;
        var queued = new Queued { From = this, To = Remote, Method = method.GetStableHashCode(), Data = ZPackage.Pack(parameters).GetArray() };
        if (_socket is ZSocket z) z.SentBytes += queued.Data.Length;
        Pending.Enqueue(queued);
    }

    internal static int QueuedBytesFrom(ZRpc rpc)
    {
        int total = 0;
        foreach (var q in Pending) if (q.From == rpc) total += q.Data.Length;
        return total;
    }

    /// <summary>
    /// Hands every queued call to its receiver's handler; calls a handler makes wait for the next
    /// round. Calls sent before a connection closed still arrive, as a socket flushes on close.
    /// </summary>
    public static void Deliver()
    {
        int count = Pending.Count;
        for (int i = 0; i < count && Pending.Count > 0; i++)
        {
            var q = Pending.Dequeue();
            Action<ZRpc, ZPackage> f;
            if (!q.To._functions.TryGetValue(q.Method, out f)) continue;
            if (q.To._socket is ZSocket z) z.ReceivedBytes += q.Data.Length;
            f(q.To, new ZPackage(q.Data));
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>The peer has told who it is.</summary>
    public bool IsReady() => m_uid != 0L;
}

public class World
{
    public string m_name = "";
    public long m_uid;

    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public long m_uid;
    }

    private static ZNet m_instance;
    private static bool m_isServer = true;
    private static bool m_openServer;
    private static World m_world;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private long m_sentBytes, m_receivedBytes;
    private float m_startTime;

    public static ZNet instance => m_instance;

    public static World World => m_world;

    /// <summary>Raised when the world is about to be saved.</summary>
    public static event Action WorldSaveStarted;

    /// <summary>What the start screen tells the network before the world scene loads.</summary>
    public static void SetServer(bool server, bool openServer, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_world = world;
    }

    public static bool IsOpenServer() => m_openServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        m_startTime = Time.time;
        m_zdoMan = new ZDOMan(m_isServer ? (m_world != null ? m_world.m_uid : 1L) : NewId());
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
    }

    private static long NewId() => new System.Random().Next(1, int.MaxValue);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        if (m_instance == this) m_instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    private void Update() => ZRpc.Deliver();

    public bool IsServer() => m_isServer;

    public long GetUID() => ZDOMan.GetSessionID();

    public int GetNrOfPlayers() => GetPlayerList().Count;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetZDOID(), m_uid = GetUID() });
        foreach (var peer in m_peers)
            if (peer.IsReady()) list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_uid = peer.m_uid });
        return list;
    }

    public List<string> GetAdminList() => m_adminList;

    /// <summary>The server's own player is the host; others need their id on the admin list.</summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer || ListContainsId(m_adminList, GetUID().ToString());

    public bool ListContainsId(List<string> list, string id) => list.Contains(id);

    /// <summary>Connection quality, ping and traffic since the network started.</summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        bool any = m_peers.Exists(p => p.m_socket.IsConnected());
        localQuality = remoteQuality = any ? 1f : 0f;
        // Ping is fixed at 0, and quality is 1 whenever any peer's socket is open, unlike the
        // game, which reads these from its connection to the server; the byte counts here include
        // only the PeerInfo packages this class handles.
        ping = 0;
        float seconds = Math.Max(0.001f, Time.time - m_startTime);
        outByteSec = m_sentBytes / seconds;
        inByteSec = m_receivedBytes / seconds;
    }

    /// <summary>A new connection: the game registers its handshake on it and waits for PeerInfo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", rpc => Disconnect(peer));
    }

    /// <summary>The other end says who it is: uid, player name and character; the server answers with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        m_receivedBytes += pkg.Size();
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        m_routedRpc.AddPeer(peer);
        if (!m_isServer) return;
        var answer = new ZPackage();
        answer.Write(GetUID());
        answer.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        answer.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        m_sentBytes += answer.Size();
        rpc.Invoke("PeerInfo", answer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc?.RemovePeer(peer);
        peer.m_socket.Close();
    }

    /// <summary>Accepts an in-process connection, as the server's socket listener would.</summary>
    public ZNetPeer Accept(ISocket socket)
    {
        var peer = new ZNetPeer(socket, false);
        OnNewConnection(peer);
        return peer;
    }

    /// <summary>Saves the world: raises WorldSaveStarted first.</summary>
    public void Save() => WorldSaveStarted?.Invoke();
}

/// <summary>A named call routed through the server to one peer id or to everybody.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private sealed class RoutedData
    {
        public long Sender, Target;
        public int Method;
        public byte[] Parameters;

        public ZPackage Write()
        {
            var pkg = new ZPackage();
            pkg.Write(Sender); pkg.Write(Target); pkg.Write(Method); pkg.Write(Parameters);
            return pkg;
        }

        public static RoutedData Read(ZPackage pkg)
            => new RoutedData { Sender = pkg.ReadLong(), Target = pkg.ReadLong(), Method = pkg.ReadInt(), Parameters = pkg.ReadByteArray() };
    }

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) : this(server, true) { }

    /// <summary>A router; the one a remote end keeps for itself is not the process's instance.</summary>
    public ZRoutedRpc(bool server, bool isInstance)
    {
        m_server = server;
        if (isInstance) instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        if (m_peers.Contains(peer)) return;
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)));

    public void Register<T, U>(string name, Action<long, T, U> f)
        => m_functions[name.GetStableHashCode()] = (s, p) => { var t = (T)p.Read(typeof(T)); f(s, t, (U)p.Read(typeof(U))); };

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(m_server ? m_id : (m_peers.Count > 0 ? m_peers[0].m_uid : 0L), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedData { Sender = m_id, Target = targetPeerID, Method = methodName.GetStableHashCode(), Parameters = ZPackage.Pack(parameters).GetArray() };
        if (m_server) { if (targetPeerID != m_id) Route(data); }
        else if (m_peers.Count > 0) m_peers[0].m_rpc.Invoke("RoutedRPC", data.Write());
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(data);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = RoutedData.Read(pkg);
        if (m_server && data.Target != m_id) Route(data);
        if (data.Target == m_id || data.Target == Everybody) Handle(data);
    }

    private void Route(RoutedData data)
    {
        foreach (var peer in m_peers.ToArray())
            if (peer.IsReady() && peer.m_uid != data.Sender && (data.Target == Everybody || data.Target == peer.m_uid))
                peer.m_rpc.Invoke("RoutedRPC", data.Write());
    }

    private void Handle(RoutedData data)
    {
        Action<long, ZPackage> f;
        if (m_functions.TryGetValue(data.Method, out f)) f(data.Sender, new ZPackage(data.Parameters));
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One networked object's data: its owner and named values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;

    private T Get<T>(string name, T fallback) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is T t ? t : fallback;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
}

/// <summary>The world's object store. In-process every peer reads the one store.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        // The position argument is not kept in this stub, unlike the game, whose objects store
        // their position.
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    /// <summary>
    /// Only drops the object from this process's store, unlike the game, which also sends the
    /// destruction to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    /// <summary>Sends the object to the peer at once; the one in-process store is already what every peer reads.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

/// <summary>Ties a game object to its ZDO.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>The world scene: prefabs by name and the live object of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene m_instance;
    public static ZNetScene instance => m_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (var prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        ZNetView view;
        return zdo != null && m_instances.TryGetValue(zdo, out view) ? view : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public static class StringExtensionMethods
{
    /// <summary>The game's hash of a name: the same on every machine and every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }
    }
}

/// <summary>A ship: the players standing on board.</summary>
public class Ship : MonoBehaviour
{
    public readonly List<Player> m_players = new List<Player>();

    public bool HasPlayerOnboard() => m_players.Count > 0;
}

/// <summary>A wagon: in use while someone pulls it.</summary>
public class Vagon : MonoBehaviour
{
    public Humanoid m_attachedTo;

    public bool InUse() => m_attachedTo != null;
}
