/*
 * Packs a reject panel's problems and content report into one byte block under a caller-given
 * limit, and reads it back. Write encodes each problem up front and keeps running totals of their
 * sizes. It then tries the full report, then one whose content names are cut to the room left,
 * then one with no names at all, dropping problems from the end to make room. TryRead reverses the
 * 'RJ' layout and hands the embedded report to HelloExtCodec.TryRead. BudgetFor gives the limit
 * for a channel that also carries text, and Utf8.Cut trims problem strings to a byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    // What a client shows in its reject panel: the problems found and the content report. The report is written and read by HelloExtCodec. The size limit is an argument, because each channel has its own.
    public sealed class RejectBlock
    {
        /// <summary>
        /// Written in list order with nulls skipped and only the first MaxProblems kept, so order
        /// decides which problems survive a cut.
        /// </summary>
        public List<CompatibilityProblem> Problems = new List<CompatibilityProblem>();
        /// <summary>
        /// Read from bit 0 of the flags byte; on write it is carried over and also set whenever
        /// problems are dropped.
        /// </summary>
        public bool ProblemsTruncated;
        // The report of which content does not match.
        public HelloExt Ext;
    }

    public static class RejectCodec
    {
        public const int MaxProblems = 128;

        const byte Version = 1;
        /// <summary>
        /// The writer sends 0 for any action outside 0..6, and the reader refuses anything above 6.
        /// </summary>
        const byte LastAction = 6;
        // Magic(2) version(1) flags(1) count(2) report length(4).
        const int FixedBytes = 10;
        // What a channel of channelMax bytes leaves the block once text is sent with it.
        internal static int BudgetFor(string text, int channelMax)
        {
            // Subtracts the text's UTF-8 bytes, 5, 4 and Margin from channelMax. Example:
            // channelMax 1000 and text "abc" leave 1000 - 3 - 5 - 4 - 16 = 972; a null text counts
            // as zero. A result below FixedBytes makes Write return null.
            return channelMax - Encoding.UTF8.GetByteCount(text ?? "") - 5 - 4 - Margin;
        }

        internal const int Margin = 16;

        /// <summary>
        /// Returns null instead of throwing: for a null block, a limit below the fixed header, or
        /// any exception.
        /// </summary>
        public static byte[] Write(RejectBlock block, int maxBytes)
        {
            try
            {
                if (block == null || maxBytes < FixedBytes) return null;
                var problems = new List<byte[]>();
                var truncated = block.ProblemsTruncated;
                if (block.Problems != null)
                    foreach (var p in block.Problems)
                    {
                        if (p == null) continue;
                        if (problems.Count >= MaxProblems) { truncated = true; break; }
                        problems.Add(WriteProblem(p));
                    }
                // prefix[k] is the size of the first k problems. Example: problems of 40, 60 and
                // 50 bytes give 0, 40, 100, 150, so keeping two costs FixedBytes + 100.
                var prefix = new long[problems.Count + 1];
                for (var i = 0; i < problems.Count; i++) prefix[i + 1] = prefix[i] + problems[i].Length;

                byte[] ext = null;
                var keep = problems.Count;
                if (block.Ext != null)
                {
                    string error;
                    // Room for the report with every problem kept; zero or less skips the trimmed
                    // attempt below.
                    var room = maxBytes - FixedBytes - prefix[keep];
                    byte[] report;
                    if (HelloExtCodec.TryWrite(block.Ext, int.MaxValue, out report, out error) && report.Length <= room)
                        ext = report;
                    else if (room > 0 && HelloExtCodec.TryWrite(block.Ext, (int)room, out report, out error))
                        ext = report;
                    else
                    {
                        // The report does not fit: send it without content names, dropping problems until it fits.
                        var withoutNames = new HelloExt
                        {
                            Kind = block.Ext.Kind, Content = block.Ext.Content, PackageIds = block.Ext.PackageIds,
                            Policy = block.Ext.Policy, ContentNames = block.Ext.ContentNames != null ? new List<ContentEntry>() : null,
                            ContentNamesTruncated = block.Ext.ContentNames != null
                        };
                        byte[] trimmed;
                        // Written with no limit; an empty names list flagged truncated (when the
                        // original had names) tells the peer names were dropped rather than
                        // absent.
                        if (HelloExtCodec.TryWrite(withoutNames, int.MaxValue, out trimmed, out error))
                        {
                            var fit = keep;
                            while (fit > 0 && FixedBytes + prefix[fit] + trimmed.Length > maxBytes) fit--;
                            // Rechecked because fit can reach zero while the report alone is still
                            // over the limit; then ext stays null and problems are trimmed by the
                            // no-report loop instead.
                            if (FixedBytes + prefix[fit] + trimmed.Length <= maxBytes)
                            {
                                ext = trimmed;
                                keep = fit;
                            }
                        }
                    }
                }
                // Without a report, drop problems until the block fits.
                while (ext == null && keep > 0 && FixedBytes + prefix[keep] > maxBytes) keep--;
                // Any dropped problem sets the flag the reader exposes as ProblemsTruncated.
                if (keep < problems.Count) truncated = true;

                return HelloExtCodec.Build(w =>
                {
                    w.Write((byte)'R');
                    w.Write((byte)'J');
                    w.Write(Version);
                    w.Write((byte)(truncated ? 1 : 0));
                    // keep is at most MaxProblems, so the ushort cast is exact.
                    w.Write((ushort)keep);
                    for (var i = 0; i < keep; i++) w.Write(problems[i]);
                    // A report length of 0 means no report; TryRead decodes one only when the
                    // length is above 0.
                    if (ext == null) w.Write(0);
                    else { w.Write(ext.Length); w.Write(ext); }
                });
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes guid, mod name, action, version flags, versions, package id and message, the
        /// order TryRead reads them. Strings are cut to 512 UTF-8 bytes, with null becoming empty.
        /// An invalid package id goes out empty, which the reader turns back into null.
        /// </summary>
        static byte[] WriteProblem(CompatibilityProblem p)
        {
            return HelloExtCodec.Build(w =>
            {
                HelloCodec.WriteString(w, Utf8.Cut(p.Guid, HelloCodec.MaxStringBytes));
                HelloCodec.WriteString(w, Utf8.Cut(p.ModName ?? "", HelloCodec.MaxStringBytes));
                w.Write((byte)((int)p.Action <= LastAction && (int)p.Action >= 0 ? (int)p.Action : 0));
                // Bit 0 marks a Needed version and bit 1 an Installed one; the reader refuses
                // flags above 3.
                w.Write((byte)((p.Needed != null ? 1 : 0) | (p.Installed != null ? 2 : 0)));
                if (p.Needed != null) WriteVersion(w, p.Needed.Value);
                if (p.Installed != null) WriteVersion(w, p.Installed.Value);
                HelloCodec.WriteString(w, PackageIds.IsValid(p.PackageId) ? p.PackageId : "");
                HelloCodec.WriteString(w, Utf8.Cut(p.Message ?? "", HelloCodec.MaxStringBytes));
            });
        }

        /// <summary>
        /// block is assigned only after every problem, the embedded report and the end check pass.
        /// </summary>
        public static bool TryRead(byte[] data, out RejectBlock block, out string error)
        {
            block = null;
            error = null;
            if (data == null || data.Length == 0) { error = "empty block"; return false; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
                {
                    if (r.ReadByte() != 'R' || r.ReadByte() != 'J') { error = "bad magic"; return false; }
                    var version = r.ReadByte();
                    if (version != Version) { error = "unknown block version " + version; return false; }
                    // Only bit 0 is used, as ProblemsTruncated; other bits are ignored.
                    var flags = r.ReadByte();
                    var n = r.ReadUInt16();
                    if (n > MaxProblems) { error = n + " problems, over " + MaxProblems; return false; }
                    var result = new RejectBlock { ProblemsTruncated = (flags & 1) != 0 };
                    for (var i = 0; i < n; i++)
                    {
                        var guid = HelloCodec.ReadString(r);
                        var name = HelloCodec.ReadString(r);
                        var action = r.ReadByte();
                        if (action > LastAction) { error = "unknown action " + action; return false; }
                        var vf = r.ReadByte();
                        if (vf > 3) { error = "bad version flags"; return false; }
                        SemVer? needed = null, installed = null;
                        if ((vf & 1) != 0) needed = ReadVersion(r);
                        if ((vf & 2) != 0) installed = ReadVersion(r);
                        var pid = HelloCodec.ReadString(r);
                        if (pid.Length > 0 && !PackageIds.IsValid(pid)) { error = "invalid package id"; return false; }
                        var message = HelloCodec.ReadString(r);
                        result.Problems.Add(new CompatibilityProblem(guid, message, (ProblemAction)action, name, needed, installed)
                        {
                            PackageId = pid.Length > 0 ? pid : null
                        });
                    }
                    var extLength = r.ReadInt32();
                    var remaining = r.BaseStream.Length - r.BaseStream.Position;
                    // Checked against the bytes actually left, so ReadBytes is never asked for
                    // more than exists.
                    if (extLength < 0 || extLength > remaining) { error = "report length " + extLength + " past the end"; return false; }
                    if (extLength > 0)
                    {
                        HelloExt ext;
                        // The embedded report's own error is kept behind a prefix so the caller
                        // sees which part failed.
                        if (!HelloExtCodec.TryRead(r.ReadBytes(extLength), out ext, out error)) { error = "report: " + error; return false; }
                        result.Ext = ext;
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    block = result;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "block is truncated"; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Major, minor and patch in that order, read back by ReadVersion as three Int32s.
        /// </summary>
        static void WriteVersion(BinaryWriter w, SemVer v) { w.Write(v.Major); w.Write(v.Minor); w.Write(v.Patch); }
        static SemVer ReadVersion(BinaryReader r) { return new SemVer(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); }
    }

    internal static class Utf8
    {
        /// <summary>
        /// Returns the longest prefix of s whose UTF-8 form fits in maxBytes; null or empty input
        /// and a limit of zero or less give an empty string.
        /// </summary>
        internal static string Cut(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (maxBytes <= 0) return "";
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            int bytes = 0, i = 0;
            while (i < s.Length)
            {
                // A high surrogate followed by a low one is measured as one unit, so the cut never
                // keeps half a pair. Example: "aé€" with maxBytes 4 keeps 'a' (1) and 'é' (2); '€'
                // needs 3 more, making 6 > 4, so "aé" is returned.
                var unit = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                var size = Encoding.UTF8.GetByteCount(s.ToCharArray(i, unit));
                if (bytes + size > maxBytes) break;
                bytes += size;
                i += unit;
            }
            return s.Substring(0, i);
        }
    }
}
