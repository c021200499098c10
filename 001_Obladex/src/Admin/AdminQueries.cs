/*
 * Lets admin clients ask the server for one of three reports over a single admin-only,
 * client-to-server request channel, and answers those requests on the server. Init registers the
 * channel and looks up a networking stats method by reflection, storing both in static fields that
 * the rest of the class reads. On the client, each public Request method goes through Ask, which
 * checks the features AdminRules allows, sends an encoded request, and decodes the reply in stages
 * before calling back. On the server, OnRequest decodes the request, builds an overview, a config
 * view or a report text, and wraps it in an encoded reply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Net;
using Obladex.Pure;
using Obladex.Sync;
using Session = Obladex.Session;

namespace Obladex.Admin
{
    public static class AdminQueries
    {
        internal const string ChannelName = "obladex/admin";

        internal const float TimeoutSeconds = 60f;

        internal const string NoAnswerText = "No answer from the server (timed out or no longer admin)";

        /// <summary>
        /// Stays null until Init runs. CanQueryServer, WhyNot and Ask all treat null as "channel
        /// not available".
        /// </summary>
        private static Channel _channel;

        /// <summary>
        /// Holds the reflected ZNet.GetNetStats method, or null when the member checks failed.
        /// TryGetNetStats returns false while it is null.
        /// </summary>
        private static MethodInfo _getNetStats;

        /// <summary>
        /// Must run before any request is made. The channel is registered before the member checks,
        /// so admin queries still work if those checks fail; only the net stats lookup is lost.
        /// </summary>
        internal static void Init()
        {
            // Caps each message at 4194304 bytes (4 MiB), so a large overview or report still fits
            // in a single reply.
            _channel = RuneNet.RegisterRequests(ChannelName, OnRequest, new ChannelOptions
            {
                Direction = ChannelDirection.ClientToServer,
                AdminOnly = true,
                MaxMessageBytes = AdminCodec.ChannelMaxBytes
            });
            FieldInfo field;
            // Five by-ref parameters in the order float, float, int, float, float. TryGetNetStats
            // reads its results back by the same positions.
            var netStatsParameters = new Type[]
            {
                typeof(float).MakeByRefType(),
                typeof(float).MakeByRefType(),
                typeof(int).MakeByRefType(),
                typeof(float).MakeByRefType(),
                typeof(float).MakeByRefType()
            };
            List<MemberInfoCheck> checks = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(ZNet), "GetNetStats", netStatsParameters, out _getNetStats),
                MemberInfoCheck.Field(typeof(TextInput), "m_inputField", out field),
                MemberInfoCheck.Field(typeof(InventoryGui), "m_pvp", out field),
                MemberInfoCheck.Field(typeof(InventoryGui), "m_recipeListScroll", out field)
            };
            // The patch list is empty, so this call only runs the member checks. The out values of
            // the three Field checks are discarded.
            if (!Patches.Apply("Admin", new List<PatchSpec>(), checks))
            {
                _getNetStats = null;
            }
        }

        public static bool CanQueryServer
        {
            get
            {
                // Uses the same gate as Ask, so a true value here means Ask will send the request
                // instead of failing at once.
                return _channel != null && CurrentFeatures().QueryServer;
            }
        }

        public static string WhyNot
        {
            get
            {
                if (_channel == null)
                {
                    return "the admin channel is not available";
                }
                return CurrentFeatures().Reason;
            }
        }

        public static void RequestOverview(Action<ServerOverview> onReply, Action<string> onFail = null)
        {
            Ask(AdminRequestKind.Overview, AdminCodec.TryReadOverview, onReply, onFail);
        }

        public static void RequestConfigView(Action<ConfigView> onReply, Action<string> onFail = null)
        {
            Ask(AdminRequestKind.ConfigView, AdminCodec.TryReadConfigView, onReply, onFail);
        }

        public static void RequestServerReport(Action<string> onReply, Action<string> onFail = null)
        {
            Ask(AdminRequestKind.ServerReport, AdminCodec.TryReadText, onReply, onFail);
        }

        /// <summary>
        /// Details about the server's mods are passed only on a client once ModCompat knows them.
        /// In every other case both stay null and AdminRules decides from the session kind and
        /// admin flag alone.
        /// </summary>
        internal static AdminFeatures CurrentFeatures()
        {
            bool? serverRunsObladex = default(bool?);
            SemVer? serverObladexVersion = default(SemVer?);
            if (Session.IsClient && ModCompat.IsServerModsKnown)
            {
                serverRunsObladex = ModCompat.ServerRunsObladex;
                serverObladexVersion = ModCompat.ServerVersion("dalsalix.obladex");
            }
            return AdminRules.Features(Session.Kind, Session.LocalIsAdmin, serverRunsObladex, serverObladexVersion);
        }

        /// <summary>
        /// Calls exactly one of onReply or onFail: once for a gate failure, or once per reply or
        /// timeout. onReply is mandatory because nothing else would receive the decoded value.
        /// </summary>
        private static void Ask<T>(AdminRequestKind kind, BodyReader<T> reader, Action<T> onReply, Action<string> onFail)
        {
            if (onReply == null)
            {
                throw new ArgumentNullException("onReply");
            }
            AdminFeatures features = CurrentFeatures();
            if (_channel == null || !features.QueryServer)
            {
                Fail(onFail, _channel == null ? "the admin channel is not available" : features.Reason);
                return;
            }
            _channel.RequestFromServer(new ZPackage(AdminCodec.WriteRequest(kind)), delegate (NetPeer from, ZPackage reply)
            {
                byte[] payload;
                string error;
                AdminReplyStatus status;
                // Decoding happens in three stages, each ending in onFail if it goes wrong: the
                // reply envelope for this kind, then the status, then the typed body through the
                // kind's reader.
                if (!AdminCodec.TryReadReply(reply.GetArray(), kind, out status, out payload, out error))
                {
                    Fail(onFail, "unreadable answer from the server: " + error);
                    return;
                }
                // Zero is AdminReplyStatus.Ok, so every other status, such as UnknownKind or
                // BadProtocol, is reported by name.
                if (status != 0)
                {
                    Fail(onFail, "the server answered " + status.ToString());
                    return;
                }
                T value;
                if (!reader(payload, out value, out error))
                {
                    Fail(onFail, "unreadable answer from the server: " + error);
                    return;
                }
                // An exception in the caller's handler is logged here instead of escaping into the
                // network callback.
                try
                {
                    onReply(value);
                }
                catch (Exception ex)
                {
                    Log.Error("An admin " + kind.ToString() + " answer handler failed: " + ((ex == null) ? null : ex.ToString()));
                }
            }, delegate
            {
                // Runs when no reply arrives within TimeoutSeconds, which is 60.
                Fail(onFail, NoAnswerText);
            }, TimeoutSeconds);
        }

        /// <summary>
        /// Without a failure handler, the reason is only logged at Info level. A failing handler is
        /// caught and logged the same way onReply is in Ask.
        /// </summary>
        private static void Fail(Action<string> onFail, string reason)
        {
            if (onFail == null)
            {
                Log.Info("Admin request failed: " + reason);
                return;
            }
            try
            {
                onFail(reason);
            }
            catch (Exception ex)
            {
                Log.Error("An admin request failure handler failed: " + ((ex == null) ? null : ex.ToString()));
            }
        }

        /// <summary>
        /// Matches the RequestHandler delegate. It returns null when this process is not the
        /// server, when the request cannot be read, or when building the answer throws. Protocol
        /// and kind errors instead get a reply with an error status, so the client can show why.
        /// </summary>
        private static ZPackage OnRequest(NetPeer from, ZPackage request)
        {
            if (!Session.IsServer)
            {
                return null;
            }
            byte wire;
            byte what;
            string error;
            if (!AdminCodec.TryReadRequest(request.GetArray(), out wire, out what, out error))
            {
                Log.WarnOnce("adminreq:" + ((from == null) ? null : from.HostName), "Unreadable admin request from " + ((from == null) ? null : from.ToString()) + ": " + error);
                return null;
            }
            // Only a wire value of 1 is accepted; any other value gets BadProtocol.
            if (wire != AdminCodec.Protocol)
            {
                return new ZPackage(AdminCodec.WriteReply(what, AdminReplyStatus.BadProtocol, null));
            }
            if (!AdminCodec.IsKnownKind(what))
            {
                return new ZPackage(AdminCodec.WriteReply(what, AdminReplyStatus.UnknownKind, null));
            }
            try
            {
                byte[] payload;
                switch ((AdminRequestKind)what)
                {
                    case AdminRequestKind.Overview:
                        payload = AdminCodec.WriteOverview(BuildOverview());
                        break;
                    case AdminRequestKind.ConfigView:
                        payload = AdminCodec.WriteConfigView(ConfigSync.BuildView());
                        break;
                    // Kinds are filtered by IsKnownKind first. Among the three declared kinds, the
                    // one that reaches this branch is ServerReport.
                    default:
                        payload = AdminCodec.WriteText(ObladexReport.BuildServerPart());
                        break;
                }
                return new ZPackage(AdminCodec.WriteReply(what, AdminReplyStatus.Ok, payload));
            }
            catch (Exception ex)
            {
                Log.Error("Admin request " + ((AdminRequestKind)what).ToString() + " from " + ((from == null) ? null : from.ToString()) + " failed: " + ((ex == null) ? null : ex.ToString()));
                return null;
            }
        }

        /// <summary>
        /// The server process is always the first peer, with Number 0, ping 0 and admin set.
        /// Connected clients follow in connect order. Mod lists are copied into new lists so that
        /// the overview does not share them with ModCompat.
        /// </summary>
        internal static ServerOverview BuildOverview()
        {
            SemVer local = SemVer.Parse(ObladexPlugin.Version);
            ServerOverview overview = new ServerOverview
            {
                Obladex = local,
                GameVersion = GameVersionText(),
                BuiltNetworkVersion = 42u,
                ServerKind = Session.Kind
            };
            PeerSummary me = new PeerSummary
            {
                Number = 0,
                PlayerName = Session.HasLocalPlayer ? LocalPlayerName() : "server",
                IsServerProcess = true,
                IsLocalPlayerOfServer = Session.HasLocalPlayer,
                IsAdmin = true,
                HasObladex = true,
                ObladexVersion = local,
                PingMs = 0,
                Mods = new List<ModInfo>((IEnumerable<ModInfo>)ModCompat.LocalMods)
            };
            overview.Peers.Add(me);
            foreach (NetPeer peer in ConnectedClients())
            {
                overview.Peers.Add(new PeerSummary
                {
                    Number = peer.ConnectOrder,
                    PlayerName = ((peer.PlayerName == null) ? "" : peer.PlayerName),
                    IsAdmin = peer.IsAdmin,
                    HasObladex = ModCompat.ClientHasObladex(peer),
                    ObladexVersion = ModCompat.ClientObladexVersion(peer),
                    PingMs = Ping(peer),
                    Mods = new List<ModInfo>((IEnumerable<ModInfo>)ModCompat.ClientMods(peer))
                });
            }
            return overview;
        }

        /// <summary>
        /// Excludes the local peer, the server peer, and peers that are not connected or not ready.
        /// For example, clients with connect orders 5, 2 and 9 come out as 2, 5, 9.
        /// </summary>
        internal static List<NetPeer> ConnectedClients()
        {
            List<NetPeer> list = new List<NetPeer>();
            foreach (NetPeer peer in RuneNet.Peers)
            {
                if (!peer.IsLocal && !peer.IsServer && peer.IsConnected && peer.Peer.IsReady())
                {
                    list.Add(peer);
                }
            }
            list.Sort((NetPeer a, NetPeer b) => a.ConnectOrder.CompareTo(b.ConnectOrder));
            return list;
        }

        internal static string GameVersionText()
        {
            try
            {
                return Version.CurrentVersion.ToString();
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        internal static string LocalPlayerName()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if ((UnityEngine.Object)player != (UnityEngine.Object)null)
                {
                    return player.GetPlayerName();
                }
                Game game = Game.instance;
                if ((UnityEngine.Object)game != (UnityEngine.Object)null && game.GetPlayerProfile() != null)
                {
                    return game.GetPlayerProfile().GetName();
                }
            }
            catch (Exception)
            {
            }
            return "local";
        }

        /// <summary>
        /// Returns -1 when there is no socket or the query throws, so a caller can tell "unknown"
        /// apart from a real ping of 0. The value is the third out parameter of
        /// GetConnectionQuality.
        /// </summary>
        private static int Ping(NetPeer p)
        {
            try
            {
                if (p.Peer == null || p.Peer.m_socket == null)
                {
                    return -1;
                }
                p.Peer.m_socket.GetConnectionQuality(out var _, out var _, out var avgPing, out var _, out var _);
                return avgPing;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        internal static bool TryGetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outBytesPerSecond, out float inBytesPerSecond)
        {
            // Every out value is zeroed first, so every false return leaves them all at zero.
            localQuality = (remoteQuality = (outBytesPerSecond = (inBytesPerSecond = 0f)));
            ping = 0;
            ZNet instance = ZNet.instance;
            MethodInfo getNetStats = _getNetStats;
            if (getNetStats == null || (UnityEngine.Object)instance == (UnityEngine.Object)null)
            {
                return false;
            }
            try
            {
                // The boxed defaults must match the parameter types. MethodInfo.Invoke writes
                // by-ref results back into this array, which is why the values are read from args
                // afterwards.
                object[] args = new object[5] { 0f, 0f, 0, 0f, 0f };
                getNetStats.Invoke(instance, args);
                localQuality = (float)args[0];
                remoteQuality = (float)args[1];
                ping = (int)args[2];
                outBytesPerSecond = (float)args[3];
                inBytesPerSecond = (float)args[4];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a reply body into the value for one request kind. Returns false and sets error
        /// when the body cannot be read.
        /// </summary>
        private delegate bool BodyReader<T>(byte[] body, out T value, out string error);
    }
}
