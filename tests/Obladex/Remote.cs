// A second player's game joined to the host in-process, as the game's socket would: its end of the
// connection, its peer info, its routed calls, and the net channels' packets it sends and receives.
using System.Collections.Generic;
using Obladex.Net;
using Obladex.Pure;
using UnityEngine;

namespace Tests
{
    internal sealed class Remote
    {
        public readonly long Uid;
        public readonly ZNetPeer ServerSide;
        public readonly ZNetPeer ClientSide;
        public readonly ZRoutedRpc Routed;
        public readonly List<WireMessage> Received = new List<WireMessage>();
        private readonly Reassembler _in = new Reassembler(RuneNet.Limits);
        private uint _nextId = 1;

        public Remote(long uid)
        {
            World.Start();
            Uid = uid;
            ZSocket server, client;
            ZSocket.Pair("host", "remote-" + uid, out server, out client);
            ServerSide = ZNet.instance.Accept(server);
            ClientSide = new ZNetPeer(client, true) { m_uid = ZNet.instance.GetUID() };
            ZRpc.Connect(ServerSide.m_rpc, ClientSide.m_rpc);
            ClientSide.m_rpc.Register<ZPackage>(RuneNet.RpcName, (rpc, pkg) =>
            {
                var result = _in.Accept(pkg.GetArray(), Time.realtimeSinceStartup);
                if (result.Status == AcceptStatus.Complete) Received.Add(result.Message);
            });
            Routed = new ZRoutedRpc(false, false);
            Routed.SetUID(uid);
            Routed.AddPeer(ClientSide);
            var info = new ZPackage();
            info.Write(uid);
            info.Write("Remote" + uid);
            info.Write(ZDOID.None);
            ClientSide.m_rpc.Invoke("PeerInfo", info);
            World.Frames(2);
        }

        /// <summary>The host's NetPeer for this connection.</summary>
        public NetPeer Peer => RuneNet.Find(ServerSide);

        public void Send(string channel, byte[] payload, FrameFlags flags = FrameFlags.None, uint correlation = 0)
        {
            foreach (var packet in Wire.Encode(channel.GetStableHashCode(), _nextId++, correlation, flags, payload, RuneNet.Limits))
                ClientSide.m_rpc.Invoke(RuneNet.RpcName, new ZPackage(packet));
        }

        /// <summary>What arrived on a channel since the last call, in order.</summary>
        public List<WireMessage> Take(string channel)
        {
            int hash = channel.GetStableHashCode();
            var taken = Received.FindAll(m => m.ChannelHash == hash);
            Received.RemoveAll(m => m.ChannelHash == hash);
            return taken;
        }

        public void Close()
        {
            if (ZNet.instance != null) ZNet.instance.Disconnect(ServerSide);
            World.Frames(1);
        }
    }
}
