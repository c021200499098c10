/*
 * Turns a content report into bytes and back. TryWrite gathers the owner hashes, package ids and
 * policy into tagged records and measures them. It then packs as many content names as the
 * remaining byte limit allows and frames everything behind an 'RX' header. Write is TryWrite with
 * no limit and throws on failure. TryRead checks the header, walks the records, skips tags it does
 * not know and hands each known payload to ReadRecord, which must consume it exactly. Build turns
 * a writing callback into a byte array, and RejectCodec uses it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obladex.Pure
{
    // The report: the extension block at the end of a Hello. Every record is a tag + length, so a tag added later is skipped whole by a peer without it. A bad block is refused whole, not left half-used.
    public static class HelloExtCodec
    {
        // A mod shipping more content definitions than this is broken, not big.
        public const int MaxOwners = 1024;
        /// <summary>
        /// Caps both how many names a writer packs and the count a reader accepts; reaching it
        /// while writing marks the list as truncated.
        /// </summary>
        public const int MaxContentNames = 8192;
        /// <summary>
        /// A header claiming more records than this, known tags or not, is refused before any
        /// payload is read.
        /// </summary>
        const int MaxRecords = 16;

        /// <summary>
        /// A report whose version byte differs from this one is refused, not read best-effort.
        /// </summary>
        const byte Version = 1;
        /// <summary>
        /// The writer emits hashes, package ids, policy, then names; the reader accepts known tags
        /// in any order but each at most once.
        /// </summary>
        const ushort TagHashes = 1;
        const ushort TagPackageIds = 2;
        const ushort TagNames = 3;
        const ushort TagPolicy = 4;

        /// <summary>
        /// Highest accepted values for the report kind, a content entry's kind and the mismatch
        /// policy; the reader refuses anything above them.
        /// </summary>
        const byte LastKind = 1;
        const byte LastContentKind = 6;
        const byte LastPolicy = 1;

        // Magic(2) version(1) kind(1) count(2); a record's tag(2) and length(4) are as long.
        const int RecordHeader = 6;
        // Tag(2) length(4) truncated(1) count(4) of the names record.
        const int NamesHeader = 11;

        /// <summary>
        /// For callers with no byte limit: names are still capped at MaxContentNames and bad
        /// entries skipped, and any refusal, a null report included, becomes an ArgumentException.
        /// </summary>
        public static byte[] Write(HelloExt ext)
        {
            byte[] bytes;
            string error;
            if (!TryWrite(ext, int.MaxValue, out bytes, out error)) throw new ArgumentException(error);
            return bytes;
        }

        // Writes record by record; the content names are cut to fit maxBytes, anything else that does not fit is refused.
        internal static bool TryWrite(HelloExt ext, int maxBytes, out byte[] data, out string error)
        {
            data = null;
            error = null;
            try
            {
                if (ext == null) { error = "no report"; return false; }
                var records = new List<KeyValuePair<ushort, byte[]>>();

                // No Content or no Owners map means no hashes record, and the reader then leaves
                // Content unset.
                if (ext.Content != null && ext.Content.Owners != null)
                {
                    if (ext.Content.Owners.Count > MaxOwners)
                    {
                        error = ext.Content.Owners.Count + " content owners, over " + MaxOwners;
                        return false;
                    }
                    // Sorting ordinally makes the bytes independent of dictionary order, so the
                    // same owners yield the same bytes.
                    var ids = new List<string>(ext.Content.Owners.Keys);
                    ids.Sort(StringComparer.Ordinal);
                    records.Add(new KeyValuePair<ushort, byte[]>(TagHashes, Build(w =>
                    {
                        // MaxOwners is far below 65535, so this ushort cast cannot wrap.
                        w.Write((ushort)ids.Count);
                        foreach (var id in ids)
                        {
                            var hash = ext.Content.Owners[id];
                            HelloCodec.WriteString(w, id);
                            // The reader takes these back as an Int32 count and a UInt64 hash, and
                            // refuses a negative count.
                            w.Write(hash.Count);
                            w.Write(hash.Hash);
                        }
                    })));
                }

                if (ext.PackageIds != null)
                {
                    // Entries the reader would refuse are left out.
                    var ids = new List<KeyValuePair<string, string>>();
                    foreach (var kv in ext.PackageIds)
                        if (!string.IsNullOrEmpty(kv.Key) && Encoding.UTF8.GetByteCount(kv.Key) <= HelloCodec.MaxStringBytes && PackageIds.IsValid(kv.Value))
                            ids.Add(kv);
                    // The limit is checked after filtering, so entries left out above do not count
                    // toward it.
                    if (ids.Count > MaxOwners)
                    {
                        error = ids.Count + " package ids, over " + MaxOwners;
                        return false;
                    }
                    // Ordinal sort by key, for the same byte-for-byte stability as the owner ids.
                    ids.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                    records.Add(new KeyValuePair<ushort, byte[]>(TagPackageIds, Build(w =>
                    {
                        w.Write((ushort)ids.Count);
                        foreach (var kv in ids)
                        {
                            HelloCodec.WriteString(w, kv.Key);
                            HelloCodec.WriteString(w, kv.Value);
                        }
                    })));
                }

                if (ext.Policy != null)
                {
                    // The reader requires this payload to be exactly one byte.
                    records.Add(new KeyValuePair<ushort, byte[]>(TagPolicy, new byte[] { (byte)ext.Policy.Value }));
                }

                // The exact size without names: the report header plus each record's tag, length
                // and payload. Example: a 50-byte hashes payload and the 1-byte policy give 6 + (6
                // + 50) + (6 + 1) = 69.
                var size = RecordHeader;
                foreach (var r in records) size += RecordHeader + r.Value.Length;
                // Only names can be trimmed, so if the rest alone is over the limit the whole
                // report is refused.
                if (size > maxBytes) { error = "content report is " + size + " bytes without content names, over " + maxBytes; return false; }

                // When not even an empty names record fits, it is left out altogether and the
                // reader leaves ContentNames and ContentNamesTruncated unset.
                if (ext.ContentNames != null && size + NamesHeader <= maxBytes)
                {
                    // Bytes left for name entries. Example: maxBytes 100 with only the header
                    // (size 6) leaves 100 - 6 - 11 = 83; 30-byte entries fit twice (23 left) and
                    // the third ends the loop with truncated set.
                    long left = maxBytes - size - NamesHeader;
                    // Seeded from the incoming report so a list that was already cut stays marked
                    // as cut when encoded again.
                    bool truncated = ext.ContentNamesTruncated;
                    var kept = new List<byte[]>();
                    foreach (var e in ext.ContentNames)
                    {
                        if (kept.Count >= MaxContentNames) { truncated = true; break; }
                        // A missing owner or name, a kind above LastContentKind, or an owner or
                        // name over 512 UTF-8 bytes skips just that entry and marks the list
                        // incomplete instead of failing the report.
                        if (e.Owner == null || e.Name == null || (byte)e.Kind > LastContentKind || Encoding.UTF8.GetByteCount(e.Owner) > HelloCodec.MaxStringBytes || Encoding.UTF8.GetByteCount(e.Name) > HelloCodec.MaxStringBytes) { truncated = true; continue; }
                        var entry = Build(w =>
                        {
                            HelloCodec.WriteString(w, e.Owner);
                            w.Write((byte)e.Kind);
                            HelloCodec.WriteString(w, e.Name);
                        });
                        // The first entry that does not fit ends the loop rather than trying
                        // smaller later ones, so the kept names are a prefix of the valid entries
                        // in input order.
                        if (entry.Length > left) { truncated = true; break; }
                        left -= entry.Length;
                        kept.Add(entry);
                    }
                    records.Add(new KeyValuePair<ushort, byte[]>(TagNames, Build(w =>
                    {
                        // Truncated byte, then an Int32 count, then the entries, in the order
                        // ReadRecord expects.
                        w.Write((byte)(truncated ? 1 : 0));
                        w.Write(kept.Count);
                        foreach (var e in kept) w.Write(e);
                    })));
                }

                // Magic 'R' 'X', version, kind and a ushort record count, then each record as tag,
                // Int32 length and payload, all little-endian as BinaryWriter writes them.
                data = Build(w =>
                {
                    w.Write((byte)'R');
                    w.Write((byte)'X');
                    w.Write(Version);
                    w.Write((byte)ext.Kind);
                    w.Write((ushort)records.Count);
                    foreach (var r in records)
                    {
                        w.Write(r.Key);
                        w.Write(r.Value.Length);
                        w.Write(r.Value);
                    }
                });
                // A last check on the finished bytes; a report over the limit is discarded rather
                // than returned.
                if (data.Length > maxBytes) { data = null; error = "content report over " + maxBytes + " bytes"; return false; }
                return true;
            }
            catch (Exception ex) { data = null; error = "content report not written: " + ex.Message; return false; }
        }

        /// <summary>
        /// ext is assigned only after every record and the end-of-data check pass, so any refusal
        /// leaves it null with error naming the first problem found.
        /// </summary>
        public static bool TryRead(byte[] data, out HelloExt ext, out string error)
        {
            ext = null;
            error = null;
            if (data == null || data.Length == 0) { error = "empty report"; return false; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
                {
                    if (r.ReadByte() != 'R' || r.ReadByte() != 'X') { error = "bad magic"; return false; }
                    var version = r.ReadByte();
                    if (version != Version) { error = "unknown report version " + version; return false; }
                    var kind = r.ReadByte();
                    if (kind > LastKind) { error = "unknown report kind " + kind; return false; }
                    var result = new HelloExt { Kind = (HelloExtKind)kind };
                    var count = r.ReadUInt16();
                    if (count > MaxRecords) { error = count + " records, over " + MaxRecords; return false; }
                    var seen = new HashSet<ushort>();
                    for (var i = 0; i < count; i++)
                    {
                        var tag = r.ReadUInt16();
                        var length = r.ReadInt32();
                        // Checked against the bytes actually left before ReadBytes, so a corrupt
                        // length is refused instead of quietly reading short.
                        if (length < 0 || length > r.BaseStream.Length - r.BaseStream.Position)
                        { error = "record " + tag + " length " + length + " past the end"; return false; }
                        var payload = r.ReadBytes(length);
                        // The tags this build knows. An unknown one is skipped, so a report from a newer build still yields what this one understands.
                        if (tag < TagHashes || tag > TagPolicy) continue;
                        // Only known tags are checked for repeats; unknown ones may repeat, since
                        // they are skipped.
                        if (!seen.Add(tag)) { error = "duplicate record " + tag; return false; }
                        if (!ReadRecord(tag, payload, result, out error)) return false;
                    }
                    // Bytes after the last declared record mean the count and contents disagree,
                    // so the report is refused.
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    ext = result;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "report is truncated"; return false; }
            catch (IOException ex) { error = ex.Message; return false; }
            catch (ArgumentException ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Decodes one known record into e using a reader over just its payload, so it cannot run
        /// into the next record; running short throws EndOfStreamException, which TryRead catches,
        /// and leftover bytes are refused at the end.
        /// </summary>
        static bool ReadRecord(ushort tag, byte[] payload, HelloExt e, out string error)
        {
            error = null;
            using (var r = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8))
            {
                switch (tag)
                {
                    case TagHashes:
                    {
                        var n = r.ReadUInt16();
                        if (n > MaxOwners) { error = n + " content owners, over " + MaxOwners; return false; }
                        var h = new ContentHashes();
                        for (var i = 0; i < n; i++)
                        {
                            var id = HelloCodec.ReadString(r);
                            var count = r.ReadInt32();
                            var hash = r.ReadUInt64();
                            // All three fields are read before the check, so a bad owner is
                            // reported rather than misaligning the reads that follow.
                            if (string.IsNullOrEmpty(id) || count < 0) { error = "bad content owner"; return false; }
                            if (h.Owners.ContainsKey(id)) { error = "duplicate content owner"; return false; }
                            h.Owners[id] = new OwnerHash { Count = count, Hash = hash };
                        }
                        e.Content = h;
                        break;
                    }
                    case TagPackageIds:
                    {
                        var n = r.ReadUInt16();
                        if (n > MaxOwners) { error = n + " package ids, over " + MaxOwners; return false; }
                        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
                        for (var i = 0; i < n; i++)
                        {
                            var id = HelloCodec.ReadString(r);
                            var pid = HelloCodec.ReadString(r);
                            // The same PackageIds.IsValid test the writer filters by.
                            if (string.IsNullOrEmpty(id) || !PackageIds.IsValid(pid)) { error = "invalid package id"; return false; }
                            ids[id] = pid;
                        }
                        e.PackageIds = ids;
                        break;
                    }
                    case TagNames:
                    {
                        var truncated = r.ReadByte();
                        if (truncated > 1) { error = "bad truncated flag"; return false; }
                        var n = r.ReadInt32();
                        if (n < 0 || n > MaxContentNames) { error = n + " content names, over " + MaxContentNames; return false; }
                        // Capacity is capped at MaxOwners so a claimed count of up to 8192 does
                        // not preallocate before any entry is read; a payload shorter than its
                        // claim throws while reading.
                        var list = new List<ContentEntry>(Math.Min(n, MaxOwners));
                        for (var i = 0; i < n; i++)
                        {
                            var owner = HelloCodec.ReadString(r);
                            var kind = r.ReadByte();
                            if (kind > LastContentKind) { error = "unknown content kind " + kind; return false; }
                            var name = HelloCodec.ReadString(r);
                            list.Add(new ContentEntry(owner, (ContentKind)kind, name));
                        }
                        e.ContentNames = list;
                        e.ContentNamesTruncated = truncated == 1;
                        break;
                    }
                    case TagPolicy:
                    {
                        var policy = r.ReadByte();
                        if (policy > LastPolicy) { error = "unknown content policy " + policy; return false; }
                        e.Policy = (ContentMismatchPolicy)policy;
                        break;
                    }
                }
                // A payload longer than its fields is refused, matching the whole-report
                // trailing-bytes check.
                if (r.BaseStream.Position != r.BaseStream.Length) { error = "record " + tag + " has trailing bytes"; return false; }
            }
            return true;
        }

        internal static byte[] Build(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                write(w);
                // Flush before ToArray so anything the writer buffered is in the array; both run
                // before the usings dispose the writer and stream.
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
