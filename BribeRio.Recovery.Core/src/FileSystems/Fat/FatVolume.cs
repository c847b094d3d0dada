/*
 * Reads a FAT12, FAT16 or FAT32 volume from its boot sector and allocation table, then walks the
 * directory tree from the root. It emits a recovered item for each deleted file, and for existing
 * files when the options ask for them. Open must run first: it parses the boot sector into
 * geometry fields, loads the FAT into an array and publishes an allocation bitmap, and Scan and
 * every chain lookup depend on that state. The walk recurses through live chains, or through
 * deleted directories rebuilt from contiguous free clusters, and a shared visited set keeps cycles
 * from repeating. For deleted files, names are rebuilt from long-name entries or naming patterns,
 * the start cluster may be corrected for a cleared high word, and the data is mapped as one
 * contiguous run scored by how many of its clusters are already in use.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.FileSystems.Fat;

/// <summary>
/// FAT12/16/32 reader. A deleted directory entry gets 0xE5 as its first byte and its cluster
/// chain is freed, so everything here leans on validation: the 8.3/LFN pair has to agree (the
/// LFN checksum covers the short name), the start cluster has to point inside the volume, and
/// deleted data is assumed to be contiguous.
/// </summary>
internal sealed class FatVolume
{
    /// <summary>
    /// OEM code page used to decode short names and labels from directory entries; the static
    /// constructor sets it once.
    /// </summary>
    private static readonly Encoding Oem;

    private readonly ScanContext _ctx;
    /// <summary>
    /// Byte offset of the volume's boot sector within the scanned image; the offsets below are
    /// added to it.
    /// </summary>
    private readonly long _base;
    /// <summary>
    /// Byte offset of cluster 2 from the volume start; ClusterOffset adds _base to it.
    /// </summary>
    private long _dataOffset;      // absolute
    /// <summary>
    /// Offset from the volume start of the fixed root directory area, which follows all FAT copies.
    /// </summary>
    private long _rootDirOffset;   // absolute (FAT12/16 only)
    /// <summary>
    /// Root entry count from the boot sector; it sizes the fixed root area on FAT12/16 and the gap
    /// between that area and the data area.
    /// </summary>
    private int _rootEntries;
    /// <summary>
    /// First cluster of the FAT32 root directory; it is left 0 on FAT12/16.
    /// </summary>
    private uint _rootCluster;
    /// <summary>
    /// Decoded FAT, where entry n holds the cluster after n, 0 for free, or an end-of-chain value
    /// tested by IsEoc. It stays empty until Open runs.
    /// </summary>
    private uint[] _fat = [];
    /// <summary>
    /// Start clusters of directories already walked during one Scan, so a looping or cross-linked
    /// tree is entered once per directory.
    /// </summary>
    private readonly HashSet<uint> _visitedDirs = [];

    // A FAT directory holds at most 65536 entries of 32 bytes each.
    private const long MaxDirectoryBytes = 65536L * 32;

    /// <summary>
    /// Registers the code-pages provider first, because GetEncoding(850) is not available on .NET
    /// Core without it.
    /// </summary>
    static FatVolume()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Oem = Encoding.GetEncoding(850);
    }

    /// <summary>
    /// Stores the context and volume only; nothing is read until Open.
    /// </summary>
    public FatVolume(ScanContext ctx, VolumeInfo volume, FsType type)
    {
        _ctx = ctx;
        Volume = volume;
        _base = volume.Offset;
        Type = type;
    }

    public VolumeInfo Volume { get; }
    public FsType Type { get; }
    public int BytesPerSector { get; private set; }
    public long ClusterSize { get; private set; }
    public uint ClusterCount { get; private set; }
    /// <summary>
    /// Data clusters are numbered from 2, so ClusterCount clusters span 2 through ClusterCount+1.
    /// </summary>
    public uint MaxCluster => ClusterCount + 1;

    /// <summary>
    /// Cluster 2 sits at the start of the data area; with 4096-byte clusters, cluster 5 lies 12288
    /// bytes past it.
    /// </summary>
    public long ClusterOffset(uint cluster) => _base + _dataOffset + (cluster - 2) * ClusterSize;

    /// <summary>
    /// Caps directory reads at the entry limit: with 4096-byte clusters this gives 2097152 / 4096 =
    /// 512 clusters, and at least 1 when clusters are larger than the limit.
    /// </summary>
    private long MaxDirectoryClusters => Math.Max(1, MaxDirectoryBytes / ClusterSize);

    /// <summary>
    /// Parses the boot sector geometry, then loads the FAT and the bitmap. It returns false only
    /// when bytes per sector or sectors per cluster is zero, since both are divisors here and
    /// later; other values are taken as read.
    /// </summary>
    public bool Open()
    {
        var bs = _ctx.ReadBytes(_base, 512);
        BytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11));
        var spc = bs[13];
        var reserved = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(14));
        var fats = bs[16];
        _rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(17));
        var total16 = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(19));
        var fatSize16 = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(22));
        var total32 = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(32));
        var fatSize32 = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(36));

        if (BytesPerSector == 0 || spc == 0) return false;
        // Each 16-bit field is used unless it is zero, in which case the 32-bit field holds the
        // value.
        var fatSize = fatSize16 != 0 ? fatSize16 : fatSize32;
        var totalSec = total16 != 0 ? total16 : total32;

        ClusterSize = (long)BytesPerSector * spc;
        // Root area size rounded up to whole sectors: 512 entries of 32 bytes over 512-byte
        // sectors gives 32 sectors, and zero entries give none.
        var rootDirSectors = ((long)_rootEntries * 32 + BytesPerSector - 1) / BytesPerSector;
        var fatStart = (long)reserved * BytesPerSector;
        // Layout order is reserved sectors, then each FAT copy, then the fixed root area, then
        // cluster 2.
        _rootDirOffset = fatStart + (long)fats * fatSize * BytesPerSector;
        _dataOffset = _rootDirOffset + rootDirSectors * BytesPerSector;

        var dataSectors = (long)totalSec - (reserved + (long)fats * fatSize + rootDirSectors);
        // Clamped at zero, so a boot sector claiming fewer sectors than its own metadata yields no
        // clusters instead of a wrapped count.
        ClusterCount = (uint)Math.Max(0, dataSectors / spc);

        // FAT32 keeps the root cluster at offset 44 and the label at 71, while FAT12/16 keep the
        // label at 43. A blank or "NO NAME" label leaves Volume.Label unchanged.
        if (Type == FsType.Fat32)
        {
            _rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(44));
            var labelSpan = bs.AsSpan(71, 11);
            var label = Encoding.ASCII.GetString(labelSpan).Trim();
            if (label.Length > 0 && label != "NO NAME") Volume.Label = label;
        }
        else
        {
            _rootCluster = 0;
            var labelSpan = bs.AsSpan(43, 11);
            var label = Encoding.ASCII.GetString(labelSpan).Trim();
            if (label.Length > 0 && label != "NO NAME") Volume.Label = label;
        }
        Volume.ClusterSize = ClusterSize;
        // Reports everything before cluster 2 (the reserved sectors, FATs and root area) through
        // Metadata.
        _ctx.Metadata(_base, _dataOffset);

        // The FAT has to be loaded before BuildAllocation, which reads _fat.
        ReadFat(fatStart, fatSize * BytesPerSector, fats);
        BuildAllocation();
        return true;
    }

    /// <summary>
    /// Reads enough of the FAT for entries 0 to MaxCluster, but no more than one copy's size, and
    /// unpacks it into _fat as plain cluster numbers.
    /// </summary>
    private void ReadFat(long fatStart, long fatBytes, int fats)
    {
        var count = ClusterCount + 2L;
        // FAT12 packs two entries into three bytes, so 10 entries need (30 + 1) / 2 = 15 bytes;
        // FAT16 uses 2 bytes per entry and FAT32 uses 4.
        var need = Type switch
        {
            FsType.Fat12 => (count * 3 + 1) / 2,
            FsType.Fat16 => count * 2,
            _ => count * 4
        };
        need = Math.Min(need, fatBytes);
        // Clamped so the buffer can be allocated with an int length.
        if (need > int.MaxValue) need = int.MaxValue;
        var raw = new byte[need];
        _ctx.Read(_base + fatStart, raw);
        // If the first FAT is blank, fall back to the second one.
        if (fats > 1 && raw.Length > 8 && raw.AsSpan(0, 8).IndexOfAnyExcept((byte)0) < 0)
            _ctx.Read(_base + fatStart + fatBytes, raw);

        // Entries whose bytes lie past the read buffer stay 0 and so count as free.
        _fat = new uint[count];
        for (long i = 0; i < count; i++)
        {
            switch (Type)
            {
                case FsType.Fat12:
                {
                    // FAT12 entry i starts at byte i * 1.5. Entry 2, at byte 3, takes the low 12
                    // bits of bytes 3-4; entry 3, at byte 4, takes the high 12 bits of bytes 4-5.
                    var o = i + i / 2;
                    if (o + 1 >= raw.Length) break;
                    var v = raw[o] | (raw[o + 1] << 8);
                    _fat[i] = (uint)((i & 1) == 0 ? v & 0x0FFF : v >> 4);
                    break;
                }
                case FsType.Fat16:
                {
                    var o = i * 2;
                    if (o + 1 >= raw.Length) break;
                    _fat[i] = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan((int)o));
                    break;
                }
                default:
                {
                    var o = i * 4;
                    if (o + 3 >= raw.Length) break;
                    // The top four bits of a FAT32 entry are masked off before use.
                    _fat[i] = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan((int)o)) & 0x0FFFFFFF;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sets bit c-2 for each cluster c whose FAT entry is nonzero, so links, end markers and any
    /// other nonzero value all count as allocated.
    /// </summary>
    private void BuildAllocation()
    {
        var bmp = new ClusterBitmap(_base + _dataOffset, ClusterSize, ClusterCount);
        for (uint c = 2; c <= MaxCluster && c < _fat.Length; c++)
            if (_fat[c] != 0) bmp.Set(c - 2);
        Volume.Allocation = bmp;
    }

    /// <summary>
    /// End-of-chain thresholds for each FAT width; Chain stops at any of them.
    /// </summary>
    private bool IsEoc(uint v) => Type switch
    {
        FsType.Fat12 => v >= 0x0FF8,
        FsType.Fat16 => v >= 0xFFF8,
        _ => v >= 0x0FFFFFF8
    };

    /// <summary>
    /// Clusters beyond the loaded FAT are reported as not free.
    /// </summary>
    private bool IsFree(uint cluster) => cluster < _fat.Length && _fat[cluster] == 0;

    /// <summary>
    /// Follows FAT links from start and stops at a link that is below 2, end-of-chain, above
    /// MaxCluster or already seen, or once maxClusters are collected. A start outside 2 to
    /// MaxCluster yields an empty list.
    /// </summary>
    private List<uint> Chain(uint start, long maxClusters)
    {
        var res = new List<uint>();
        var seen = new HashSet<uint>();
        var c = start;
        while (c >= 2 && c <= MaxCluster && res.Count < maxClusters)
        {
            res.Add(c);
            seen.Add(c);
            var next = _fat[c];
            if (next < 2 || IsEoc(next) || next > MaxCluster || seen.Contains(next)) break;
            c = next;
        }
        return res;
    }

    /// <summary>
    /// Merges consecutive cluster numbers into byte extents and trims the last one to size. For
    /// example, clusters 5, 6, 7 and 10 with 4096-byte clusters and size 12388 give 12288 bytes at
    /// cluster 5 and 100 bytes at cluster 10. Clusters beyond the size are dropped.
    /// </summary>
    private Extent[] ToExtents(IReadOnlyList<uint> clusters, long size)
    {
        var res = new List<Extent>();
        var remaining = size;
        for (var i = 0; i < clusters.Count && remaining > 0;)
        {
            var start = clusters[i];
            var run = 1;
            while (i + run < clusters.Count && clusters[i + run] == clusters[i + run - 1] + 1) run++;
            var len = Math.Min(remaining, run * ClusterSize);
            res.Add(new Extent(ClusterOffset(start), len));
            remaining -= len;
            i += run;
        }
        return res.ToArray();
    }

    /// <summary>
    /// Needs a successful Open, since it uses the FAT and geometry set there. Clearing the visited
    /// set lets Scan be repeated.
    /// </summary>
    public void Scan()
    {
        _visitedDirs.Clear();
        if (Type == FsType.Fat32)
        {
            // The FAT32 root is an ordinary chain, limited by the directory size cap.
            var chain = Chain(_rootCluster, Math.Min(ClusterCount, MaxDirectoryClusters));
            WalkDirectory(ReadClusters(chain), ClusterOffsetsOf(chain), "", true, false, 0);
        }
        else
        {
            // A FAT12/16 root is one fixed area, read in a single block and described by a single
            // run.
            var dirLen = _rootEntries * 32L;
            var data = _ctx.ReadBytes(_base + _rootDirOffset, (int)dirLen);
            WalkDirectory(data, new List<(long, long)> { (_base + _rootDirOffset, dirLen) }, "", true, false, 0);
        }
    }

    /// <summary>
    /// Byte runs that match a buffer built by ReadClusters; EntryOffset uses them to map buffer
    /// positions back to disk offsets.
    /// </summary>
    private List<(long, long)> ClusterOffsetsOf(IReadOnlyList<uint> clusters)
        => clusters.Select(c => (ClusterOffset(c), ClusterSize)).ToList();

    /// <summary>
    /// Concatenates the clusters in chain order, so entry positions run on continuously across
    /// cluster boundaries in the result.
    /// </summary>
    private byte[] ReadClusters(IReadOnlyList<uint> clusters)
    {
        var data = new byte[clusters.Count * ClusterSize];
        for (var i = 0; i < clusters.Count; i++)
        {
            _ctx.Read(ClusterOffset(clusters[i]), data.AsSpan((int)(i * ClusterSize), (int)ClusterSize));
            _ctx.Metadata(ClusterOffset(clusters[i]), ClusterSize);
        }
        return data;
    }

    /// <summary>
    /// Maps a position in a concatenated directory buffer to its disk offset: with runs of 4096
    /// bytes, position 5000 falls 904 bytes into the second run. It returns -1 when pos lies past
    /// all runs.
    /// </summary>
    private static long EntryOffset(List<(long, long)> runs, long pos)
    {
        foreach (var (off, len) in runs)
        {
            if (pos < len) return off + pos;
            pos -= len;
        }
        return -1;
    }

    /// <summary>
    /// Parses 32-byte entries, pairs each short entry with the long-name entries before it,
    /// recurses into subdirectories and emits file items. deletedParent marks every file below a
    /// deleted directory as deleted even when its own entry is intact, and depth limits nesting.
    /// </summary>
    private void WalkDirectory(byte[] dir, List<(long, long)> runs, string path,
        bool isRoot, bool deletedParent, int depth)
    {
        if (depth > 64) return;
        _ctx.Checkpoint();

        var lfn = new List<byte[]>();
        var lfnOfDeleted = false;

        // A first byte of 0x00 ends the directory, and the entries after it are not examined.
        for (var off = 0; off + 32 <= dir.Length; off += 32)
        {
            var e = dir.AsSpan(off, 32);
            var marker = e[0];
            if (marker == 0x00) break;
            var deleted = marker == 0xE5;
            var attr = e[11];

            // Long-name pieces are collected until their short entry arrives. A change in deleted
            // state between pieces starts a new collection, so live and deleted pieces are never
            // combined.
            if ((attr & 0x3F) == 0x0F)
            {
                if (lfn.Count > 0 && lfnOfDeleted != deleted) lfn.Clear();
                lfnOfDeleted = deleted;
                lfn.Add(e.ToArray());
                continue;
            }

            // Pieces count only when they share the short entry's deleted state; otherwise they
            // are discarded.
            var lfnForEntry = (lfn.Count > 0 && lfnOfDeleted == deleted) ? lfn.ToArray() : [];
            lfn.Clear();

            // Volume-label entries are skipped. Only a live one in the root sets the label, and it
            // replaces the one from the boot sector.
            if ((attr & 0x08) != 0)
            {
                if (isRoot && !deleted)
                {
                    var label = Oem.GetString(e.Slice(0, 11)).Trim();
                    if (label.Length > 0) Volume.Label = label;
                }
                continue;
            }
            if (marker == 0x2E) continue; // "." or ".."

            if (!PlausibleShortEntry(e)) continue;

            var isDir = (attr & 0x10) != 0;
            // The high word of the start cluster exists only on FAT32; FAT12/16 use the low word
            // alone.
            var hi = Type == FsType.Fat32 ? BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(20)) : (uint)0;
            var lo = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(26));
            var start = (hi << 16) | lo;
            var size = BinaryPrimitives.ReadUInt32LittleEndian(e.Slice(28));

            var flags = ItemFlags.None;
            var name = BuildName(e, lfnForEntry, deleted, ref flags);
            var childDeleted = deleted || deletedParent;
            // Disk position of this entry, or -1 if the run list does not cover it.
            var mdOffset = EntryOffset(runs, off);

            if (isDir)
            {
                // Only in-range starts not yet walked are followed. The start is added to the
                // visited set before reading, even if a deleted directory then fails to load.
                if (start >= 2 && start <= MaxCluster && _visitedDirs.Add(start))
                {
                    var childPath = path.Length == 0 ? name : path + "/" + name;
                    // A live directory follows its FAT chain. A deleted directory's chain is
                    // freed, so it is rebuilt from contiguous clusters instead.
                    if (!childDeleted)
                    {
                        var chain = Chain(start, MaxDirectoryClusters);
                        WalkDirectory(ReadClusters(chain), ClusterOffsetsOf(chain), childPath, false, false, depth + 1);
                    }
                    else
                    {
                        var (data, childRuns) = ReadDeletedDirectory(start);
                        if (data != null)
                            WalkDirectory(data, childRuns, childPath, false, true, depth + 1);
                    }
                }
                continue;
            }

            // Live files under live directories are reported only when the options include
            // existing files.
            if (!childDeleted && !_ctx.Options.IncludeExistingFiles) continue;

            // Timestamps come from the entry: creation time at 14, date at 16 and 10 ms units at
            // 13; modification time at 22 and date at 24; access date alone at 18.
            var item = new RecoveredItem
            {
                Name = name,
                Folder = path,
                VolumeIndex = Volume.Index,
                VolumeName = Volume.DisplayName,
                FileSystem = Type,
                Size = size,
                IsDeleted = childDeleted,
                Origin = ItemOrigin.FileSystem,
                TimesAreLocal = true,
                CreatedUtc = FatTime(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(16)),
                                     BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(14)), e[13]),
                ModifiedUtc = FatTime(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(24)),
                                      BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(22)), 0),
                AccessedUtc = FatTime(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(18)), 0, 0),
                MetadataOffset = mdOffset,
                Flags = flags
            };

            // Empty files need no clusters and are reported as valid without further checks.
            if (size == 0)
            {
                item.Prospect = Prospect.Good;
                item.Integrity = Integrity.Valid;
                item.IntegrityNote = "EMPTY";
            }
            else if (!childDeleted)
            {
                // A live file follows its FAT chain, limited to the clusters its size needs; size
                // 10000 with 4096-byte clusters needs 3.
                var chain = Chain(start, (size + ClusterSize - 1) / ClusterSize);
                item.Extents = ToExtents(chain, size);
                item.Prospect = Prospect.Good;
                item.Flags |= ItemFlags.Existing;
            }
            else
            {
                // The same rounding applies: 4097 bytes over 4096-byte clusters needs 2.
                var needed = (size + ClusterSize - 1) / ClusterSize;
                start = ResolveDeletedStart(hi, lo, needed, item.Extension, item);
                // The whole assumed run must fit in the volume: start 999 with 3 clusters reaches
                // 1001, which is out of range when MaxCluster is 1000.
                if (start < 2 || (long)start + needed - 1 > MaxCluster)
                {
                    item.Prospect = Prospect.Overwritten;
                    item.Integrity = Integrity.Damaged;
                    item.IntegrityNote = "CLUSTER_OUT_OF_RANGE";
                }
                else
                {
                    // Contiguity assumption: a deleted FAT file kept its single cluster chain,
                    // so the run is just [start, start + n). Clusters already allocated to
                    // something else count against it.
                    var list = new List<uint>((int)Math.Min(needed, 1 << 20));
                    // Counts clusters the FAT now marks as in use. None in use gives Good, all in
                    // use gives Overwritten, and anything between gives PartlyOverwritten. The
                    // list capacity above is only a hint capped at 1 << 20 entries.
                    long used = 0;
                    for (long i = 0; i < needed; i++)
                    {
                        var c = (uint)(start + i);
                        list.Add(c);
                        if (!IsFree(c)) used++;
                    }
                    item.Extents = ToExtents(list, size);
                    item.Prospect = used == 0 ? Prospect.Good : used >= needed ? Prospect.Overwritten : Prospect.PartlyOverwritten;
                    if (needed > 1) item.Flags |= ItemFlags.ContiguityAssumed;
                }
            }
            _ctx.Emit(item);
        }
    }

    /// <summary>
    /// A short entry is only worth following or reporting if its reserved attribute bits are
    /// clear and its name holds only characters legal in an 8.3 name.
    /// </summary>
    private static bool PlausibleShortEntry(ReadOnlySpan<byte> e)
    {
        // 0x80/0x40 are reserved attribute bits.
        if ((e[11] & 0xC0) != 0) return false;

        // Checks bytes 1-10 and skips the first byte, which carries the deleted marker or 0x05.
        // Control characters other than 0x05 and the listed punctuation reject the entry.
        for (var i = 1; i < 11; i++)
        {
            var c = e[i];
            if (c < 0x20 && c != 0x05) return false;
            if (c is 0x22 or 0x2A or 0x2F or 0x3A or 0x3C or 0x3E or 0x3F or 0x5C or 0x7C)
                return false;                         // illegal in 8.3 names
        }
        return true;
    }

    /// <summary>
    /// Rebuilds a deleted directory starting at first, and returns null data when that cluster does
    /// not open with "." and ".." entries. The runs list matches the returned bytes cluster by
    /// cluster.
    /// </summary>
    private (byte[]? data, List<(long, long)> runs) ReadDeletedDirectory(uint first)
    {
        var runs = new List<(long, long)>();
        var firstData = _ctx.ReadBytes(ClusterOffset(first), (int)ClusterSize);
        // Must actually look like a directory (".") and not have been reused.
        if (firstData[0] != '.' || firstData[11] != 0x10 ||
            firstData[32] != '.' || firstData[33] != '.')
            return (null, runs);

        // The first cluster is kept whole, even when it also holds an end marker.
        var all = new List<byte>(firstData);
        runs.Add((ClusterOffset(first), ClusterSize));
        _ctx.Metadata(ClusterOffset(first), ClusterSize);

        // Contiguity is assumed, and only while the following free clusters still look like
        // directory entries and no end-of-directory marker has been seen.
        var hitEnd = firstData.AsSpan().Chunk32HasEnd();
        // Adds at most 32 clusters, and never more than the directory size cap, stopping at the
        // first cluster that is in use or fails LooksLikeDirectory.
        for (var next = first + 1; !hitEnd && next <= MaxCluster && runs.Count < 32 && runs.Count < MaxDirectoryClusters; next++)
        {
            if (!IsFree(next)) break;
            var d = _ctx.ReadBytes(ClusterOffset(next), (int)ClusterSize);
            if (!LooksLikeDirectory(d)) break;
            all.AddRange(d);
            runs.Add((ClusterOffset(next), ClusterSize));
            _ctx.Metadata(ClusterOffset(next), ClusterSize);
            hitEnd = d.AsSpan().Chunk32HasEnd();
        }
        return (all.ToArray(), runs);
    }

    /// <summary>
    /// Counts entries up to the first 0x00 marker and accepts the cluster when at least 90% of them
    /// are long-name or plausible short entries, for example 18 of 20. A cluster that starts with
    /// 0x00 has no entries and is rejected.
    /// </summary>
    private static bool LooksLikeDirectory(byte[] data)
    {
        var valid = 0;
        var used = 0;
        for (var off = 0; off + 32 <= data.Length; off += 32)
        {
            var e = data.AsSpan(off, 32);
            if (e[0] == 0x00) break;
            used++;
            if ((e[11] & 0x3F) == 0x0F || PlausibleShortEntry(e)) valid++;
        }
        return used > 0 && valid * 10 >= used * 9;
    }

    /// <summary>
    /// Returns the long name when its pieces agree with the short entry, and otherwise a cleaned
    /// 8.3 name. For a deleted entry it tries to restore the lost first byte, setting NameGuessed
    /// or NameIncomplete when it had to guess.
    /// </summary>
    private string BuildName(ReadOnlySpan<byte> e, byte[][] lfnEntries, bool deleted, ref ItemFlags flags)
    {
        var shortName = e[..11].ToArray();
        var longName = lfnEntries.Length > 0 ? DecodeLfn(lfnEntries) : null;

        if (longName is not null)
        {
            // Reject LFN chains that got cross-linked from an unrelated entry.
            var shCheck = lfnEntries[^1][13];
            // The checksum byte at offset 13 must be the same in every piece.
            if (lfnEntries.Any(x => x[13] != shCheck)) longName = null;
            else if (!deleted)
            {
                if (LfnChecksum(shortName) != shCheck) longName = null;
            }
            else
            {
                // The first byte was overwritten with 0xE5: try candidate bytes, starting with
                // the long name's own first character, until the LFN checksum matches.
                byte? goodByte = null;
                // The long name's first upper-cased character is tried first, then every byte from
                // 0x21 to 0xFE except 0xE5. A candidate must pass both the checksum and
                // ShortMatchesLong, because many bytes can produce the same checksum.
                var firstProbe = OemBasis(longName);
                var probes = new List<byte>();
                if (firstProbe.Length > 0) probes.Add(firstProbe[0]);
                for (var c = 0x21; c < 0xFF; c++)
                    if (c != 0xE5 && !probes.Contains((byte)c)) probes.Add((byte)c);
                foreach (var p in probes)
                {
                    shortName[0] = p;
                    if (LfnChecksum(shortName) == shCheck && ShortMatchesLong(shortName, longName))
                    {
                        goodByte = p;
                        break;
                    }
                }
                if (goodByte is null) longName = null;
            }
        }

        if (longName is not null) return longName;

        // With no usable long name, a deleted entry's first byte is either guessed from a naming
        // pattern or shown as '_'.
        string? guessedBase = null;
        if (deleted)
        {
            var guessed = GuessCameraLetter(shortName);
            if (guessed is not null)
            {
                shortName[0] = guessed.Value;
                guessedBase = Oem.GetString(shortName, 0, 8).TrimEnd();
                flags |= ItemFlags.NameGuessed;
            }
            else
            {
                // Unrecognised basis - still better than nothing, and honest about it.
                shortName[0] = (byte)'_';
                flags |= ItemFlags.NameIncomplete;
            }
        }
        else if (shortName[0] == 0x05)
        {
            // A live first byte of 0x05 stands for 0xE5 in the real name.
            shortName[0] = 0xE5;
        }

        var baseName = guessedBase ?? Oem.GetString(shortName, 0, 8).TrimEnd();
        var ext = Oem.GetString(shortName, 8, 3).TrimEnd();
        // Case bits in byte 12: 0x08 lowercases the base name and 0x10 lowercases the extension.
        var nt = e[12];
        if ((nt & 0x08) != 0) baseName = baseName.ToLowerInvariant();
        if ((nt & 0x10) != 0) ext = ext.ToLowerInvariant();
        return ext.Length > 0 ? baseName + "." + ext : baseName;
    }

    /// <summary>
    /// Restores the lost first letter of a deleted short name when the remaining characters and
    /// the extension match a common camera file naming pattern.
    /// </summary>
    private static byte? GuessCameraLetter(byte[] s)
    {
        bool Digits(string t) => t.All(char.IsAsciiDigit);
        // The seven bytes after the lost first one must be one of the listed prefixes followed by
        // four digits. "MG_0042" with extension JPG gives 'I', while a shorter number padded with
        // spaces fails the digit test.
        var rest = Encoding.ASCII.GetString(s, 1, 7);
        var ext = Encoding.ASCII.GetString(s, 8, 3).Trim().ToUpperInvariant();
        if (ext is not ("JPG" or "JPE" or "MP4" or "CR2" or "ARW" or "ORF" or "NEF" or "HEI"
            or "RAF" or "RW2" or "DNG" or "MOV" or "AVI" or "MTS" or "THM")) return null;

        // IMG_nnnn
        if (rest.StartsWith("MG_", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'I';
        // DSC_nnnn, DSCNnnnn, DSCFnnnn
        if (rest.StartsWith("SC_", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'D';
        if (rest.StartsWith("SCN", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'D';
        if (rest.StartsWith("SCF", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'D';
        // MVI_nnnn
        if (rest.StartsWith("VI_", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'M';
        // VID_nnnn
        if (rest.StartsWith("ID_", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'V';
        // GOPRnnnn
        if (rest.StartsWith("OPR", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'G';
        // DJI_nnnn
        if (rest.StartsWith("JI_", StringComparison.Ordinal) && Digits(rest[3..])) return (byte)'D';
        return null;
    }

    /// <summary>
    /// Whether a short entry plausibly belongs to the long name, judged by its second byte.
    /// </summary>
    private static bool ShortMatchesLong(byte[] shortBytes, string longName)
    {
        // A basis shorter than two bytes gives no evidence, so it is accepted. Otherwise the
        // second byte must equal the basis's second byte, '~' or '_'.
        var basis = OemBasis(longName);
        if (basis.Length < 2) return true;
        var second = shortBytes[1];
        return second == basis[1] || second == (byte)'~' || second == (byte)'_';
    }

    /// <summary>8.3 basis of a long name with spaces and dots removed, upper-cased, OEM bytes.</summary>
    private static byte[] OemBasis(string longName)
    {
        // For example, "My file.txt" becomes "MYFILETXT" before encoding.
        var sb = new string(longName.ToUpperInvariant().Where(ch => ch != ' ' && ch != '.').ToArray());
        return Oem.GetBytes(sb);
    }

    /// <summary>
    /// Long-name pieces appear in reverse order, so the last one collected holds the start of the
    /// name and is read first. A 0x0000 unit ends the name, 0xFFFF padding is skipped, and an empty
    /// result gives null.
    /// </summary>
    private static string? DecodeLfn(byte[][] entries)
    {
        var sb = new StringBuilder();
        for (var e = entries.Length - 1; e >= 0; e--)
        {
            var le = entries[e];
            // Byte offsets of the 13 UTF-16 units per entry.
            foreach (var (start, count) in new[] { (1, 5), (14, 6), (28, 2) })
            {
                for (var i = 0; i < count; i++)
                {
                    var ch = (char)BinaryPrimitives.ReadUInt16LittleEndian(le.AsSpan(start + i * 2));
                    if (ch == 0) { return sb.Length > 0 ? sb.ToString() : null; }
                    if (ch == 0xFFFF) continue;
                    sb.Append(ch);
                }
            }
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Rotates the running sum right by one bit and adds each of the 11 short-name bytes, wrapping
    /// at 256. The result is compared with the byte at offset 13 of each long-name piece.
    /// </summary>
    private static byte LfnChecksum(byte[] shortName)
    {
        byte sum = 0;
        for (var i = 0; i < 11; i++)
            sum = (byte)(((sum & 1) << 7) + (sum >> 1) + shortName[i]);
        return sum;
    }

    /// <summary>
    /// On FAT32 the high word of a deleted entry's start cluster may have been cleared. When the
    /// low word alone does not match the file's signature, try every high word and prefer a
    /// candidate whose header matches the extension and whose clusters are still free.
    /// </summary>
    private uint ResolveDeletedStart(uint hi, uint lo, long clusters, string? ext, RecoveredItem item)
    {
        // Returns null for a run that does not fit the volume, and otherwise the signature check's
        // result for the first 16 bytes.
        bool? Header(uint start)
        {
            if (start < 2 || (long)start + clusters - 1 > MaxCluster) return null;
            return Signatures.Matches(ext, _ctx.ReadBytes(ClusterOffset(start), 16));
        }
        var x = (hi << 16) | lo;
        // The stored value is kept unless the volume is FAT32, the high word is zero, clusters
        // exist above 0xFFFF and the header check returned false; a true or null result keeps it.
        if (Type != FsType.Fat32 || hi != 0 || MaxCluster <= 0xFFFF || Header(x) != false) return x;

        (uint Start, bool AllFree)? best = null;
        // Tries each high word whose base fits in the volume; lo 0x1234 gives 0x11234, then
        // 0x21234, and so on. The first header match is kept, and a later match replaces it only
        // when its clusters are all free and the kept one's are not.
        for (uint y = 1; (y << 16) <= MaxCluster; y++)
        {
            var candidate = (y << 16) | lo;
            if (Header(candidate) is not true) continue;
            // At most 64 clusters are checked for freeness per candidate.
            var probe = Math.Min(clusters, 64);
            long free = 0;
            for (long i = 0; i < probe; i++) if (IsFree((uint)(candidate + i))) free++;
            var allFree = free == probe;
            if (best is null || (allFree && !best.Value.AllFree))
                best = (candidate, allFree);
        }
        // With no header match, the stored value is returned without a flag.
        if (best is null) return x;
        item.Flags |= ItemFlags.HighWordGuessed;
        return best.Value.Start;
    }

    /// <summary>
    /// Unpacks the DOS date and time: day in bits 0-4, month in 5-8 and year from 1980 in 9-15;
    /// seconds in 2-second units in bits 0-4, minutes in 5-10 and hours in 11-15. Date 0x4A21 gives
    /// 2017-01-01. A zero date or any impossible field gives null.
    /// </summary>
    private static DateTime? FatTime(ushort date, ushort time, byte tenths)
    {
        if (date == 0) return null;
        var day = date & 0x1F;
        var month = (date >> 5) & 0x0F;
        var year = 1980 + (date >> 9);
        var second = (time & 0x1F) * 2;
        var minute = (time >> 5) & 0x3F;
        var hour = (time >> 11) & 0x1F;
        if (day is < 1 or > 31 || month is < 1 or > 12 || hour > 23 || minute > 59 || second > 59)
            return null;
        if (day > DateTime.DaysInMonth(year, month)) return null;
        var dt = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
        // Units of 10 ms from byte 13 add up to 1.99 s; values of 200 and above are ignored.
        if (tenths is > 0 and < 200) dt = dt.AddMilliseconds(tenths * 10);
        return dt;
    }
}

/// <summary>
/// ReadDeletedDirectory uses this to stop extending a deleted directory once a cluster contains an
/// end marker anywhere in it.
/// </summary>
internal static class SpanDirExtensions
{
    /// <summary>True when any 32-byte entry in the data starts with the end-of-directory marker.</summary>
    public static bool Chunk32HasEnd(this Span<byte> data)
    {
        for (var off = 0; off + 32 <= data.Length; off += 32)
            if (data[off] == 0x00) return true;
        return false;
    }
}
