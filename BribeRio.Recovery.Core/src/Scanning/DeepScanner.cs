/*
 * Carves files out of raw byte ranges by testing candidate offsets, 512 bytes apart, against the
 * enabled parsers' headers and parsing from each match. The constructor indexes file-system items
 * by first offset, so a match there is flagged as confirmed instead of being carved twice. Run
 * reads each range in 4 MiB chunks, stops at each chunk for pause and cancellation, and jumps past
 * anything carved or confirmed. Emit names and grades each carved item and hands it to
 * ScanContext, which assigns its id and batches it for the listener.
 */
using System.Buffers.Binary;
using BribeRio.Recovery.Core.Content;
using BribeRio.Recovery.Core.FileSystems;

namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// Signature carving over the given byte ranges. Starts the file-system pass already
/// found are confirmed rather than carved again. <see cref="Position"/> records how far
/// the pass got, so a cancelled pass can resume there.
/// </summary>
internal sealed class DeepScanner
{
    private const int ChunkSize = 4 * 1024 * 1024;
    private const int Step = 512;
    /// <summary>
    /// A header test needs at least 16 bytes left in the chunk, and a parse shorter than 64 bytes
    /// is discarded.
    /// </summary>
    private const int MinHeader = 16;
    private const int MinLength = 64;

    private readonly ScanContext _ctx;
    private readonly IReadOnlyList<VolumeInfo> _volumes;
    private readonly IReadOnlyList<IFormatParser> _parsers;
    private readonly Dictionary<long, RecoveredItem> _knownStarts;
    /// <summary>
    /// Sequence numbers per name prefix, so jpg and png share one IMG sequence.
    /// </summary>
    private readonly Dictionary<string, int> _counters = [];

    public DeepScanner(ScanContext ctx, IReadOnlyList<VolumeInfo> volumes, IEnumerable<RecoveredItem> fileSystemItems)
    {
        _ctx = ctx;
        _volumes = volumes;
        _parsers = FormatParsers.All.Where(p => ctx.Options.DeepScanTypes.Contains(p.Key)).ToList();
        _knownStarts = [];
        foreach (var it in fileSystemItems)
        {
            var o = it.FirstOffset;
            if (o >= 0)
            {
                // TryAdd keeps the first item when two share a start offset. Items with a negative
                // first offset can never be matched.
                _knownStarts.TryAdd(o, it);
            }
        }
    }

    /// <summary>Byte offset reached so far — a checkpoint for resuming after cancellation.</summary>
    public long Position { get; private set; }

    public void Run(IReadOnlyList<Extent> ranges, long resumeOffset)
    {
        // With no enabled parser nothing is read, no progress is reported and Position stays 0.
        if (_parsers.Count == 0)
        {
            return;
        }
        long total = ranges.Sum(r => r.Length);
        // Only ranges that end at or before the resume offset count as already done.
        long done = ranges.Where(r => r.End <= resumeOffset).Sum(r => r.Length);
        var buf = new byte[ChunkSize];
        var confirmed = new List<RecoveredItem>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long scanned = 0;
        foreach (var range in ranges)
        {
            if (range.End <= resumeOffset)
            {
                continue;
            }
            long pos = Math.Max(range.Offset, resumeOffset);
            // Aligns down to a Step boundary but not before the range. A range at 1000 with resume
            // 0 gives 1000 - 488 = 512, which is clamped back to 1000. Resume 5000 gives 4608.
            pos -= pos % Step;
            if (pos < range.Offset)
            {
                pos = range.Offset;
            }
            // Offsets below skipUntil lie inside a file already carved or confirmed and are not
            // tested.
            long skipUntil = pos;
            while (pos < range.End)
            {
                _ctx.Checkpoint();
                int n = (int)Math.Min(ChunkSize, range.End - pos);
                _ctx.Read(pos, buf.AsSpan(0, n));
                long chunkEnd = pos + n;
                for (int i = 0; i + MinHeader <= n; i += Step)
                {
                    long off = pos + i;
                    if (off < skipUntil)
                    {
                        continue;
                    }
                    // Parsers see at most 64 bytes at the candidate. Near the chunk end they see
                    // fewer, but at least 16.
                    var head = buf.AsSpan(i, Math.Min(64, n - i));
                    foreach (var p in _parsers)
                    {
                        if (!p.MatchesHeader(head))
                        {
                            continue;
                        }
                        // A start already known from the file system: never duplicate it.
                        if (_knownStarts.TryGetValue(off, out var known))
                        {
                            if ((known.Flags & ItemFlags.ConfirmedByDeepScan) == 0)
                            {
                                known.Flags |= ItemFlags.ConfirmedByDeepScan;
                                confirmed.Add(known);
                            }
                            long end = known.Extents[0].End;
                            // Rounds the known end up to a 512 boundary: 1300 becomes 1536, and
                            // 1024 stays 1024. Max keeps any larger skip already set.
                            skipUntil = Math.Max(skipUntil, end + ((Step - end % Step) % Step));
                            break;
                        }
                        // The window lets the parser read past this chunk, up to MaxLength bytes
                        // from off.
                        var win = new SourceWindow(_ctx.Source, off, p.MaxLength, _ctx.Reader);
                        FormatResult? res;
                        try { res = p.Parse(win, win.Limit); }
                        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
                        { res = null; }
                        // A failed or too-short parse falls through to the next parser at the same
                        // offset.
                        if (res is null || res.Length < MinLength)
                        {
                            continue;
                        }
                        Emit(off, res);
                        long after = off + res.Length;
                        skipUntil = after + ((Step - after % Step) % Step);
                        _ctx.Listener.OnRegionScanned(off, res.Length);
                        break;
                    }
                }
                // When a carved file runs past this chunk, the next read starts after it, capped
                // at the range end, so its bytes are not read.
                if (skipUntil > chunkEnd)
                {
                    chunkEnd = Math.Min(range.End, skipUntil);
                }
                // Skipped bytes count as done, so progress stays in step with offsets.
                int count = (int)(chunkEnd - pos);
                done += count;
                scanned += count;
                _ctx.Listener.OnRegionScanned(pos, n);
                // Everything before Position has been tested or skipped, so a resumed pass can
                // start there.
                Position = chunkEnd;
                // The 1 ms floor keeps the speed finite on the first chunk.
                double elapsed = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                _ctx.Progress(ScanPhase.DeepScan, done, total, chunkEnd, scanned / elapsed);
                if (confirmed.Count > 0)
                {
                    // Confirmations reach the listener once per chunk, not once per match.
                    _ctx.Listener.OnItemsUpdated(confirmed.ToArray());
                    confirmed.Clear();
                }
                pos = chunkEnd;
            }
        }
        _ctx.Flush();
        // Forced so the final 100% reading is never throttled away.
        _ctx.Progress(ScanPhase.DeepScan, total, total, Position, 0, force: true);
    }

