/*
 * Carries named channel messages over the game's own connections. Game patches create a NetPeer
 * for each new connection, register one shared RPC on it, and close it on disconnect or when the
 * network object is destroyed. Each incoming packet is charged to the sender's byte budget,
 * checked through AdmitMessage, put back together, and handed to the channel found by its hash.
 * Outgoing messages are split by Wire.Encode and either invoked at once or queued in the peer's
 * outbox. Tick must run once a frame to drain outboxes, deliver the host's loopback queue, close
 * dropped connections and expire requests.
 */
using System;
using System.Collections.Generic;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Net
{
    /// <summary>
    /// Named message channels over the game's own connections: one peer per
    /// connection, messages split into packets and put back together, size and
    /// rate limits per sender, and a local peer for the machine that hosts.
    /// </summary>
    public static class RuneNet
    {
        /// <summary>
        /// Every channel shares this one RPC name on each connection; messages are told apart by
        /// the channel hash they carry.
        /// </summary>
        internal const string RpcName = "Obladex.Net";

        /// <summary>
        /// Set only while hosting, by OnSessionStarted, and paired with _loopback; CloseLocal
        /// clears both together.
        /// </summary>
        private static NetPeer _local;
        private static LoopbackQueue _loopback;
        /// <summary>
        /// Numbers connections in arrival order from 1 upward, and is reset to 0 when the game's
        /// network object is destroyed.
        /// </summary>
        private static int _connectCounter;

        public static event Action<NetPeer> PeerConnected;
        public static event Action<NetPeer> PeerDisconnected;

        /// <summary>Every remote peer currently known.</summary>
        public static IEnumerable<NetPeer> Peers => PeersByRpc.Values;

        /// <summary>The server: your own peer while hosting, the connected server otherwise, or null.</summary>
        public static NetPeer ServerPeer
        {
            get
            {
                // While hosting, the local peer wins. Otherwise the first remote peer in
                // dictionary order that is marked as server and still connected is returned.
                if (_local != null && IsServer) return _local;
                foreach (NetPeer peer in PeersByRpc.Values)
                    if (peer.IsServer && peer.IsConnected) return peer;
                return null;
            }
        }

        /// <summary>Your own peer while hosting a session; null otherwise.</summary>
        public static NetPeer LocalPeer => _local;

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Register a channel for one-way messages.</summary>
        public static Channel Register(string name, MessageHandler handler, ChannelOptions options = null)
            => Add(new Channel(name, options ?? new ChannelOptions(), handler, null));

        /// <summary>Register a channel that answers requests.</summary>
        public static Channel RegisterRequests(string name, RequestHandler handler, ChannelOptions options = null)
            => Add(new Channel(name, options ?? new ChannelOptions(), null, handler));

        /// <summary>
        /// Channels are keyed by the hash of their name, so a repeated name, or two names with the
        /// same hash, throws rather than replacing the first channel.
        /// </summary>
        private static Channel Add(Channel channel)
        {
            Channel existing;
            if (Channels.TryGetValue(channel.Hash, out existing))
                throw new InvalidOperationException("Channel '" + channel.Name + "' collides with '" + existing.Name + "'. Use a different name.");
            Channels[channel.Hash] = channel;
            return channel;
        }

        internal static void Init()
        {
            Limits.Validate();
            // The three patches, all at priority 400, create peers on new connections, close them
            // before the game disconnects them, and drop all state when the network object is
            // destroyed.
            Patches.Apply("Net", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "OnNewConnection", new Type[] { typeof(ZNetPeer) }, PatchKind.Postfix, typeof(RuneNet), "OnNewConnectionPostfix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) }, PatchKind.Prefix, typeof(RuneNet), "DisconnectPrefix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(ZNet), "OnDestroy", null, PatchKind.Postfix, typeof(RuneNet), "ZNetDestroyPostfix", HarmonyLib.Priority.Normal)
            }, null);
        }

        private static void OnNewConnectionPostfix(ZNetPeer peer)
        {
            // A connection without an RPC object cannot carry messages and is not tracked.
            if (peer == null || peer.m_rpc == null) return;
            NetPeer np = new NetPeer(peer, Limits, NetPeer.Now);
            np.ConnectOrder = ++_connectCounter;
            // The lambda captures this peer, so the reassembler asks AdmitMessage about each
            // message, with its sender, before building it.
            np.Reassembler.Admit = (channel, flags, sent, original) => AdmitMessage(np, channel, flags, sent, original);
            PeersByRpc[peer.m_rpc] = np;
            // Each connection gets its own registration of the shared name; OnRpc finds the sender
            // again through PeersByRpc.
            peer.m_rpc.Register<ZPackage>(RpcName, OnRpc);
            SafeEvents.Invoke(PeerConnected, np, "RuneNet.PeerConnected");
        }

        private static void DisconnectPrefix(ZNetPeer peer)
        {
            // Runs as a prefix, so the peer is still in PeersByRpc and its RPC object is still set
            // when it is looked up; untracked peers are ignored.
            if (peer == null || peer.m_rpc == null) return;
            NetPeer np;
            if (!PeersByRpc.TryGetValue(peer.m_rpc, out np)) return;
            Close(np);
        }

        internal static void OnSessionStarted()
        {
            // A previous local peer is closed first, so its pending requests fail before a new
            // session replaces it.
            if (_local != null) CloseLocal();
            // Only the host gets a local peer and a loopback queue; on a client both stay null.
            if (!Session.IsServer) return;
            _local = NetPeer.CreateLocal();
            _loopback = new LoopbackQueue(Limits.MaxPendingBytesPerPeer);
        }

        private static void CloseLocal()
        {
            // Both fields are cleared before requests are failed, so anything that runs during
            // FailRequestsOf sees no local peer and no queue. The Closed flag keeps requests from
            // being failed twice.
            NetPeer local = _local;
            _local = null;
            if (_loopback != null) _loopback.Clear();
            _loopback = null;
            if (local == null || local.Closed) return;
            local.Closed = true;
            foreach (Channel channel in Channels.Values)
                channel.FailRequestsOf(local);
        }

        private static void ZNetDestroyPostfix()
        {
            // Close removes entries from PeersByRpc, so the loop walks a copy.
            foreach (NetPeer np in new List<NetPeer>(PeersByRpc.Values))
                Close(np);
            PeersByRpc.Clear();
            // Restarting the counter makes ConnectOrder begin again at 1 in the next session.
            _connectCounter = 0;
            CloseLocal();
            // After every peer is closed, any request still waiting on a channel is failed as
            // well.
            foreach (Channel channel in Channels.Values)
                channel.FailAllRequests();
        }

        private static void Close(NetPeer np)
        {
            // The Closed flag makes this idempotent: a peer reached from both DisconnectPrefix and
            // Tick is torn down and announced only once.
            if (np.Closed) return;
            np.Closed = true;
            np.Reassembler.Clear();
            np.Outbox.Clear();
            np.OutboxBytes = 0;
            if (np.Peer.m_rpc != null) PeersByRpc.Remove(np.Peer.m_rpc);
            foreach (Channel channel in Channels.Values)
                channel.FailRequestsOf(np);
            // The event fires last, after the peer's buffers are emptied and its requests have
            // failed.
            SafeEvents.Invoke(PeerDisconnected, np, "RuneNet.PeerDisconnected");
        }

        // Decides, before a message is put back together, whether it may be; null admits it.
        private static string AdmitMessage(NetPeer from, int channelHash, FrameFlags flags, int sent, int original)
        {
            Channel channel;
            if (!Channels.TryGetValue(channelHash, out channel))
                return "unknown channel (is a mod missing here?)";
            if (!PeerGate.Allowed(IsServer, from.IsServer, from.Peer.IsReady(), channel.Options.Handshake))
                return "'" + channel.Name + "' message before the game accepted the connection";
            // A positive MaxMessageBytes on the channel overrides the global limit; zero or less
            // falls back to the global limit.
            int max = channel.Options.MaxMessageBytes > 0 ? channel.Options.MaxMessageBytes : Limits.MaxMessageBytes;
            if (original > max)
                return "'" + channel.Name + "' message larger than the channel allows";
            // The wire bytes were already charged in OnRpc, so only the growth is charged here.
            // For example, 10,000 sent bytes that expand to 50,000 take another 40,000 from the
            // budget; a message no larger than what was sent takes nothing.
            int inflated = original - sent;
            if (inflated > 0 && !from.Inbound.TryTake(inflated, NetPeer.Now))
                return "inflated size over the sender's byte budget";
            return null;
        }

        private static void OnRpc(ZRpc rpc, ZPackage pkg)
        {
            NetPeer from;
            // Packets on a connection that is untracked or already closed are dropped without
            // being counted.
            if (rpc == null || !PeersByRpc.TryGetValue(rpc, out from) || from.Closed) return;
            byte[] data = pkg.GetArray();
            double now = NetPeer.Now;
            // Every packet is charged by its raw size before reassembly, including packets that
            // are later refused. The warning is logged once per host name and shows the rate in
            // MiB/s, so 4 * 1024 * 1024 prints as 4.
            if (!from.Inbound.TryTake(data.Length, now))
            {
                from.Traffic.Refuse();
                Log.WarnOnce("rate:" + from.HostName, "Dropping messages from " + from + ": over " + (InboundBytesPerSecond / (1024.0 * 1024.0)).ToString("0.#") + " MiB/s.");
                return;
            }
            // Rejected carries a reason and Complete carries the finished message; any other
            // status means packets are still missing, and the method simply returns to wait for
            // them.
            AcceptResult result = from.Reassembler.Accept(data, now);
            if (result.Status == AcceptStatus.Rejected)
            {
                from.Traffic.Refuse();
                Log.WarnOnce("bad:" + from.HostName, "Refused a message from " + from + ": " + result.Reason + " (further refusals from this connection are not logged).");
                return;
            }
            if (result.Status != AcceptStatus.Complete) return;
            // Received counts the payload size after reassembly, not the packet bytes.
            from.Traffic.Received(result.Message.Payload == null ? 0 : result.Message.Payload.Length);
            Channel channel;
            if (!Channels.TryGetValue(result.Message.ChannelHash, out channel))
            {
                from.Traffic.Refuse();
                return;
            }
            // The channel and the connection gate are checked again on the finished message.
            // Refusals here count against the sender but are not logged.
            if (!PeerGate.Allowed(IsServer, from.IsServer, from.Peer.IsReady(), channel.Options.Handshake))
            {
                from.Traffic.Refuse();
                return;
            }
            // The last argument is true when the sender is not a server, with the same meaning as
            // a loopback item's ToServer.
            channel.Receive(from, result.Message, !from.IsServer);
        }

        // Sends at once when asked to or when nothing is waiting; otherwise queues for Tick.
        internal static void Send(NetPeer to, int channelHash, uint correlation, FrameFlags flags, byte[] payload, bool immediate, bool toServer = false)
        {
            // Messages to a missing or disconnected peer are dropped silently.
            if (to == null || !to.IsConnected) return;
            // Remote peers must pass the gate, using the channel's handshake setting if the
            // channel is registered here and false otherwise. The local peer skips the gate.
            if (!to.IsLocal)
            {
                Channel channel;
                bool handshake = Channels.TryGetValue(channelHash, out channel) && channel.Options.Handshake;
                if (!PeerGate.Allowed(IsServer, to.IsServer, to.Peer.IsReady(), handshake)) return;
            }
            if (to.IsLocal)
            {
                // The loopback item carries the whole payload rather than packets; a null payload
                // becomes an empty array.
                LoopbackQueue.Item item = new LoopbackQueue.Item
                {
                    ChannelHash = channelHash,
                    CorrelationId = correlation,
                    Flags = flags,
                    Payload = payload ?? new byte[0],
                    ToServer = toServer
                };
                if (_loopback == null || !_loopback.TryEnqueue(item))
                {
                    Log.WarnOnce("loopfull", "Dropping a local message: over " + (Limits.MaxPendingBytesPerPeer / (1024 * 1024)).ToString() + " MiB waiting for the next frame.");
                    return;
                }
                // Traffic counts a loopback send only after the queue has accepted it.
                to.Traffic.Sent(item.Payload.Length);
                return;
            }
            // Each remote message takes the next id. When the counter wraps to 0 it is moved to 1,
            // so 0 is never handed out after a wrap.
            List<byte[]> packets = Wire.Encode(channelHash, _nextMessageId++, correlation, flags, payload, Limits);
            to.Traffic.Sent(payload == null ? 0 : payload.Length);
            if (_nextMessageId == 0) _nextMessageId = 1;
            // A single-packet message with nothing already queued goes out now, while larger
            // messages are queued so Tick can spread them over frames. When immediate is set, the
            // packets go out ahead of anything still waiting in the outbox.
            if (immediate || (to.Outbox.Count == 0 && packets.Count == 1))
            {
                foreach (byte[] packet in packets)
                    to.Peer.m_rpc.Invoke(RpcName, new object[] { new ZPackage(packet) });
                return;
            }
            foreach (byte[] packet in packets)
            {
                to.Outbox.Enqueue(packet);
                // OutboxBytes mirrors the queued size and must change with every Enqueue and
                // Dequeue.
                to.OutboxBytes += packet.Length;
            }
        }

        private static int SendQueueBytes(NetPeer np)
        {
            // A missing socket, or a size query that throws, counts as an empty send queue, so it
            // never holds back Tick.
            try { return np.Peer.m_socket != null ? np.Peer.m_socket.GetSendQueueSize() : 0; }
            catch (Exception) { return 0; }
        }

        /// <summary>Once a frame: local deliveries, queued packets within the frame's budget, dropped connections and expired requests.</summary>
        internal static void Tick()
        {
            double now = NetPeer.Now;
            // Loopback messages queued since the last frame are delivered before remote traffic is
            // handled.
            DeliverLoopback();
            List<NetPeer> gone = null;
            foreach (NetPeer np in PeersByRpc.Values)
            {
                if (np.Closed) continue;
                // Dropped connections are collected and closed after the loop, because Close
                // removes entries from the dictionary being walked.
                if (np.Peer.m_rpc == null || !np.Peer.m_rpc.IsConnected())
                {
                    if (gone == null) gone = new List<NetPeer>();
                    gone.Add(np);
                    continue;
                }
                np.Reassembler.Expire(now);
                // Each peer gets its own budget every frame. Sending stops once the budget is used
                // up or the game's socket has more than SendQueueLimitBytes waiting. A packet is
                // still sent while any budget remains: with 256 KiB and 100 KiB packets, three go
                // out and the budget ends at -44 KiB.
                int budget = SendBytesPerFrame;
                while (np.Outbox.Count > 0 && budget > 0 && np.IsConnected && SendQueueBytes(np) <= SendQueueLimitBytes)
                {
                    byte[] packet = np.Outbox.Dequeue();
                    np.OutboxBytes -= packet.Length;
                    budget -= packet.Length;
                    np.Peer.m_rpc.Invoke(RpcName, new object[] { new ZPackage(packet) });
                }
            }
            if (gone != null)
                foreach (NetPeer np in gone) Close(np);
            foreach (Channel channel in Channels.Values)
                channel.ExpireRequests(now);
        }

        private static void DeliverLoopback()
        {
            if (_loopback == null || _loopback.Count == 0 || _local == null) return;
            NetPeer local = _local;
            foreach (LoopbackQueue.Item item in _loopback.TakeAll())
            {
                // If a handler closes the local peer, the rest of this batch is not delivered.
                if (local.Closed) return;
                Channel channel;
                // Items for channels not registered here are skipped without being counted.
                if (!Channels.TryGetValue(item.ChannelHash, out channel)) continue;
                WireMessage message = new WireMessage { ChannelHash = item.ChannelHash, CorrelationId = item.CorrelationId, Flags = item.Flags, Payload = item.Payload };
                local.Traffic.Received(item.Payload == null ? 0 : item.Payload.Length);
                // The local peer stands as the sender, and the item's ToServer tells the channel
                // which side the message was addressed to.
                channel.Receive(local, message, item.ToServer);
            }
        }

        internal static IEnumerable<Channel> AllChannels => Channels.Values;

        internal static int LoopbackCount => _loopback != null ? _loopback.Count : 0;

        internal static long LoopbackBytes => _loopback != null ? _loopback.Bytes : 0L;

        internal static NetPeer Find(ZRpc rpc)
        {
            NetPeer np;
            if (rpc == null || !PeersByRpc.TryGetValue(rpc, out np)) return null;
            return np;
        }

        internal static NetPeer Find(ZNetPeer peer) => peer != null ? Find(peer.m_rpc) : null;

        public static readonly WireLimits Limits = new WireLimits();
        public static double InboundBytesPerSecond = 4 * 1024 * 1024;
        public static double InboundBurstBytes = 24 * 1024 * 1024;
        /// <summary>
        /// Tick reads these two values for every peer on every frame, so a change takes effect on
        /// the next frame.
        /// </summary>
        public static int SendBytesPerFrame = 256 * 1024;
        public static int SendQueueLimitBytes = 8192;

        private static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        private static readonly Dictionary<ZRpc, NetPeer> PeersByRpc = new Dictionary<ZRpc, NetPeer>();
        /// <summary>
        /// Not reset per session; it only skips 0 on wrap.
        /// </summary>
        private static uint _nextMessageId = 1;
    }
}
