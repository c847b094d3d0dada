/*
 * Recovers files from an exFAT volume. Open reads the boot sector geometry, loads the FAT into
 * memory and scans the root directory for the allocation bitmap, the type 0x82 entry and the
 * label, marking the boot region, FAT and those clusters as metadata in the scan context. Scan
 * relies on the cluster size, FAT array and bitmap that Open sets, so Open must return true first.
 * Scan then walks directory entry sets recursively from the root, including deleted
 * subdirectories, and emits one RecoveredItem per file. Each deleted file's prospect depends on
 * how many of its clusters the bitmap now marks as in use.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.FileSystems.ExFat;

/// <summary>exFAT recovery. Reads the boot sector, the FAT and the allocation
/// bitmap, then walks the directory sets, live and deleted, and reports the
/// files it finds.</summary>
internal sealed class ExFatVolume
{
    private readonly ScanContext _ctx;
    /// <summary>
    /// Device offset of the volume start; every offset computed here adds it.
    /// </summary>
    private readonly long _base;
    private ClusterBitmap? _bitmap;
    /// <summary>
    /// Byte offset of cluster 2 from the volume start.
    /// </summary>
    private long _heapOffset;
    private uint _rootCluster;
    private uint[] _fat = [];
    /// <summary>
    /// First clusters of directories already entered, so a loop of entries is not walked twice;
    /// Scan clears it.
    /// </summary>
    private readonly HashSet<uint> _visitedDirs = [];

    // exFAT limits a directory to 256 MB.
    private const long MaxDirectoryBytes = 256L << 20;

    public ExFatVolume(ScanContext ctx, VolumeInfo volume)
    {
        _ctx = ctx;
        Volume = volume;
        _base = volume.Offset;
    }

    public VolumeInfo Volume { get; }
    public long ClusterSize { get; private set; }
    public uint ClusterCount { get; private set; }

    /// <summary>
    /// Clusters are numbered from 2, so with ClusterCount 1000 the last valid number is 1001.
    /// </summary>
    private uint MaxCluster => ClusterCount + 1;

    /// <summary>
    /// Example: heap at 0x100000 and 4096-byte clusters put cluster 5 at _base + 0x100000 + 3 *
    /// 4096.
    /// </summary>
    private long ClusterOffset(uint c) => _base + _heapOffset + (c - 2u) * ClusterSize;

    public bool Open()
    {
        byte[] vbr = _ctx.ReadBytes(_base, 512);
        int shift = vbr[108];
        int vshift = vbr[109];
        // Offsets 108 and 109 hold the sector and cluster shifts: sectors of 512 to 4096 bytes,
        // and clusters of at most 1 << 25 bytes.
        if (shift is < 9 or > 12 || vshift > (25 - shift)) return false;
        long bytesPerSector = 1L << shift;
        ClusterSize = bytesPerSector << vshift;
        long fatOffset = BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(80)) * bytesPerSector;
        long fatLength = BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(84)) * bytesPerSector;
        _heapOffset = BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(88)) * bytesPerSector;
        ClusterCount = BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(92));
        _rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(96));
        Volume.ClusterSize = ClusterSize;
        // Boot region + FAT + bitmap → untouchable.
        _ctx.Metadata(_base, 24 * bytesPerSector);
        _ctx.Metadata(_base + fatOffset, fatLength);

        long entries = ClusterCount + 2;
        // The buffer is the smaller of the entries needed and the recorded FAT length, capped at
        // Array.MaxLength; lookups past the end of a short _fat read as 0.
        byte[] fatBytes = new byte[(int)Math.Min(Math.Min(entries * 4, Math.Max(0, fatLength)), Array.MaxLength)];
        _ctx.Read(_base + fatOffset, fatBytes);
        _fat = new uint[fatBytes.Length / 4];
        for (int i = 0; i < _fat.Length; i++)
            _fat[i] = BinaryPrimitives.ReadUInt32LittleEndian(fatBytes.AsSpan(i * 4));
        // The cap is 65536 clusters or 256 MB, whichever is fewer: with 4096-byte clusters both
        // are 65536.
        var rootChain = FatChain(_rootCluster, Math.Min(65536, MaxDirectoryBytes / ClusterSize), out _);
        byte[] root = ReadClusters(rootChain);
        // Find the allocation bitmap + label in the root before judging anything.
        for (int o = 0; o + 32 <= root.Length; o += 32)
        {
            byte t = root[o];
            if (t == 0x00) break;
            // Only the first bitmap entry is used.
            if (t == 0x81 && _bitmap is null)
            {
                uint bc = BinaryPrimitives.ReadUInt32LittleEndian(root.AsSpan(o + 20));
                long bl = (long)BinaryPrimitives.ReadUInt64LittleEndian(root.AsSpan(o + 24));
                // One bit per cluster: 1000 clusters need at most 125 bytes.
                bl = Math.Clamp(bl, 0, ((long)ClusterCount + 7) / 8);
                var bChain = FatChain(bc, (bl + ClusterSize - 1) / ClusterSize, out _);
                // If the FAT chain is empty or too short, the bitmap is assumed to sit in
                // consecutive clusters from bc.
                if (bChain.Count == 0 || (bl + ClusterSize - 1) / ClusterSize > bChain.Count)
                    bChain = Contiguous(bc, (bl + ClusterSize - 1) / ClusterSize);
                byte[] bm = ReadClusters(bChain);
                _bitmap = new ClusterBitmap(_base + _heapOffset, ClusterSize, ClusterCount);
                _bitmap.LoadBytes(bm.AsSpan(0, (int)Math.Min(bl, bm.Length)));
            }
            else if (t == 0x82)
            {
                uint uc = BinaryPrimitives.ReadUInt32LittleEndian(root.AsSpan(o + 20));
                long ul = (long)BinaryPrimitives.ReadUInt64LittleEndian(root.AsSpan(o + 24));
                // The size is rounded up to whole clusters and marked without being read: 5836
                // bytes with 4096-byte clusters protect 8192.
                _ctx.Metadata(ClusterOffset(uc), (ul + ClusterSize - 1) / ClusterSize * ClusterSize);
            }
            else if (t == 0x83)
            {
                // Up to 11 UTF-16 characters, starting at offset 2 of the entry.
                int len = Math.Min(root[o + 1], (byte)11);
                Volume.Label = Encoding.Unicode.GetString(root, o + 2, len * 2);
            }
        }
        if (_bitmap is null)
        {
            // No readable bitmap: rebuild from the FAT, which is itself authoritative.
            _bitmap = new ClusterBitmap(_base + _heapOffset, ClusterSize, ClusterCount);
            // Any nonzero FAT link counts as allocated; bit c - 2 stands for cluster c.
            for (uint c = 2; c <= MaxCluster && c < _fat.Length; c++)
                if (_fat[c] != 0) _bitmap.Set(c - 2);
        }
        Volume.Allocation = _bitmap;
        return true;
    }

    private bool IsAllocated(uint cluster) => _bitmap!.Get(cluster - 2);

    /// <summary>
    /// The walk stops at the end marker 0xFFFFFFFF (complete), at a free or out-of-range link, at a
    /// repeated cluster, or after max entries. Reaching max also counts as complete.
    /// </summary>
    private List<uint> FatChain(uint start, long max, out bool complete)
    {
        var chain = new List<uint>();
        complete = false;
        var seen = new HashSet<uint>();
        uint c = start;
        while (c >= 2 && c <= MaxCluster && chain.Count < max && seen.Add(c))
        {
            chain.Add(c);
            uint next = c < _fat.Length ? _fat[c] : 0;
            if (next == 0xFFFFFFFF) { complete = true; break; }
            if (next < 2 || next > MaxCluster) break;
            c = next;
        }
        if (chain.Count == max) complete = true;
        return chain;
    }

    /// <summary>
    /// Returns count consecutive cluster numbers, stopping after MaxCluster; the 1 &lt;&lt; 20 cap
    /// limits only the initial capacity.
    /// </summary>
    private List<uint> Contiguous(uint first, long count)
    {
        var chain = new List<uint>((int)Math.Min(count, 1 << 20));
        for (long i = 0; i < count; i++)
        {
            uint c = (uint)(first + i);
            if (c > MaxCluster) break;
            chain.Add(c);
        }
        return chain;
    }

    /// <summary>
    /// Cluster data is concatenated in list order. Each cluster is marked as metadata unless told
    /// otherwise, and every caller here keeps the default.
    /// </summary>
    private byte[] ReadClusters(IReadOnlyList<uint> clusters, bool metadata = true)
    {
        var data = new byte[(long)clusters.Count * ClusterSize];
        for (int i = 0; i < clusters.Count; i++)
        {
            _ctx.Read(ClusterOffset(clusters[i]), data.AsSpan((int)((long)i * ClusterSize), (int)ClusterSize));
            if (metadata) _ctx.Metadata(ClusterOffset(clusters[i]), ClusterSize);
        }
        return data;
    }

    /// <summary>
    /// Merges runs of consecutive clusters and trims the last run to size. Example: clusters 10,
    /// 11, 12, 20 with 4096-byte clusters and size 13000 give 12288 bytes at cluster 10 and 712 at
    /// cluster 20.
    /// </summary>
    private Extent[] ToExtents(IReadOnlyList<uint> clusters, long size)
    {
        var runs = new List<Extent>();
        long left = size;
        for (int i = 0; i < clusters.Count && left > 0;)
        {
            int j = i + 1;
            while (j < clusters.Count && clusters[j] == clusters[j - 1] + 1) j++;
            long len = Math.Min(left, (long)(j - i) * ClusterSize);
            runs.Add(new Extent(ClusterOffset(clusters[i]), len));
            left -= len;
            i = j;
        }
        return [.. runs];
    }

    /// <summary>Directory-sets walk, starting at the root directory.</summary>
    public void Scan()
    {
        _visitedDirs.Clear();
        // Pre-marking the root stops an entry that points back to it from being walked.
        _visitedDirs.Add(_rootCluster);
        var rootChain = FatChain(_rootCluster, Math.Min(65536, MaxDirectoryBytes / ClusterSize), out _);
        Walk(ReadClusters(rootChain), rootChain, "", false, 0);
    }

    // Device offset of the entry at pos within a directory whose bytes were
    // read cluster by cluster from dirClusters; -1 past the last cluster.
    private long EntryOffset(IReadOnlyList<uint> dirClusters, int pos)
    {
        // Example: with 4096-byte clusters, pos 5000 lies in the second listed cluster at offset
        // 904.
        int i = (int)(pos / ClusterSize);
        if (i >= dirClusters.Count) return -1;
        return ClusterOffset(dirClusters[i]) + pos % ClusterSize;
    }

    private void Walk(byte[] dir, IReadOnlyList<uint> dirClusters, string path, bool deletedParent, int depth)
    {
        // Caps recursion at 64 levels.
        if (depth > 64) return;
        _ctx.Checkpoint();
        for (int pos = 0; pos + 32 <= dir.Length; pos += 32)
        {
            byte etype = dir[pos];
            if (etype == 0) break; // unformatted region: end of directory
            // Only File entries (0x05) start a set; one whose in-use bit 0x80 is clear is deleted.
            if ((etype & 0x7F) != 0x05) continue; // only File sets parent the rest
            bool deleted = (etype & 0x80) == 0;
            int secondaryCount = dir[pos + 1];
            // Two to eighteen secondaries means one stream extension plus one to seventeen name
            // entries, and the whole set must fit in the buffer.
            if (secondaryCount is < 2 or > 18 || pos + (secondaryCount + 1) * 32 > dir.Length) continue;
            byte stream = dir[pos + 32];
            // The stream extension (0x40) must share the primary's deleted state, as must each
            // name entry (0x41) below.
            if ((stream & 0x7F) != 0x40 || ((stream & 0x80) == 0) != deleted) continue;
            bool complete = true;
            for (int i = 2; i <= secondaryCount; i++)
            {
                byte t = dir[pos + i * 32];
                if ((t & 0x7F) != 0x41 || ((t & 0x80) == 0) != deleted) { complete = false; break; }
            }
            if (!complete) continue;

            ushort recordedSum = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(pos + 2));
            // A deleted set is checksummed with its in-use bits forced back on, to match the sum
            // stored while it was live.
            bool sumOk = SetChecksum(dir.AsSpan(pos, (secondaryCount + 1) * 32), forceInUse: deleted) == recordedSum;
            bool isDir = (BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(pos + 4)) & 0x10) != 0;
            var s = dir.AsSpan(pos + 32, 32);
            // Flag bit 1 marks data stored contiguously, without FAT links.
            bool noChain = (s[1] & 0x02) != 0;
            int nameLen = s[3];
            long valid = (long)BinaryPrimitives.ReadUInt64LittleEndian(s[8..]);
            uint firstCluster = BinaryPrimitives.ReadUInt32LittleEndian(s[20..]);
            long allocSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(s[24..]);
            var name = new StringBuilder(nameLen);
            // Each name entry carries 15 UTF-16 units from its offset 2, read until nameLen is
            // reached.
            for (int i = 2; i <= secondaryCount && name.Length < nameLen; i++)
            {
                var f = dir.AsSpan(pos + i * 32, 32);
                for (int c = 0; c < 15 && name.Length < nameLen; c++)
                    name.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(f[(2 + c * 2)..]));
            }
            string entryName = name.ToString();
            // This jumps past the secondaries, and the loop's += 32 then lands on the next set;
            // below, pos - secondaryCount * 32 points back at the primary.
            pos += secondaryCount * 32;
            // Names that are empty or contain NUL or path-reserved characters are dropped.
            if (entryName.Length == 0 || entryName.IndexOfAny(['\0', '/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0) continue;
            // Live sets with a bad checksum are skipped; deleted ones are kept and noted.
            if (!sumOk && !deleted) continue;

            // Anything under a deleted directory is reported as deleted.
            bool childDeleted = deleted || deletedParent;
            long metaOffset = EntryOffset(dirClusters, pos - secondaryCount * 32);

            // Clusters needed, rounded up: 10000 bytes with 4096-byte clusters need 3.
            long need = (allocSize + ClusterSize - 1) / ClusterSize;
            if (isDir)
            {
                if (firstCluster >= 2 && firstCluster <= MaxCluster && _visitedDirs.Add(firstCluster))
                {
                    string childPath = path.Length == 0 ? entryName : path + "/" + entryName;
                    // Directory chains are read as at least one cluster and at most 256 MB.
                    var childChain = ResolveChain(firstCluster, Math.Clamp(need, 1, MaxDirectoryBytes / ClusterSize), noChain, childDeleted, out _);
                    if (childChain.Count == 0) continue;
                    var child = ReadClusters(childChain);
                    // A deleted directory's clusters may since hold other data, so its contents
                    // must still look like entries.
                    if (childDeleted && !LooksLikeDirectory(child)) continue;
                    Walk(child, childChain, childPath, childDeleted, depth + 1);
                }
                continue;
            }

            // Live files are emitted only when IncludeExistingFiles is set.
            if (!childDeleted && !_ctx.Options.IncludeExistingFiles) continue;
            // Primary offsets 8, 12 and 16 hold created, modified and accessed stamps. Offsets 20
            // and 21 hold the 10 ms parts, and 22 to 24 the UTC offsets; accessed has no 10 ms
            // part, so 0 is passed.
            DateTime? modified = ExFatTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(pos - secondaryCount * 32 + 12)), dir[pos - secondaryCount * 32 + 21], dir[pos - secondaryCount * 32 + 23], out bool isUtc);
            DateTime? created = ExFatTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(pos - secondaryCount * 32 + 8)), dir[pos - secondaryCount * 32 + 20], dir[pos - secondaryCount * 32 + 22], out _);
            DateTime? accessed = ExFatTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(pos - secondaryCount * 32 + 16)), 0, dir[pos - secondaryCount * 32 + 24], out _);
            var item = new RecoveredItem
            {
                Name = entryName,
                Folder = path,
                VolumeIndex = Volume.Index,
                VolumeName = Volume.DisplayName,
                FileSystem = FsType.ExFat,
                Size = allocSize,
                ValidLength = valid,
                IsDeleted = childDeleted,
                Origin = ItemOrigin.FileSystem,
                ModifiedUtc = modified,
                CreatedUtc = created,
                AccessedUtc = accessed,
                TimesAreLocal = !isUtc,
                MetadataOffset = metaOffset
            };
            if (!childDeleted) item.Flags |= ItemFlags.Existing;
            if (!sumOk) item.IntegrityNote = "ENTRY_CHECKSUM";
            // An empty file has nothing to lose.
            if (allocSize == 0) { item.Prospect = Prospect.Good; item.Integrity = Integrity.Valid; item.IntegrityNote = "EMPTY"; }
            else if (firstCluster is < 2 || firstCluster > MaxCluster) { item.Prospect = Prospect.Overwritten; item.Integrity = Integrity.Damaged; item.IntegrityNote = "CLUSTER_OUT_OF_RANGE"; }
            else
            {
                var chain = ResolveChain(firstCluster, need, noChain, childDeleted, out bool assumed);
                if (assumed) item.Flags |= ItemFlags.ContiguityAssumed;
                item.Extents = ToExtents(chain, allocSize);
                if (childDeleted)
                {
                    // A short chain means partly overwritten. Otherwise no allocated clusters
                    // means good, all allocated means overwritten, and a mix means partly
                    // overwritten.
                    long inUse = chain.Count(IsAllocated);
                    item.Prospect = chain.Count < need ? Prospect.PartlyOverwritten :
                        inUse == 0 ? Prospect.Good : inUse >= chain.Count ? Prospect.Overwritten : Prospect.PartlyOverwritten;
                }
                else item.Prospect = Prospect.Good;
            }
            _ctx.Emit(item);
        }
    }

    private List<uint> ResolveChain(uint first, long clusters, bool noFatChain, bool deleted, out bool assumed)
    {
        assumed = false;
        // NoFatChain data is taken as consecutive clusters.
        if (noFatChain) return Contiguous(first, clusters);
        var chain = FatChain(first, clusters, out bool complete);
        if (chain.Count == clusters && complete) return chain;
        // Broken chain on a deleted set: fall back to contiguous clusters, flagged.
        if (!deleted) return chain;
        assumed = true;
        return Contiguous(first, clusters);
    }

    /// <summary>
    /// At least 90 percent of the entries before the first zero type byte must be a known type,
    /// ignoring the in-use bit: 9 of 10 passes, and no entries fails.
    /// </summary>
    private static bool LooksLikeDirectory(byte[] data)
    {
        int valid = 0, total = 0;
        for (int pos = 0; pos + 32 <= data.Length; pos += 32)
        {
            byte e = data[pos];
            if (e == 0) break;
            total++;
            byte t = (byte)(e & 0x7F);
            if (t is 0x01 or 0x02 or 0x03 or 0x05 or 0x20 or 0x21 or 0x40 or 0x41 or 0x60 or 0x61) valid++;
        }
        return total > 0 && valid * 10 >= total * 9;
    }

    /// <summary>
    /// Rotate-right-and-add over the whole set, skipping bytes 2 and 3 where the sum is stored;
    /// forceInUse sets bit 7 of each entry's type byte.
    /// </summary>
    internal static ushort SetChecksum(ReadOnlySpan<byte> set, bool forceInUse)
    {
        ushort sum = 0;
        for (int i = 0; i < set.Length; i++)
        {
            if (i is 2 or 3) continue;
            byte b = set[i];
            if (forceInUse && (i % 32) == 0) b |= 0x80;
            sum = (ushort)(((sum & 1) != 0 ? 0x8000 : 0) + (sum >> 1) + b);
        }
        return sum;
    }

    private static DateTime? ExFatTime(uint ts, byte inc10ms, byte utcOffset, out bool isUtc)
    {
        isUtc = false;
        if (ts == 0) return null;
        // The packed fields are seconds/2 in bits 0-4, minute in bits 5-10, hour in bits 11-15,
        // day in bits 16-20, month in bits 21-24, and years since 1980 in bits 25-31.
        int secs = (int)(ts & 31) * 2;
        int minute = (int)(ts >> 5 & 63);
        int hour = (int)(ts >> 11 & 31);
        int day = (int)(ts >> 16 & 31);
        int month = (int)(ts >> 21 & 15);
        int year = 1980 + (int)(ts >> 25);
        if (day is < 1 or > 31 || month is < 1 or > 12 || hour > 23 || minute > 59 || secs > 59) return null;
        if (day > DateTime.DaysInMonth(year, month)) return null;
        var t = new DateTime(year, month, day, hour, minute, secs, DateTimeKind.Unspecified);
        // Increments of 0 to 199 add up to 1.99 seconds.
        if (inc10ms > 0 && inc10ms < 200) t = t.AddMilliseconds(inc10ms * 10);
        if ((utcOffset & 0x80) != 0)
        {
            // Bit 7 marks a valid offset; the low 7 bits are signed quarter hours. 0xA4 gives 36
            // (+9 h, subtracted to reach UTC), and 0xF8 gives -8 (-2 h).
            int q = (sbyte)(utcOffset << 1) >> 1;
            isUtc = true;
            return DateTime.SpecifyKind(t.AddMinutes(-q * 15), DateTimeKind.Utc);
        }
        // Without an offset the stamp is local time of unknown zone.
        return DateTime.SpecifyKind(t, DateTimeKind.Local);
    }
}
