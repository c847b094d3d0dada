/*
 * Reads an NTFS volume and turns its MFT records into recovered items. Open parses the boot
 * sector, loads the MFT's runlist from its own record (falling back to the mirror location), loads
 * the cluster bitmap, label and log-file extents, and marks those regions as metadata. Scan then
 * walks the MFT runs in chunks and hands each fixed-up FILE record to ParseRecord. ParseRecord
 * files away extension-record fragments and directory names, and emits ordinary items immediately.
 * Finish then re-resolves folders that were still unknown and builds the files whose data runs
 * live in extension records. Open must succeed before Scan, because Scan, RecordOffset and
 * BuildItem rely on _mftRuns, RecordSize, ClusterSize and _bitmap.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.FileSystems.Ntfs;

/// <summary>
/// Minimal NTFS reader for undeleting. Walks the MFT for FILE records, follows runlists, and
/// emits one <see cref="RecoveredItem"/> per record with a $DATA stream. Directory parent chains
/// come from $FILE_NAME so orphaned contents can be resolved.
/// </summary>
internal sealed class NtfsVolume
{
    private readonly ScanContext _ctx;
    /// <summary>
    /// Byte offset of the volume on the device; every LCN becomes an absolute position as _base +
    /// lcn * ClusterSize.
    /// </summary>
    private readonly long _base;
    /// <summary>
    /// Created in Open and dereferenced without a null check in BuildItem, so items can only be
    /// built after Open has run.
    /// </summary>
    private ClusterBitmap? _bitmap;
    /// <summary>
    /// Directory records seen so far, keyed by MFT record number; ResolveFolder walks parent chains
    /// through this map.
    /// </summary>
    private readonly Dictionary<long, DirInfo> _dirs = new();
    /// <summary>
    /// Base records that carry an attribute list; their data runs may sit in extension records
    /// later in the MFT, so they are built in Finish.
    /// </summary>
    private readonly List<FileCandidate> _files = new();
    /// <summary>
    /// Data fragments from extension records, keyed by base record number; each is paired with the
    /// sequence number from the top 16 bits of the extension's base reference.
    /// </summary>
    private readonly Dictionary<long, List<(ushort Seq, Fragment Fragment)>> _extFragments = new();
    /// <summary>
    /// MFT location as (LCN, cluster count) pairs in stream order; an LCN of -1 marks a sparse run
    /// with no clusters on disk.
    /// </summary>
    private List<(long Lcn, long Count)> _mftRuns = new();

    public NtfsVolume(ScanContext ctx, VolumeInfo volume) { _ctx = ctx; Volume = volume; _base = volume.Offset; }

    public VolumeInfo Volume { get; }
    public long ClusterSize { get; private set; }
    public long TotalClusters { get; private set; }
    public int RecordSize { get; private set; }
    public long RecordCount { get; private set; }

    /// <summary>
    /// Returns false when the boot-sector geometry is out of range or neither MFT copy yields at
    /// least one record.
    /// </summary>
    public bool Open()
    {
        var boot = _ctx.ReadBytes(_base, 512);
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        int spc = boot[13];
        // Values above 128 are read as a negative power of two: 244 gives 1 << 12 = 4096 sectors
        // per cluster. At this point cs counts sectors, not bytes.
        long cs = spc > 128 ? 1L << (256 - spc) : spc;
        if (bps < 256 || bps > 4096 || cs == 0) return false;
        ClusterSize = bps * cs;
        long totalSectors = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(40));
        // Divides by sectors per cluster, because cs has not been converted to bytes.
        TotalClusters = totalSectors / cs;
        long mftLcn = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(48));
        long mirrLcn = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(56));
        sbyte recBits = (sbyte)boot[64];
        // A positive value counts clusters per record; a negative one is a power-of-two byte size,
        // so -10 gives 1024. Zero yields 1 byte, which the range check rejects.
        RecordSize = recBits > 0 ? (int)(recBits * ClusterSize) : 1 << -recBits;
        if (RecordSize < 256 || RecordSize > 65536) return false;
        Volume.ClusterSize = ClusterSize;
        _ctx.Metadata(_base, ClusterSize);

        // Tries the primary MFT first and the mirror only if the primary fails. The MFT runs are
        // then marked as metadata.
        if (!LoadMftRuns(mftLcn) && !LoadMftRuns(mirrLcn)) return false;
        foreach (var (lcn, count) in _mftRuns) _ctx.Metadata(_base + lcn * ClusterSize, count * ClusterSize);

        // $Bitmap
        _bitmap = new ClusterBitmap(_base, ClusterSize, TotalClusters);
        // Record 6 is read through RecordOffset, which only works once _mftRuns is loaded.
        var bmRec = ReadRecord(6);
        if (bmRec is not null && TryGetUnnamedData(bmRec, out var brun, out _, out long bsize))
        {
            // Only enough bytes to hold one bit per cluster, capped by the stream size: 1,000,001
            // clusters need 125,001 bytes.
            long need = Math.Min(bsize, (TotalClusters + 7) / 8);
            var bytes = ReadRuns(brun, need);
            _bitmap.LoadBytes(bytes);
            foreach (var r in brun)
                if (r.Lcn >= 0) _ctx.Metadata(_base + r.Lcn * ClusterSize, r.Count * ClusterSize);
        }
        // The bitmap is published even when record 6 could not be read.
        Volume.Allocation = _bitmap;

        // $Volume label
        var volRec = ReadRecord(3);
        if (volRec is not null)
        {
            foreach (var a in Attributes(volRec))
                if (a.Type == 0x60 && !a.NonResident)
                {
                    // Takes the first resident attribute of type 0x60 and decodes its value as
                    // UTF-16LE.
                    Volume.Label = Encoding.Unicode.GetString(volRec, a.ValueOffset, a.ValueLength);
                    break;
                }
        }

        // $LogFile
        var logRec = ReadRecord(2);
        // Record 2's unnamed non-resident $DATA clusters are marked as metadata; sparse runs are
        // skipped.
        if (logRec is not null && TryGetUnnamedData(logRec, out var mr, out _, out _))
            foreach (var r in mr) if (r.Lcn >= 0) _ctx.Metadata(_base + r.Lcn * ClusterSize, r.Count * ClusterSize);
        return true;
    }

    /// <summary>
    /// Reads the MFT's own record straight from the given cluster, because RecordOffset cannot map
    /// records until _mftRuns is set. RecordCount is the smaller of the stream size and the runs'
    /// byte span, divided by RecordSize. For example, 100 clusters of 4096 bytes holding a
    /// 409,600-byte stream give 400 records of 1024 bytes.
    /// </summary>
    private bool LoadMftRuns(long lcn)
    {
        if (lcn <= 0 || lcn >= TotalClusters) return false;
        var rec = _ctx.ReadBytes(_base + lcn * ClusterSize, RecordSize);
        if (!rec.AsSpan(0, 4).SequenceEqual("FILE"u8)) return false;
        ApplyFixup(rec);
        if (!TryGetUnnamedData(rec, out var runs, out _, out long size)) return false;
        _mftRuns = runs;
        long clusters = runs.Sum(r => r.Count);
        long bytesAvail = Math.Min(size, clusters * ClusterSize);
        RecordCount = bytesAvail / RecordSize;

        // Fragmented $MFT: the base record references the real $DATA in extension records.
        var listEntries = AttributeListEntries(rec).Where(e => e.Type == 0x80 && e.NameLength == 0 && (e.Reference & 0xFFFFFFFFFFFF) != 0).ToList();
        foreach (var e in listEntries.OrderBy(e => e.StartVcn))
        {
            // Resolved through the base record's runs already stored in _mftRuns, so the extension
            // record must lie inside them.
            var extRec = ReadRecord(e.Reference & 0xFFFFFFFFFFFF);
            if (extRec is not null && TryGetUnnamedData(extRec, out var er, out _, out _))
                _mftRuns.AddRange(er);
        }
        // The record count is recomputed only when extension runs were involved, against the same
        // stream size.
        if (listEntries.Count > 0)
        {
            clusters = _mftRuns.Sum(r => r.Count);
            RecordCount = Math.Min(size, clusters * ClusterSize) / RecordSize;
        }
        return RecordCount > 0;
    }

    /// <summary>
    /// Walks the runs, subtracting each run's byte span until the offset falls inside one. With
    /// runs (100,4) and (500,8), 4096-byte clusters and 1024-byte records, record 20 starts 20480
    /// bytes in: past 16384 for the first run, it lands 4096 bytes into LCN 500. Returns -1 for
    /// sparse runs or past the end.
    /// </summary>
    public long RecordOffset(long record)
    {
        long off = record * RecordSize;
        foreach (var (lcn, count) in _mftRuns)
        {
            long rs = count * ClusterSize;
            if (off < rs) return lcn < 0 ? -1 : _base + lcn * ClusterSize + off;
            off -= rs;
        }
        return -1;
    }

    /// <summary>
    /// Returns null when the offset is unmapped or the FILE signature is absent. Fixup errors are
    /// not reported.
    /// </summary>
    private byte[]? ReadRecord(long record)
    {
        long off = RecordOffset(record);
        if (off < 0) return null;
        var rec = _ctx.ReadBytes(off, RecordSize);
        if (!rec.AsSpan(0, 4).SequenceEqual("FILE"u8)) return null;
        ApplyFixup(rec);
        return rec;
    }

    /// <summary>
    /// Fills a buffer run by run; sparse runs leave zeros. The size is clamped to between 0 and
    /// Array.MaxLength.
    /// </summary>
    private byte[] ReadRuns(List<(long Lcn, long Count)> runs, long size)
    {
        size = Math.Clamp(size, 0, Array.MaxLength);
        var data = new byte[size];
        long o = 0;
        foreach (var (lcn, count) in runs)
        {
            if (o >= size) break;
            // Limits the last run to what is still needed. With size 10000, 4096-byte clusters and
            // o = 8192, 1808 bytes remain, so one cluster is allowed and n is 1808.
            long clusters = Math.Min(Math.Max(count, 0), (size - o + ClusterSize - 1) / ClusterSize);
            long n = Math.Min(clusters * ClusterSize, size - o);
            if (lcn >= 0) _ctx.Read(_base + lcn * ClusterSize, data.AsSpan((int)o, (int)n));
            o += n;
        }
        return data;
    }

    /// <summary>
    /// Applies the update sequence array. Its first entry is the tag, and each later entry restores
    /// the last two bytes of one stride-sized sector. A 1024-byte record with 3 entries has a
    /// 512-byte stride. Bytes are restored even when a sector's tag does not match; the false
    /// result only reports the mismatch. Fewer than 2 entries or a stride under 256 leaves the
    /// record untouched.
    /// </summary>
    internal static bool ApplyFixup(Span<byte> rec)
    {
        int usaOff = BinaryPrimitives.ReadUInt16LittleEndian(rec[4..]);
        int usaCount = BinaryPrimitives.ReadUInt16LittleEndian(rec[6..]);
        if (usaCount < 2 || usaOff + usaCount * 2 > rec.Length) return false;
        int stride = rec.Length / (usaCount - 1);
        if (stride < 256) return false;
        ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(rec[usaOff..]);
        bool ok = true;
        for (int i = 1; i < usaCount; i++)
        {
            int end = i * stride - 2;
            if (end + 2 > rec.Length) break;
            if (BinaryPrimitives.ReadUInt16LittleEndian(rec[end..]) != tag) ok = false;
            rec[end] = rec[usaOff + i * 2];
            rec[end + 1] = rec[usaOff + i * 2 + 1];
        }
        return ok;
    }

    /// <summary>
    /// ValueOffset and ValueLength are absolute positions within the record, filled only for
    /// resident attributes with headers of at least 24 bytes; otherwise they are zero.
    /// </summary>
    private readonly record struct Attr(uint Type, int Offset, int Length, bool NonResident, int NameLength, int NameOffset, ushort Flags, int ValueOffset, int ValueLength);

    /// <summary>
    /// Starts at the first-attribute offset (0x14) and stops at the used size (0x18), at the end
    /// marker, at a length outside 16..remaining, or after 128 attributes.
    /// </summary>
    private static IEnumerable<Attr> Attributes(byte[] rec)
    {
        int pos = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x14));
        int used = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(0x18)), rec.Length);
        for (int i = 0; i < 128 && pos + 16 <= used; i++)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(pos));
            if (type == 0xFFFFFFFF) yield break;
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(pos + 4));
            if (len < 16 || len > rec.Length - pos) yield break;
            bool nonRes = rec[pos + 8] != 0;
            int nameLen = rec[pos + 9];
            int nameOff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(pos + 10));
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(pos + 12));
            int valOff = 0, valLen = 0;
            // Non-resident headers shorter than 0x40 are skipped, because callers read their
            // fields up to offset 0x38.
            if (nonRes && len < 0x40) { pos += len; continue; }
            if (!nonRes && len >= 24)
            {
                uint rawLen = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(pos + 16));
                // Both offset and length are clamped so the value cannot extend past its own
                // attribute.
                valOff = Math.Min(pos + BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(pos + 20)), pos + len);
                valLen = (int)Math.Min((long)rawLen, pos + len - valOff);
            }
            yield return new Attr(type, pos, len, nonRes, nameLen, nameOff, flags, valOff, valLen);
            pos += len;
        }
    }

    /// <summary>
    /// Returns an empty span when the runlist offset at 0x20 points outside the attribute.
    /// </summary>
    private static ReadOnlySpan<byte> RunList(byte[] rec, Attr a)
    {
        int runsOff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(a.Offset + 0x20));
        if (runsOff >= a.Length) return ReadOnlySpan<byte>.Empty;
        return rec.AsSpan(a.Offset + runsOff, a.Length - runsOff);
    }

    /// <summary>
    /// Each header byte gives the byte count of the length in its low nibble and of the signed LCN
    /// delta in its high nibble. For example, header 0x21 with bytes 10 00 01 gives (256, 16). Then
    /// 0x11 with 08 F0 sign-extends to -16, giving (240, 8). An offset size of 0 adds a sparse (-1,
    /// len) run without moving the LCN. Decoding stops at a zero header or a truncated or oversized
    /// field.
    /// </summary>
    internal static List<(long Lcn, long Count)> DecodeRuns(ReadOnlySpan<byte> data)
    {
        var list = new List<(long, long)>();
        long lcn = 0;
        int p = 0;
        while (p < data.Length)
        {
            byte header = data[p++];
            if (header == 0) break;
            int lenSize = header & 0xF, offSize = header >> 4;
            if (lenSize == 0 || lenSize > 8 || offSize > 8 || p + lenSize + offSize > data.Length) break;
            long len = 0;
            for (int i = 0; i < lenSize; i++) len |= (long)data[p + i] << (8 * i);
            p += lenSize;
            if (offSize == 0) { list.Add((-1, len)); continue; }
            long off = 0;
            for (int i = 0; i < offSize; i++) off |= (long)data[p + i] << (8 * i);
            if ((data[p + offSize - 1] & 0x80) != 0) off |= -1L << (8 * offSize);
            p += offSize;
            lcn += off;
            list.Add((lcn, len));
        }
        return list;
    }

    /// <summary>
    /// Accepts only the first non-resident unnamed $DATA. Resident data returns false with empty
    /// runs. The start VCN comes from 0x10 and the data size from 0x30.
    /// </summary>
    private bool TryGetUnnamedData(byte[] rec, out List<(long Lcn, long Count)> runs, out long startVcn, out long dataSize)
    {
        runs = new List<(long, long)>();
        startVcn = 0;
        dataSize = 0;
        foreach (var a in Attributes(rec))
        {
            if (a.Type != 0x80 || a.NameLength != 0 || !a.NonResident) continue;
            startVcn = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x10));
            dataSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x30));
            runs = DecodeRuns(RunList(rec, a));
            return true;
        }
        return false;
    }

    private readonly record struct ListEntry(uint Type, int NameLength, long StartVcn, long Reference);

    /// <summary>
    /// Reads each attribute list from the resident value, or through its runs when non-resident;
    /// lists claiming more than 1 MiB are skipped. Each entry gives its type at 0, length at 4,
    /// name length at 6, start VCN at 8 and reference at 16. Parsing stops at a length under 26,
    /// which also guarantees forward progress.
    /// </summary>
    private List<ListEntry> AttributeListEntries(byte[] rec)
    {
        var list = new List<ListEntry>();
        foreach (var a in Attributes(rec))
        {
            if (a.Type != 0x20) continue;
            byte[] data;
            if (!a.NonResident)
                data = rec.AsSpan(a.ValueOffset, a.ValueLength).ToArray();
            else
            {
                long dataSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x30));
                if (dataSize > 1 << 20) continue;
                data = ReadRuns(DecodeRuns(RunList(rec, a)), dataSize);
            }
            for (int p = 0; p + 26 <= data.Length;)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p));
                int len = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 4));
                if (len < 26) break;
                list.Add(new ListEntry(type, data[p + 6], (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(p + 8)), (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(p + 16))));
                p += len;
            }
        }
        return list;
    }

    /// <summary>
    /// Reads up to 1024 records at a time within one MFT run, so a chunk never spans two runs.
    /// Sparse runs read as zeros and fail the FILE check. Record numbers come from the running
    /// total, which is valid because runs are visited in stream order. Each record is copied before
    /// its fixup, so the reused buffer stays raw.
    /// </summary>
    public void Scan()
    {
        const int Chunk = 1024;
        var buffer = new byte[Chunk * RecordSize];
        long done = 0;
        long start = Environment.TickCount64;
        foreach (var (lcn, count) in _mftRuns)
        {
            // Records per run, for example 8 clusters of 4096 bytes with 1024-byte records gives
            // 32.
            long totalRecs = count * ClusterSize / RecordSize;
            long r = 0;
            while (r < totalRecs && done < RecordCount)
            {
                _ctx.Checkpoint();
                int n = (int)Math.Min(Chunk, Math.Min(totalRecs - r, RecordCount - done));
                long readOff = lcn < 0 ? -1 : _base + lcn * ClusterSize + r * RecordSize;
                var span = buffer.AsSpan(0, n * RecordSize);
                if (readOff < 0) span.Clear(); else _ctx.Read(readOff, span);
                for (int i = 0; i < n; i++)
                {
                    var rec = span.Slice(i * RecordSize, RecordSize);
                    if (!rec[..4].SequenceEqual("FILE"u8)) continue;
                    var copy = rec.ToArray();
                    ApplyFixup(copy);
                    ParseRecord(copy, done + i, readOff < 0 ? -1 : readOff + (long)i * RecordSize);
                }
                done += n;
                r += n;
                // The elapsed-time floor of 1 ms avoids dividing by zero in the bytes-per-second
                // figure.
                double elapsed = Math.Max(0.001, (Environment.TickCount64 - start) / 1000.0);
                _ctx.Progress(ScanPhase.ReadingFileSystem, done, RecordCount, readOff, (done * RecordSize) / elapsed, "MFT");
                if (readOff >= 0) _ctx.Listener.OnRegionScanned(readOff, (long)n * RecordSize);
            }
            if (done >= RecordCount) break;
        }
        Finish();
    }

    /// <summary>
    /// One $DATA attribute segment: the VCN where it starts and its decoded runs.
    /// </summary>
    private sealed class Fragment
    {
        public long StartVcn;
        // The stream size, carried only by the segment starting at VCN 0.
        public long DataSize;
        public List<(long Lcn, long Count)> Runs = new();
    }

    /// <summary>
    /// Per-record state gathered by ParseRecord and turned into a RecoveredItem by BuildItem,
    /// possibly later in Finish.
    /// </summary>
    private sealed class FileCandidate
    {
        public long Record;
        public ushort Seq;
        public bool InUse;
        public string Name = "";
        public long ParentRecord;
        public ushort ParentSeq;
        public DateTime? Created, Modified, Accessed;
        public byte[]? Resident;
        public long DataSize, InitSize;
        public int CompressionUnit;
        public bool Compressed, Encrypted, Sparse;
        public bool HasAttributeList;
        public bool HasData;
        public List<Fragment> Fragments = new();
    }

    /// <summary>
    /// Seq is the directory's own sequence number, checked against children's parent references in
    /// ResolveFolder.
    /// </summary>
    private sealed record DirInfo(string Name, long ParentRecord, ushort ParentSeq, ushort Seq, bool InUse);

    /// <summary>
    /// Reads the sequence number at 0x10 and the flags at 0x16 (bit 0 in use, bit 1 directory). The
    /// base reference at 0x20 holds a record number in its low 48 bits and a sequence number in its
    /// top 16 bits; a non-zero base record marks an extension record.
    /// </summary>
    private void ParseRecord(byte[] rec, long recordNo, long recordOffset)
    {
        ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x10));
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x16));
        bool inUse = (flags & 1) != 0;
        bool isDir = (flags & 2) != 0;
        long baseRef = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(0x20));
        long baseRecord = baseRef & 0xFFFFFFFFFFFF;

        if (baseRecord != 0)
        {
            // Extension record — collect data runs for the base record.
            if (TryGetUnnamedData(rec, out var runs, out long vcn, out long size))
            {
                if (!_extFragments.TryGetValue(baseRecord, out var list)) _extFragments[baseRecord] = list = new();
                list.Add(((ushort)(baseRef >> 48), new Fragment { StartVcn = vcn, Runs = runs, DataSize = size }));
            }
            return;
        }

        // Skip the reserved system records, but keep the root directory (record 5).
        if (recordNo < 16 && recordNo != 5) return;

        // Among several $FILE_NAME attributes, namespaces 1 or 3 rank highest, then 0, then the
        // rest. Only a strictly higher rank replaces the name, so ties keep the first. The parent
        // reference and FN timestamps always come from the chosen name.
        string? name = null;
        int nameRank = -1;
        long parentRef = 0;
        ushort parentSeq = 0;
        DateTime? fnC = null, fnM = null, fnA = null;
        var fc = new FileCandidate { Record = recordNo, Seq = seq, InUse = inUse };
        DateTime? siC = null, siM = null, siA = null;
        foreach (var a in Attributes(rec))
        {
            switch (a.Type)
            {
                case 0x10: // $STANDARD_INFORMATION
                    if (!a.NonResident && a.ValueLength >= 32)
                    {
                        siC = FileTime(rec, a.ValueOffset);
                        siM = FileTime(rec, a.ValueOffset + 8);
                        siA = FileTime(rec, a.ValueOffset + 24);
                    }
                    break;
                case 0x20: // $ATTRIBUTE_LIST
                    fc.HasAttributeList = true;
                    break;
                case 0x30: // $FILE_NAME
                    if (!a.NonResident && a.ValueLength >= 66)
                    {
                        int p = a.ValueOffset;
                        // The name length in UTF-16 units is at 64 and the namespace at 65;
                        // characters start at 66 and must fit the value.
                        int nLen = rec[p + 64], ns = rec[p + 65];
                        if (66 + nLen * 2 <= a.ValueLength)
                        {
                            int rank = ns is 1 or 3 ? 3 : ns == 0 ? 2 : 1;
                            if (rank > nameRank)
                            {
                                nameRank = rank;
                                name = Encoding.Unicode.GetString(rec, p + 66, nLen * 2);
                                ulong pr = BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(p));
                                parentRef = (long)pr & 0xFFFFFFFFFFFF;
                                parentSeq = (ushort)(pr >> 48);
                                fnC = FileTime(rec, p + 8);
                                fnM = FileTime(rec, p + 16);
                                fnA = FileTime(rec, p + 32);
                            }
                        }
                    }
                    break;
                case 0x80: // $DATA
                    if (a.NameLength != 0) break;
                    fc.HasData = true;
                    // Any bit in the low flag byte counts as compressed.
                    fc.Compressed = (a.Flags & 0xFF) != 0;
                    fc.Encrypted = (a.Flags & 0x4000) != 0;
                    fc.Sparse = (a.Flags & 0x8000) != 0;
                    if (!a.NonResident)
                    {
                        fc.Resident = rec.AsSpan(a.ValueOffset, a.ValueLength).ToArray();
                        fc.DataSize = fc.InitSize = a.ValueLength;
                    }
                    else
                    {
                        long startVcn = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x10));
                        fc.CompressionUnit = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(a.Offset + 0x22));
                        // Sizes are read only from the segment starting at VCN 0; other segments
                        // leave them unset.
                        if (startVcn == 0)
                        {
                            fc.DataSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x30));
                            fc.InitSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(a.Offset + 0x38));
                        }
                        fc.Fragments.Add(new Fragment { StartVcn = startVcn, Runs = DecodeRuns(RunList(rec, a)) });
                    }
                    break;
                case 0xA0 when isDir && inUse && a.NonResident: // $INDEX_ALLOCATION — marks the index clusters as metadata
                {
                    foreach (var (lcn, count) in DecodeRuns(RunList(rec, a)))
                        if (lcn >= 0 && lcn + count <= TotalClusters) _ctx.Metadata(_base + lcn * ClusterSize, count * ClusterSize);
                    break;
                }
            }
        }
        // Records without a usable $FILE_NAME are dropped entirely, directories included.
        if (name is null) return;

        // Directories are kept for path resolution whether or not they are in use, and are never
        // emitted as items.
        if (isDir)
        {
            _dirs[recordNo] = new DirInfo(name, parentRef, parentSeq, seq, inUse);
            return;
        }
        if (inUse && !_ctx.Options.IncludeExistingFiles) return;
        if (!fc.HasData && !fc.HasAttributeList) return;

        // Prefer SI timestamps, falling back to FN timestamps.
        fc.Created = siC ?? fnC; fc.Modified = siM ?? fnM; fc.Accessed = siA ?? fnA;
        fc.Name = name;
        fc.ParentRecord = parentRef;
        fc.ParentSeq = parentSeq;

        // Attribute-list files wait for Finish, because their extension fragments may not have
        // been scanned yet.
        if (fc.HasAttributeList) { _files.Add(fc); return; }
        var folder = ResolveFolder(fc.ParentRecord, fc.ParentSeq, _liveCache);
        var item = BuildItem(fc, fc.Fragments, folder.Path, folder.Unknown);
        if (item is not null)
        {
            _ctx.Emit(item);
            if (folder.Unknown) _pending.Add((fc, item));
        }
    }

    // Items are emitted as soon as their record is parsed. Their $FILE_NAME parent may live at an
    // MFT offset the sequential scan has not reached yet, so unknown folders are resolved again
    // once the whole MFT has been read.
    private readonly Dictionary<(long, ushort), (string Path, bool Unknown)> _liveCache = new();
    /// <summary>
    /// Items already emitted with an unknown folder, kept so Finish can fix their folder in place.
    /// </summary>
    private readonly List<(FileCandidate File, RecoveredItem Item)> _pending = new();

    /// <summary>
    /// Re-resolves pending folders with a fresh cache and reports only items whose folder became
    /// known or changed. It then builds the deferred attribute-list files. An extension fragment is
    /// accepted when its sequence equals the base's, is one less, or is zero. A fragment is skipped
    /// if its StartVcn is already present, so the base record's own fragments win.
    /// </summary>
    private void Finish()
    {
        _ctx.Flush();

        var cache = new Dictionary<(long, ushort), (string, bool)>();
        var updated = new List<RecoveredItem>();
        foreach (var (fc, item) in _pending)
        {
            var (path, unknown) = ResolveFolder(fc.ParentRecord, fc.ParentSeq, cache: cache);
            if (!unknown || path != item.Folder)
            {
                item.Folder = path;
                if (!unknown) item.Flags &= ~ItemFlags.FolderUnknown;
                updated.Add(item);
            }
        }
        if (updated.Count > 0) _ctx.Listener.OnItemsUpdated(updated);

        foreach (var fc in _files)
        {
            _ctx.Checkpoint();
            var (path, unknown) = ResolveFolder(fc.ParentRecord, fc.ParentSeq, cache: cache);
            var fragments = new List<Fragment>(fc.Fragments);
            if (_extFragments.TryGetValue(fc.Record, out var ext))
                foreach (var (seq, fr) in ext)
                    if ((seq == fc.Seq || seq + 1 == fc.Seq || seq == 0) && !fragments.Any(x => x.StartVcn == fr.StartVcn))
                    {
                        fragments.Add(fr);
                        // The base record had no VCN 0 segment, so the stream size comes from this one.
                        if (fr.StartVcn == 0) fc.DataSize = fr.DataSize;
                    }
            // BuildItem relies on fragments being in VCN order to place gaps.
            fragments.Sort((a, b) => a.StartVcn.CompareTo(b.StartVcn));
            var item = BuildItem(fc, fragments, path, unknown);
            if (item is not null) _ctx.Emit(item);
        }
        _ctx.Flush();
    }

    /// <summary>
    /// Returns null when there is neither resident data nor any fragment. Fragments become byte
    /// extents in VCN order. If a fragment starts past the expected VCN, a sparse gap is inserted:
    /// a 10-cluster fragment at VCN 0 followed by one at VCN 16 adds a 6-cluster gap. Runs reaching
    /// past TotalClusters become sparse and mark the item damaged.
    /// </summary>
    private RecoveredItem? BuildItem(FileCandidate c, List<Fragment> fragments, string folder, bool orphan)
    {
        if (c.Resident is null && fragments.Count == 0) return null;
        var item = new RecoveredItem
        {
            Name = c.Name,
            Folder = folder,
            VolumeIndex = Volume.Index,
            VolumeName = Volume.DisplayName,
            FileSystem = FsType.Ntfs,
            IsDeleted = !c.InUse,
            Origin = ItemOrigin.FileSystem,
            CreatedUtc = c.Created,
            ModifiedUtc = c.Modified,
            AccessedUtc = c.Accessed,
            MetadataOffset = RecordOffset(c.Record),
        };
        if (orphan) item.Flags |= ItemFlags.FolderUnknown;
        if (c.InUse) item.Flags |= ItemFlags.Existing;

        if (c.Resident is not null)
        {
            item.ResidentData = c.Resident;
            item.Size = c.Resident.Length;
            item.Prospect = Prospect.Good;
        }
        else
        {
            item.Size = c.DataSize;
            item.ValidLength = c.InitSize;
            var extents = new List<Extent>();
            long allocatedClusters = 0, clustersSeen = 0;
            bool badRun = false;
            long nextVcn = 0;
            foreach (var f in fragments)
            {
                if (f.StartVcn > nextVcn)
                {
                    extents.Add(new Extent(-1, (f.StartVcn - nextVcn) * ClusterSize));
                    nextVcn = f.StartVcn;
                }
                foreach (var (lcn, count) in f.Runs)
                {
                    if (lcn < 0) extents.Add(new Extent(-1, count * ClusterSize));
                    else if (lcn + count > TotalClusters) { badRun = true; extents.Add(new Extent(-1, count * ClusterSize)); }
                    else
                    {
                        extents.Add(new Extent(_base + lcn * ClusterSize, count * ClusterSize));
                        clustersSeen += count;
                        // Live files legitimately sit on allocated blocks; judging them as overwritten would be wrong.
                        if (!c.InUse) allocatedClusters += _bitmap!.CountAllocatedClusters(lcn, count);
                    }
                    nextVcn += count;
                }
            }
            // Compressed streams are not cut to DataSize, because their on-disk extents hold
            // compressed data.
            item.Extents = TrimAndMerge(extents, c.Compressed ? long.MaxValue : c.DataSize);
            if (c.Compressed)
            {
                item.Flags |= ItemFlags.Compressed;
                // The unit exponent is at least 4, so 4096-byte clusters give 65536-byte units.
                item.CompressionUnitBytes = (int)Math.Min(int.MaxValue, ClusterSize << Math.Max(c.CompressionUnit, 4));
            }
            if (c.Sparse) item.Flags |= ItemFlags.Sparse;
            // For deleted files, no allocated clusters gives Good, all clusters allocated gives
            // Overwritten, and anything in between gives PartlyOverwritten.
            if (c.InUse) item.Prospect = Prospect.Good;
            else if (clustersSeen == 0) item.Prospect = c.DataSize == 0 ? Prospect.Good : Prospect.Unknown;
            else item.Prospect = allocatedClusters == 0 ? Prospect.Good : allocatedClusters >= clustersSeen ? Prospect.Overwritten : Prospect.PartlyOverwritten;
            if (badRun) { item.Integrity = Integrity.Damaged; item.IntegrityNote = "CLUSTER_OUT_OF_RANGE"; }
        }
        // Later checks override earlier ones: encryption replaces a damaged note, and a zero size
        // always ends as Valid with EMPTY.
        if (c.Encrypted) { item.Flags |= ItemFlags.Encrypted; item.Integrity = Integrity.Unsupported; item.IntegrityNote = "EFS"; }
        if (item.Size == 0) { item.Integrity = Integrity.Valid; item.IntegrityNote = "EMPTY"; }
        return item;
    }

    /// <summary>
    /// Cuts the extent list to size bytes. Consecutive sparse extents are merged, as are real
    /// extents where one ends where the next begins. For example, (1000, 4096) and (5096, 4096)
    /// with size 6000 become one extent (1000, 6000).
    /// </summary>
    private static Extent[] TrimAndMerge(List<Extent> extents, long size)
    {
        var result = new List<Extent>();
        long left = size;
        foreach (var e in extents)
        {
            if (left <= 0) break;
            long len = Math.Min(e.Length, left);
            if (result.Count > 0)
            {
                var prev = result[^1];
                bool mergeSparse = prev.IsSparse && e.IsSparse;
                bool mergeReal = !prev.IsSparse && !e.IsSparse && prev.End == e.Offset;
                if (mergeSparse || mergeReal)
                {
                    result[^1] = new Extent(prev.Offset, prev.Length + len);
                    left -= len;
                    continue;
                }
            }
            result.Add(new Extent(e.Offset, len));
            left -= len;
        }
        return result.ToArray();
    }

    /// <summary>
    /// Record 5 ends the chain with an empty path. Beyond 64 levels the result is "…" and unknown.
    /// A sequence of 0 matches any directory. Otherwise the directory's sequence must equal it, or
    /// the directory must be deleted with a sequence one higher. Only known paths are cached, so
    /// unknown ones are tried again on later calls.
    /// </summary>
    private (string Path, bool Unknown) ResolveFolder(long record, ushort seq, Dictionary<(long, ushort), (string, bool)> cache, int depth = 0)
    {
        if (record == 5) return ("", false);
        if (depth > 64) return ("…", true);
        if (cache.TryGetValue((record, seq), out var hit)) return hit;
        string path;
        bool unknown;
        if (!_dirs.TryGetValue(record, out var d) || (seq != 0 && d.Seq != seq && !(!d.InUse && d.Seq == (ushort)(seq + 1))))
        {
            path = "…"; unknown = true;
        }
        else
        {
            var parent = ResolveFolder(d.ParentRecord, d.ParentSeq, cache, depth + 1);
            unknown = parent.Unknown;
            path = parent.Path.Length == 0 ? d.Name : parent.Path + "/" + d.Name;
        }
        if (!unknown) cache[(record, seq)] = (path, unknown);
        return (path, unknown);
    }

    /// <summary>
    /// Returns null for raw values outside a fixed range, so zero or garbage timestamps yield no
    /// date.
    /// </summary>
    private static DateTime? FileTime(byte[] rec, int offset)
    {
        long ft = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(offset));
        if (ft < 119600064000000000 || ft > 159992928000000000) return null;
        return DateTime.FromFileTimeUtc(ft);
    }
}
