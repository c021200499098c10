/*
 * A named channel on RuneNet: its options, its handler, and the requests it has sent that still
 * wait for an answer. Receive applies the channel's direction and admin rules, answers requests
 * through the request handler, and hands answers to the request that asked.
 */
using System;
using System.Collections.Generic;
using Obladex.Core;
using Obladex.Pure;

namespace Obladex.Net
{
    public sealed class ChannelOptions
    {
        /// <summary>Which way messages may go; answers to requests always go back.</summary>
        public ChannelDirection Direction = ChannelDirection.Both;
        /// <summary>Only admins (and the host) may send to the server on this channel.</summary>
        public bool AdminOnly;
        /// <summary>Largest message; zero or less uses RuneNet.Limits.MaxMessageBytes.</summary>
        public int MaxMessageBytes;
        /// <summary>May be used before the game accepted the connection.</summary>
        public bool Handshake;
    }

    public sealed class Channel
    {
        private sealed class PendingRequest
        {
            public NetPeer Peer;
            public Action<NetPeer, ZPackage> OnReply;
            public Action OnFail;
            public double Deadline;
        }

        private readonly MessageHandler _handler;
        private readonly RequestHandler _requestHandler;
        private readonly Dictionary<uint, PendingRequest> _pending = new Dictionary<uint, PendingRequest>();
        private uint _nextCorrelation = 1;

        public string Name { get; private set; }
        public int Hash { get; private set; }
        public ChannelOptions Options { get; private set; }

        /// <summary>Requests sent on this channel that wait for their answer.</summary>
        public int PendingCount { get { return _pending.Count; } }

        internal Channel(string name, ChannelOptions options, MessageHandler handler, RequestHandler requestHandler)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A channel needs a name.", "name");
            if (handler == null && requestHandler == null) throw new ArgumentNullException("handler");
            Name = name;
            Hash = name.GetStableHashCode();
            Options = options;
            _handler = handler;
            _requestHandler = requestHandler;
        }

        /// <summary>A client-to-server channel's messages are addressed to the server.</summary>
        private bool ToServer { get { return Options.Direction == ChannelDirection.ClientToServer; } }

        /// <summary>Sends one message to one peer; immediate sends ahead of anything queued.</summary>
        public void Send(NetPeer to, ZPackage message, bool immediate = false)
        {
            RuneNet.Send(to, Hash, 0, FrameFlags.None, message == null ? null : message.GetArray(), immediate, ToServer);
        }

        /// <summary>Sends one message to the server; dropped when there is none.</summary>
        public void SendToServer(ZPackage message)
        {
            Send(RuneNet.ServerPeer, message, false);
        }

        /// <summary>Sends one message to every connected remote peer the channel's direction allows.</summary>
        public void BroadcastToRemote(ZPackage message)
        {
            byte[] payload = message == null ? null : message.GetArray();
            foreach (NetPeer peer in new List<NetPeer>(RuneNet.Peers))
            {
                if (peer.IsLocal || !peer.IsConnected) continue;
                if (Options.Direction == ChannelDirection.ServerToClient && peer.IsServer) continue;
                if (Options.Direction == ChannelDirection.ClientToServer && !peer.IsServer) continue;
                RuneNet.Send(peer, Hash, 0, FrameFlags.None, payload, false, ToServer);
            }
        }

        /// <summary>
        /// Asks the server; onReply gets its answer, onFail runs once when there is no server, the
        /// connection closes or no answer comes within timeoutSeconds. Exactly one of them runs.
        /// </summary>
        public void RequestFromServer(ZPackage request, Action<NetPeer, ZPackage> onReply, Action onFail, float timeoutSeconds)
        {
            if (_requestHandler == null) throw new InvalidOperationException("Channel '" + Name + "' was not registered for requests.");
            NetPeer server = RuneNet.ServerPeer;
            if (server == null)
            {
                Fail(onFail);
                return;
            }
            uint correlation = _nextCorrelation++;
            if (_nextCorrelation == 0) _nextCorrelation = 1;
            _pending[correlation] = new PendingRequest { Peer = server, OnReply = onReply, OnFail = onFail, Deadline = NetPeer.Now + timeoutSeconds };
            RuneNet.Send(server, Hash, correlation, FrameFlags.Request, request == null ? null : request.GetArray(), false, true);
        }

        internal void Receive(NetPeer from, WireMessage message, bool toServer)
        {
            var package = new ZPackage(message.Payload);
            if ((message.Flags & FrameFlags.Response) != 0)
            {
                PendingRequest request;
                // An answer nobody waits for, or from another peer than the one asked, is refused.
                if (!_pending.TryGetValue(message.CorrelationId, out request) || request.Peer != from)
                {
                    from.Traffic.Refuse();
                    return;
                }
                _pending.Remove(message.CorrelationId);
                if (request.OnReply == null) return;
                try { request.OnReply(from, package); }
                catch (Exception e) { SafeEvents.Report(request.OnReply, "channel " + Name + " answer", e); }
                return;
            }
            if ((Options.Direction == ChannelDirection.ClientToServer && !toServer)
                || (Options.Direction == ChannelDirection.ServerToClient && toServer))
            {
                from.Traffic.Refuse();
                Log.WarnOnce("dir:" + Name + ":" + from.HostName, "Refused a '" + Name + "' message from " + from + ": it goes the other way only.");
                return;
            }
            if (Options.AdminOnly && toServer && !from.IsAdmin)
            {
                from.Traffic.Refuse();
                Log.WarnOnce("admin:" + Name + ":" + from.HostName, "Refused a '" + Name + "' message from " + from + ": admins only.");
                return;
            }
            if ((message.Flags & FrameFlags.Request) != 0)
            {
                if (_requestHandler == null) { from.Traffic.Refuse(); return; }
                ZPackage reply;
                try { reply = _requestHandler(from, package); }
                catch (Exception e)
                {
                    SafeEvents.Report(_requestHandler, "channel " + Name + " request", e);
                    return;
                }
                // No answer is sent for a null reply; the asker's timeout covers it.
                if (reply != null)
                    RuneNet.Send(from, Hash, message.CorrelationId, FrameFlags.Response, reply.GetArray(), false, false);
                return;
            }
            if (_handler == null) { from.Traffic.Refuse(); return; }
            try { _handler(from, package); }
            catch (Exception e) { SafeEvents.Report(_handler, "channel " + Name, e); }
        }

        internal void FailRequestsOf(NetPeer peer)
        {
            FailWhere(delegate (PendingRequest r) { return r.Peer == peer; });
        }

        internal void FailAllRequests()
        {
            FailWhere(delegate (PendingRequest r) { return true; });
        }

        internal void ExpireRequests(double now)
        {
            FailWhere(delegate (PendingRequest r) { return now >= r.Deadline; });
        }

        // Removed before any callback runs, so a callback that sends a new request is not failed too.
        private void FailWhere(Predicate<PendingRequest> match)
        {
            if (_pending.Count == 0) return;
            var failed = new List<PendingRequest>();
            foreach (var entry in new List<KeyValuePair<uint, PendingRequest>>(_pending))
            {
                if (!match(entry.Value)) continue;
                _pending.Remove(entry.Key);
                failed.Add(entry.Value);
            }
            foreach (var request in failed) Fail(request.OnFail);
        }

        private void Fail(Action onFail)
        {
            if (onFail == null) return;
            try { onFail(); }
            catch (Exception e) { SafeEvents.Report(onFail, "channel " + Name + " request failure", e); }
        }
    }
}
