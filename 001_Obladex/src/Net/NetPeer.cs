/*
 * One end RuneNet talks to: a game connection with its reassembler, inbound byte budget, outbox
 * and traffic counts, or the local peer that stands for the hosting machine itself (no
 * connection; its messages go through RuneNet's loopback queue).
 */
using System;
using System.Collections.Generic;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Net
{
    public sealed class NetPeer
    {
        /// <summary>The game's connection; null for the local peer.</summary>
        public ZNetPeer Peer { get; private set; }
        public bool IsLocal { get; private set; }
        /// <summary>Arrival order of the connection, from 1; 0 for the local peer.</summary>
        public int ConnectOrder { get; internal set; }
        internal bool Closed;

        internal readonly Reassembler Reassembler;
        internal readonly ByteBucket Inbound;
        internal readonly TrafficCounter Traffic = new TrafficCounter();
        internal readonly Queue<byte[]> Outbox = new Queue<byte[]>();
        internal long OutboxBytes;

        /// <summary>Seconds since start-up, the clock of every deadline and budget on the network.</summary>
        public static double Now { get { return Time.realtimeSinceStartup; } }

        internal NetPeer(ZNetPeer peer, WireLimits limits, double now)
        {
            Peer = peer;
            Reassembler = new Reassembler(limits);
            Inbound = new ByteBucket(RuneNet.InboundBytesPerSecond, RuneNet.InboundBurstBytes, now);
        }

        internal static NetPeer CreateLocal()
        {
            return new NetPeer(null, RuneNet.Limits, Now) { IsLocal = true };
        }

        /// <summary>The local peer is the host, so it is the server.</summary>
        public bool IsServer { get { return IsLocal || Peer.m_server; } }

        public bool IsConnected
        {
            get { return !Closed && (IsLocal || (Peer.m_rpc != null && Peer.m_rpc.IsConnected())); }
        }

        /// <summary>The host is admin; a remote player is when the server's admin list names its host.</summary>
        public bool IsAdmin
        {
            get
            {
                if (IsLocal) return true;
                ZNet net = ZNet.instance;
                return net != null && net.ListContainsId(net.GetAdminList(), HostName);
            }
        }

        public string HostName
        {
            get
            {
                if (IsLocal) return "local";
                return Peer.m_socket != null ? Peer.m_socket.GetHostName() : "";
            }
        }

        public string PlayerName
        {
            get
            {
                if (!IsLocal) return Peer.m_playerName;
                Player player = Player.m_localPlayer;
                return player != null ? player.GetPlayerName() : "";
            }
        }

        public NetPeerStats Stats
        {
            get
            {
                return new NetPeerStats
                {
                    MessagesSent = Traffic.MessagesSent,
                    BytesSent = Traffic.BytesSent,
                    MessagesReceived = Traffic.MessagesReceived,
                    BytesReceived = Traffic.BytesReceived,
                    Refused = Traffic.Refused,
                    OutboxBytes = OutboxBytes,
                    PendingMessages = Reassembler.PendingMessages,
                    PendingBytes = Reassembler.PendingBytes
                };
            }
        }

        public override string ToString()
        {
            if (IsLocal) return "local";
            return (string.IsNullOrEmpty(Peer.m_playerName) ? "" : Peer.m_playerName + " ") + "(" + HostName + ")";
        }
    }
}
