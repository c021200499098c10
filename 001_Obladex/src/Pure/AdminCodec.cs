/*
 * Defines the shapes an admin exchange carries and converts them to and from bytes: two-byte
 * requests, replies with a three-byte header, a server overview of peers and their mod lists, a
 * per-mod view of settings, diagnostics text and edit results. Writers cap counts and cut strings
 * so their output stays within the ceilings the matching readers enforce. The overview and
 * config-view writers also keep a reply under a byte limit by sending -1 for a peer's mods or a
 * mod's entries. Readers reject out-of-range counts, unknown bits or kinds and trailing bytes, and
 * return truncation as an error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    /// <summary>One peer as the server sent it.</summary>
    public sealed class PeerSummary
    {
        public int Number;
        public string PlayerName = "";
        public bool IsServerProcess;
        public bool IsLocalPlayerOfServer;
        public bool IsAdmin;
        public bool HasObladex;
        /// <summary>
        /// Travels behind a presence byte. When it is null, the Hello built for this peer's mod
        /// list carries the default version.
        /// </summary>
        public SemVer? ObladexVersion;
        /// <summary>
        /// Written and read as a plain int, so -1 crosses the wire unchanged.
        /// </summary>
        public int PingMs = -1;
        // False when the mod list was not sent. An empty Mods with this true means the
        // peer has none.
        public bool ModsShown = true;
        public List<ModInfo> Mods = new List<ModInfo>();
    }

    /// <summary>Everything the host knows about its world members, one snapshot batch.</summary>
    public sealed class ServerOverview
    {
        public SemVer Obladex;
        public string GameVersion = "";
        public uint BuiltNetworkVersion;
        /// <summary>
        /// Sent as one byte; the reader refuses values above 4.
        /// </summary>
        public SessionKind ServerKind;
        public List<PeerSummary> Peers = new List<PeerSummary>();
    }

    /// <summary>One setting as the server holds it.</summary>
    public sealed class ConfigViewEntry
    {
        public string Section = "";
        public string Key = "";
        public string TypeName = "";
        public string Value = "";
        public string DefaultValue = "";
        public string Description = "";
        public string Acceptable = "";
        /// <summary>
        /// Null means absent: Min and Max each travel behind a presence flag, so null and empty
        /// stay distinct.
        /// </summary>
        public string Min;
        public string Max;
        public ConfigValueKind Kind;
        public List<string> Options = new List<string>();
        public bool ServerOnly;
        public bool SyncedValue;
        /// <summary>
        /// Goes out set whenever section, key, value or default had to be shortened, even if it was
        /// false here.
        /// </summary>
        public bool ValueCut;
        /// <summary>
        /// WriteEntries does not write LocalValue or HasServerValue, so they come back at their
        /// defaults after a round trip.
        /// </summary>
        internal string LocalValue { get; set; }
        internal bool HasServerValue { get; set; }
    }

    /// <summary>Read-side picture of one of the far end's installed configs.</summary>
    public sealed class ConfigViewMod
    {
        public string Id = "";
        /// <summary>
        /// False after a read when the far end sent -1 for the entry count, and on writing it
        /// withholds the entries.
        /// </summary>
        public bool Shown = true;
        public bool Locked;
        public bool HasLockEntry;
        public List<ConfigViewEntry> Entries = new List<ConfigViewEntry>();
        /// <summary>
        /// Not on the wire; every mod read back starts at true.
        /// </summary>
        internal bool SyncedByServer = true;
    }

    /// <summary>Everything one server holds.</summary>
    public sealed class ConfigView
    {
        public List<ConfigViewMod> Mods = new List<ConfigViewMod>();
    }

    internal static class AdminCodec
    {
        public const byte Protocol = 1;

        /// <summary>
        /// A request is exactly the protocol byte followed by the kind byte.
        /// </summary>
        public static byte[] WriteRequest(AdminRequestKind kind)
        {
            return new byte[] { Protocol, (byte)kind };
        }

        public static bool TryReadRequest(byte[] data, out byte protocol, out byte kind, out string error)
        {
            protocol = 0; kind = 0; error = null;
            if (data == null || data.Length < 2) { error = "request is truncated"; return false; }
            // Exactly two bytes are accepted. The protocol byte is handed back unchecked, and the
            // kind is tested separately with IsKnownKind.
            if (data.Length > 2) { error = "trailing bytes"; return false; }
            protocol = data[0];
            kind = data[1];
            return true;
        }

        public static bool IsKnownKind(byte kind)
        {
            // Only kinds 1 to 3 are known; 0 and anything above 3 are not.
            return kind >= 1 && kind <= 3;
        }

        public static byte[] WriteReply(byte kind, AdminReplyStatus status, byte[] body)
        {
            // A null body gives a bare three-byte reply made of protocol, echoed kind and status.
            body = body ?? new byte[0];
            var a = new byte[3 + body.Length];
            a[0] = Protocol; a[1] = kind; a[2] = (byte)status;
            Buffer.BlockCopy(body, 0, a, 3, body.Length);
            return a;
        }

        public static bool TryReadReply(byte[] data, AdminRequestKind expected,
            out AdminReplyStatus status, out byte[] body, out string error)
        {
            status = AdminReplyStatus.Ok; body = null; error = null;
            if (data == null || data.Length < 3) { error = "reply is truncated"; return false; }
            if (data[0] != Protocol) { error = "reply protocol " + data[0] + " is not " + Protocol; return false; }
            // The kind byte must echo the request, so a late reply to a different request is not
            // taken as this one's body.
            if (data[1] != (byte)expected) { error = "reply to another request"; return false; }
            // Statuses 0 to 3 are accepted; anything higher fails rather than being cast.
            if (data[2] > 3) { error = "unknown reply status " + data[2]; return false; }
            status = (AdminReplyStatus)data[2];
            body = new byte[data.Length - 3];
            Buffer.BlockCopy(data, 3, body, 0, body.Length);
            return true;
        }

        public static byte[] WriteOverview(ServerOverview o)
        {
            return WriteOverview(o, ReplyLimitBytes);
        }

        public static byte[] WriteOverview(ServerOverview o, int limitBytes)
        {
            if (o == null) throw new ArgumentNullException("o");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Header: version as three ints, game version cut to 512 UTF-8 bytes, network
                // version, session kind, then a peer count capped at MaxPeers. Peers past 1024 are
                // left out entirely.
                WriteVersion(w, o.Obladex);
                HelloCodec.WriteString(w, ReportText.FitUtf8(o.GameVersion, HelloCodec.MaxStringBytes));
                w.Write(o.BuiltNetworkVersion);
                w.Write((byte)o.ServerKind);
                int count = Math.Min(o.Peers.Count, MaxPeers);
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    var p = o.Peers[i];
                    w.Write(p.Number);
                    HelloCodec.WriteString(w, ReportText.FitUtf8(p.PlayerName, HelloCodec.MaxStringBytes));
                    byte flags = 0;
                    if (p.IsServerProcess) flags |= 1;
                    if (p.IsLocalPlayerOfServer) flags |= 2;
                    if (p.IsAdmin) flags |= 4;
                    if (p.HasObladex) flags |= 8;
                    w.Write(flags);
                    w.Write(p.ObladexVersion.HasValue);
                    if (p.ObladexVersion.HasValue) WriteVersion(w, p.ObladexVersion.Value);
                    w.Write(p.PingMs);
                    // Sent with its own length, and as -1 when hidden or when it would push the
                    // reply past the limit with room kept for the peers after it.
                    byte[] mods = null;
                    // Only a shown, non-empty list is encoded, as a Hello of handshake protocol 1
                    // built from Fit's copy of the mods.
                    if (p.ModsShown && p.Mods != null && p.Mods.Count > 0)
                        mods = HelloCodec.Write(new Hello
                        {
                            HandshakeProtocol = 1,
                            LibraryVersion = p.ObladexVersion.GetValueOrDefault(),
                            Mods = Fit(p.Mods)
                        });
                    // Flushing first makes ms.Length count every byte written for this row so far.
                    w.Flush();
                    // The check adds the bytes so far, four for the length, the list, and
                    // PeerRowReserve for each peer still to come. With 10 peers at i = 0 the
                    // reserve is 9 × 556 = 5004. At 100 bytes so far, a 3,660,000-byte list gives
                    // 3,665,108, which is under the 3,670,016 default, so the list is sent. A list
                    // over MaxHelloBytes always goes out as -1, matching the reader's ceiling.
                    long framing = (count - i - 1) * (long)PeerRowReserve;
                    if (!p.ModsShown || (mods != null && (mods.Length > MaxHelloBytes
                        || ms.Length + 4 + mods.Length + framing > limitBytes)))
                        w.Write(-1);
                    else if (mods == null) w.Write(0);
                    else { w.Write(mods.Length); w.Write(mods); }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryReadOverview(byte[] data, out ServerOverview overview, out string error)
        {
            overview = null; error = null;
            try
            {
                // new MemoryStream(null) throws ArgumentNullException, which is an
                // ArgumentException, so null data ends in the catch below as an error string.
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    var o = new ServerOverview { Obladex = ReadVersion(r), GameVersion = HelloCodec.ReadString(r),
                        BuiltNetworkVersion = r.ReadUInt32() };
                    byte kind = r.ReadByte();
                    // Session kinds 0 to 4 are accepted.
                    if (kind > 4) { error = "unknown session kind " + kind; return false; }
                    o.ServerKind = (SessionKind)kind;
                    int n = r.ReadInt32();
                    if (n < 0 || n > MaxPeers) { error = "peer count " + n + " out of range"; return false; }
                    for (int i = 0; i < n; i++)
                    {
                        var p = new PeerSummary { Number = r.ReadInt32(), PlayerName = HelloCodec.ReadString(r) };
                        byte flags = r.ReadByte();
                        // Only the low four bits are defined, and any other set bit fails the
                        // read.
                        if ((flags & ~0x0F) != 0) { error = "unknown peer flags"; return false; }
                        p.IsServerProcess = (flags & 1) != 0;
                        p.IsLocalPlayerOfServer = (flags & 2) != 0;
                        p.IsAdmin = (flags & 4) != 0;
                        p.HasObladex = (flags & 8) != 0;
                        if (r.ReadBoolean()) p.ObladexVersion = ReadVersion(r);
                        p.PingMs = r.ReadInt32();
                        int len = r.ReadInt32();
                        // A length of -1 marks the list hidden. A length of 0 leaves the empty
                        // list with ModsShown true, and a positive length is read and decoded as a
                        // Hello.
                        if (len < -1 || len > MaxHelloBytes) { error = "mod list length " + len + " out of range"; return false; }
                        if (len == -1) p.ModsShown = false;
                        else if (len > 0)
                        {
                            var bytes = r.ReadBytes(len);
                            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream
                            // instead of throwing, so a short read is raised as truncation here.
                            if (bytes.Length != len) throw new EndOfStreamException();
                            Hello h;
                            string herr;
                            if (!HelloCodec.TryRead(bytes, out h, out herr))
                            { error = "mod list of peer " + p.Number + ": " + herr; return false; }
                            // Only the Hello's mods are kept; the peer's version came from its own
                            // field above.
                            p.Mods = h.Mods;
                        }
                        o.Peers.Add(p);
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    overview = o;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "overview is truncated"; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
        }

        private static List<ModInfo> Fit(List<ModInfo> mods)
        {
            // Skips null mods and mods with no GUID, and stops after MaxPeers kept mods. Guid and
            // name are cut to 512 bytes in new ModInfo objects, so the caller's list is not
            // changed.
            var fitted = new List<ModInfo>(Math.Min(mods.Count, MaxPeers));
            foreach (var mod in mods)
            {
                if (mod == null || string.IsNullOrEmpty(mod.Guid)) continue;
                if (fitted.Count == MaxPeers) break;
                fitted.Add(new ModInfo(ReportText.FitUtf8(mod.Guid, HelloCodec.MaxStringBytes), ReportText.FitUtf8(mod.Name, HelloCodec.MaxStringBytes),
                    mod.Version, mod.Requirement, mod.Match, mod.MinimumOtherVersion));
            }
            return fitted;
        }

        public static byte[] WriteConfigView(ConfigView v)
        {
            return WriteConfigView(v, ReplyLimitBytes);
        }

        public static byte[] WriteConfigView(ConfigView v, int limitBytes)
        {
            if (v == null) throw new ArgumentNullException("v");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // The mod count is capped at MaxPeers, and mods past it are left out.
                int count = Math.Min(v.Mods.Count, MaxPeers);
                w.Write(count);
                bool capped = false;
                for (int i = 0; i < count; i++)
                {
                    var m = v.Mods[i];
                    HelloCodec.WriteString(w, ReportText.FitUtf8(m.Id, HelloCodec.MaxStringBytes));
                    w.Write(m.Locked);
                    w.Write(m.HasLockEntry);
                    // The whole mod goes out as -1 when its entries would not fit under the
                    // limit with room kept for the mods after it; once one is cut, the rest
                    // go out as -1 too.
                    byte[] body = capped || !m.Shown ? null : WriteEntries(m.Entries);
                    w.Flush();
                    // The entries body begins with its own count, so the -1 for a withheld or cut
                    // mod sits exactly where that count would be. With 3 mods at i = 0, 2 × 536 =
                    // 1072 bytes are held back for the two later headers.
                    long framing = (count - i - 1) * (long)ModHeaderReserve;
                    if (body == null || ms.Length + 4 + body.Length + framing > limitBytes)
                    {
                        // Only an actual cut sets capped; a mod that is not shown goes out as -1
                        // without stopping later mods.
                        capped = capped || body != null;
                        w.Write(-1);
                    }
                    else w.Write(body);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Records: section, key, flags byte, kind byte, type, value, default,
        /// description, acceptable; min and max as presence-flagged strings; then a count and
        /// the choice options. A long value is cut inside its own record and flagged as cut.</summary>
        private static byte[] WriteEntries(List<ConfigViewEntry> entries)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Entries past MaxEntries are dropped without a cut flag.
                int n = Math.Min(entries.Count, MaxEntries);
                w.Write(n);
                for (int j = 0; j < n; j++)
                {
                    var e = entries[j];
                    string section = ReportText.FitUtf8(e.Section, HelloCodec.MaxStringBytes);
                    string key = ReportText.FitUtf8(e.Key, HelloCodec.MaxStringBytes);
                    string value = ReportText.FitUtf8(e.Value, MaxViewValueBytes);
                    string def = ReportText.FitUtf8(e.DefaultValue, MaxViewValueBytes);
                    // Originals are compared with null read as empty, so a null is not taken for a
                    // cut. Shortening the type, description, acceptable text, min or max does not
                    // set the flag.
                    bool cut = e.ValueCut || section != (e.Section ?? "") || key != (e.Key ?? "") || value != (e.Value ?? "")
                        || def != (e.DefaultValue ?? "");
                    HelloCodec.WriteString(w, section);
                    HelloCodec.WriteString(w, key);
                    byte flags = 0;
                    if (e.ServerOnly) flags |= 1;
                    if (e.SyncedValue) flags |= 2;
                    if (cut) flags |= 4;
                    w.Write(flags);
                    var opts = e.Options ?? new List<string>();
                    var wire = e.Kind;
                    // A choice with more than 256 options goes out as Text with no options, which
                    // keeps it under the reader's option ceiling.
                    if (wire == ConfigValueKind.Choice && opts.Count > MaxOptions) wire = ConfigValueKind.Text;
                    w.Write((byte)wire);
                    HelloCodec.WriteString(w, ReportText.FitUtf8(e.TypeName, HelloCodec.MaxStringBytes));
                    // Value and default were already cut to MaxViewValueBytes, the same ceiling
                    // ReadLong enforces on the far end.
                    WriteLong(w, value);
                    WriteLong(w, def);
                    HelloCodec.WriteString(w, ReportText.FitUtf8(e.Description, HelloCodec.MaxStringBytes));
                    HelloCodec.WriteString(w, ReportText.FitUtf8(e.Acceptable, HelloCodec.MaxStringBytes));
                    w.Write(e.Min != null);
                    if (e.Min != null) HelloCodec.WriteString(w, ReportText.FitUtf8(e.Min, HelloCodec.MaxStringBytes));
                    w.Write(e.Max != null);
                    if (e.Max != null) HelloCodec.WriteString(w, ReportText.FitUtf8(e.Max, HelloCodec.MaxStringBytes));
                    // Options are sent only for Choice, so any other kind sends 0 even when
                    // Options has items.
                    int o = wire == ConfigValueKind.Choice ? opts.Count : 0;
                    w.Write(o);
                    for (int k = 0; k < o; k++) HelloCodec.WriteString(w, ReportText.FitUtf8(opts[k], HelloCodec.MaxStringBytes));
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>An entry count of -1 is a mod the far end withheld, read back as a mod
        /// that is not shown.</summary>
        public static bool TryReadConfigView(byte[] data, out ConfigView view, out string error)
        {
            view = null; error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    var v = new ConfigView();
                    int n = r.ReadInt32();
                    if (n < 0 || n > MaxPeers) { error = "config count " + n + " out of range"; return false; }
                    for (int i = 0; i < n; i++)
                    {
                        var m = new ConfigViewMod { Id = HelloCodec.ReadString(r), Locked = r.ReadBoolean(),
                            HasLockEntry = r.ReadBoolean() };
                        int e = r.ReadInt32();
                        if (e < -1 || e > MaxEntries) { error = "entry count " + e + " out of range"; return false; }
                        // The -1 marks the mod not shown, and the entry loop below then runs zero
                        // times.
                        if (e == -1) m.Shown = false;
                        for (int j = 0; j < e; j++)
                        {
                            var x = new ConfigViewEntry { Section = HelloCodec.ReadString(r), Key = HelloCodec.ReadString(r) };
                            byte flags = r.ReadByte();
                            // Only three flag bits are defined.
                            if ((flags & ~0x07) != 0) { error = "unknown entry flags"; return false; }
                            x.ServerOnly = (flags & 1) != 0; x.SyncedValue = (flags & 2) != 0;
                            x.ValueCut = (flags & 4) != 0;
                            byte kind = r.ReadByte();
                            // Value kinds 0 to 5 are accepted.
                            if (kind > 5) { error = "unknown value kind " + kind; return false; }
                            x.Kind = (ConfigValueKind)kind;
                            x.TypeName = HelloCodec.ReadString(r);
                            x.Value = ReadLong(r, MaxViewValueBytes);
                            x.DefaultValue = ReadLong(r, MaxViewValueBytes);
                            x.Description = HelloCodec.ReadString(r);
                            x.Acceptable = HelloCodec.ReadString(r);
                            if (r.ReadBoolean()) x.Min = HelloCodec.ReadString(r);
                            if (r.ReadBoolean()) x.Max = HelloCodec.ReadString(r);
                            int o = r.ReadInt32();
                            if (o < 0 || o > MaxOptions) { error = "option count " + o + " out of range"; return false; }
                            for (int k = 0; k < o; k++) x.Options.Add(HelloCodec.ReadString(r));
                            m.Entries.Add(x);
                        }
                        v.Mods.Add(m);
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    view = v;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "config view is truncated"; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
        }

        /// <summary>A diagnostics reply is one long UTF8 string behind a four-byte
        /// little-endian length.</summary>
        public static byte[] WriteText(string text)
        {
            // Cut to MaxTextBytes first, so the length never exceeds the reader's ceiling.
            var b = Encoding.UTF8.GetBytes(ReportText.FitUtf8(text, MaxTextBytes));
            var a = new byte[4 + b.Length];
            var len = BitConverter.GetBytes(b.Length);
            // BinaryReader reads Int32 values as little-endian, so the length bytes are reversed
            // on big-endian hosts to match ReadLong in TryReadText.
            if (!BitConverter.IsLittleEndian) Array.Reverse(len);
            len.CopyTo(a, 0);
            Buffer.BlockCopy(b, 0, a, 4, b.Length);
            return a;
        }

        public static bool TryReadText(byte[] data, out string text, out string error)
        {
            text = null; error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    text = ReadLong(r, MaxTextBytes);
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        // Text is reset to null so a caller never receives a result from a message
                        // that failed.
                        text = null; error = "trailing bytes"; return false;
                    }
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "text is truncated"; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
        }

        // The id and the pair travel back so the answer lands on the entry it was asked
        // about, not on whichever entry happens to be open when it arrives.
        public static byte[] WriteEditResult(string configId, string section, string key, ConfigEditResult result,
            string valueInForce)
        {
            // Only results 0 to 6 are written, the same range the reader accepts, and any other
            // value throws.
            if ((int)result < 0 || (int)result > 6)
                throw new ArgumentException("result " + result + " is not a server answer");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Carries its own protocol byte at the front, which TryReadEditResult checks
                // before anything else.
                w.Write(Protocol);
                HelloCodec.WriteString(w, configId);
                HelloCodec.WriteString(w, section);
                HelloCodec.WriteString(w, key);
                w.Write((byte)result);
                var v = Encoding.UTF8.GetBytes(valueInForce ?? "");
                // A value over MaxEditValueBytes is replaced with an empty string, not shortened,
                // so its length goes out as 0.
                if (v.Length > MaxEditValueBytes) v = new byte[0];
                w.Write(v.Length);
                w.Write(v);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryReadEditResult(byte[] data, out string configId, out string section, out string key,
            out ConfigEditResult result, out string valueInForce, out string error)
        {
            // The outputs are assigned only after the whole message passes its checks. On any
            // failure they stay null and the result stays NoAnswer.
            configId = section = key = valueInForce = null;
            result = ConfigEditResult.NoAnswer;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    byte protocol = r.ReadByte();
                    if (protocol != Protocol) { error = "edit result protocol " + protocol + " is not " + Protocol; return false; }
                    var id = HelloCodec.ReadString(r);
                    var s = HelloCodec.ReadString(r);
                    var k = HelloCodec.ReadString(r);
                    byte b = r.ReadByte();
                    if (b > 6) { error = "unknown edit result " + b; return false; }
                    var v = ReadLong(r, MaxEditValueBytes);
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    configId = id; section = s; key = k; result = (ConfigEditResult)b; valueInForce = v;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "edit result is truncated"; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
        }

        private static void WriteVersion(BinaryWriter w, SemVer v)
        {
            // Twelve bytes in all, three little-endian Int32 values, read back in the same order
            // by ReadVersion.
            w.Write(v.Major); w.Write(v.Minor); w.Write(v.Patch);
        }

        private static SemVer ReadVersion(BinaryReader r)
        {
            return new SemVer(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        }

        /// <summary>A count with no byte ceiling, so a value's own length is capped by the caller.</summary>
        private static void WriteLong(BinaryWriter w, string s)
        {
            // Null is written as a zero-length string.
            var b = Encoding.UTF8.GetBytes(s ?? "");
            w.Write(b.Length);
            w.Write(b);
        }

        private static string ReadLong(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            // A negative or oversized length throws ArgumentException, which every Try reader
            // turns into its error string. A short read becomes truncation.
            if (n < 0 || n > max) throw new ArgumentException("length " + n + " out of range");
            var b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// MaxPeers also caps the mods kept per peer in Fit and the mods in a config view.
        /// </summary>
        public const int MaxPeers = 1024;
        public const int MaxEntries = 4096;
        public const int MaxOptions = 256;

        /// <summary>The longest mod list one peer's row may carry.</summary>
        public const int MaxHelloBytes = 1048576;

        /// <summary>The longest value or default one entry sends; longer ones are cut and flagged.</summary>
        public const int MaxViewValueBytes = 4096;

        /// <summary>The longest diagnostics text a reply carries.</summary>
        public const int MaxTextBytes = 1048576;

        /// <summary>The longest value in force an edit result carries; a longer one is sent empty.</summary>
        public const int MaxEditValueBytes = 65536;

        /// <summary>
        /// 4 × 1024 × 1024 is 4,194,304 bytes; the default reply limit of 3,670,016 below is
        /// 524,288 bytes less.
        /// </summary>
        public const int ChannelMaxBytes = 4 * 1024 * 1024;

        /// <summary>How large an overview or config view reply may grow by default.</summary>
        public const int ReplyLimitBytes = 3670016;

        /// <summary>
        /// Bytes held back for each peer row or mod header still to be written when a writer
        /// decides whether the current body fits.
        /// </summary>
        private const int PeerRowReserve = 556;
        private const int ModHeaderReserve = 536;
    }
}