    private void Emit(long offset, FormatResult res)
    {
        var ext = res.Extension;
        var prefix = ext switch
        {
            "jpg" or "png" => "IMG",
            "pdf" or "odt" or "docx" => "DOC",
            "ods" or "xlsx" => "XLS",
            "odp" or "pptx" => "PPT",
            _ => "ARC"
        };
        _counters.TryGetValue(prefix, out int n);
        // Example: the first jpg is named IMG_00001.jpg, and a png found after it is named
        // IMG_00002.png.
        _counters[prefix] = ++n;
        var item = new RecoveredItem
        {
            Name = $"{prefix}_{n:00000}.{ext}",
            Folder = "$deep/" + ext.ToUpperInvariant(),
            Size = res.Length,
            Origin = ItemOrigin.DeepScan,
            IsDeleted = true,
            Extents = [new Extent(offset, res.Length)],
            Integrity = res.Integrity,
            IntegrityNote = res.Note,
            TypeKey = res.TypeKey
        };
        if (res.Note is "TRUNCATED" or "TOO_LARGE" or "INCOMPLETE")
        {
            item.Flags |= ItemFlags.Truncated;
        }
        // Attach it to the partition it falls into and grade it against that partition's
        // own allocation bitmap: free space scores best, fully occupied space worst,
        // unless existing files are carved too.
        var vol = _volumes.FirstOrDefault(v => offset >= v.Offset && offset < v.Offset + v.Length);
        if (vol is not null)
        {
            item.VolumeIndex = vol.Index;
            item.VolumeName = vol.DisplayName;
            item.FileSystem = vol.FileSystem;
            if (vol.Allocation is { } bm)
            {
                long allocated = bm.CountAllocatedBytes(offset, res.Length);
                // Only a fully allocated run is graded Overwritten; a partly allocated one is
                // graded Good.
                item.Prospect = allocated == 0 ? Prospect.Good
                    : allocated >= res.Length ? Prospect.Overwritten : Prospect.Good;
                if (allocated >= res.Length && !_ctx.Options.DeepScanFreeSpaceOnly)
                {
                    item.IsDeleted = false;
                    item.Flags |= ItemFlags.Existing;
                    item.Prospect = Prospect.Good;
                }
            }
            else
            {
                item.Prospect = Prospect.Unknown;
            }
        }
        else
        {
            // A start outside every volume gets index -1 and no file system.
            item.VolumeIndex = -1;
            item.VolumeName = "";
            item.Prospect = Prospect.Unknown;
        }
        _ctx.Emit(item);
    }
}
