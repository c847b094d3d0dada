using BribeRio.Recovery.Core.Content;
using BribeRio.Recovery.Core.FileSystems;
using BribeRio.Recovery.Core.FileSystems.ExFat;
using BribeRio.Recovery.Core.FileSystems.Fat;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Partitions;

namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// The scan pipeline: read the partition layout → read every file system's metadata →
/// check the content of deleted items → scan for signatures in the remaining ranges.
/// A cancelled scan leaves the offset it reached in <see cref="DeepScanPosition"/>.
/// </summary>
public sealed class ScanEngine
{
    private readonly IBlockSource _source;
    private readonly ScanOptions _options;
    private readonly IScanListener _listener;
    private readonly ScanResumeState? _resume;
    private readonly List<VolumeInfo> _volumes = [];
    private DeepScanner? _deep;
    private ScanContext? _ctx;

    public ScanEngine(IBlockSource source, ScanOptions options, IScanListener listener, ScanResumeState? resume = null)
    {
        _source = source;
        _options = options;
        _listener = listener;
        _resume = resume;
    }

    /// <summary>
    /// Pausing takes effect at the next ScanContext.Checkpoint. It does not take effect mid-read.
    /// </summary>
    public PauseGate Pause { get; } = new();

    public IReadOnlyList<VolumeInfo> Volumes => _volumes;
    /// <summary>
    /// Empty until Run creates the context.
    /// </summary>
    public IReadOnlyList<RecoveredItem> Items => _ctx?.All ?? [];
    public ScanPhase Phase { get; private set; } = ScanPhase.Preparing;
    public bool QuickScanDone { get; private set; }
    public bool CheckDone { get; private set; }

    /// <summary>
    /// Offset the deep scan has reached; before the pass starts, the resume offset (or 0).
    /// </summary>
    public long DeepScanPosition => _deep?.Position ?? _resume?.DeepScanOffset ?? 0;

    public bool DeepScanDone { get; private set; }
    public List<string> Problems { get; } = [];

    /// <summary>Runs off the UI thread and returns when the work ends or is cancelled.</summary>
    public Task RunAsync(CancellationToken token) => Task.Run(() => Run(token), token);

    public void Run(CancellationToken token)
    {
        // New ids continue after the highest resumed id, so they cannot collide with it.
        long firstId = _resume?.Items.Count > 0 ? _resume.Items.Max(i => i.Id) : 0;
        _ctx = new ScanContext(_source, _options, _listener, Pause, token, firstId);
        if (_resume is not null)
        {
            // Resumed items join All before any pass, so the check and the deep scan see them.
            // They are reported once, up front.
            _ctx.All.AddRange(_resume.Items);
            if (_resume.Items.Count > 0)
            {
                _listener.OnItemsFound(_resume.Items.ToArray());
            }
            QuickScanDone = _resume.QuickScanDone;
            CheckDone = _resume.CheckDone;
        }
        try
        {
            SetPhase(ScanPhase.ReadingPartitions);
            ReadLayout();
            if (_options.QuickScan)
            {
                foreach (var vol in _volumes)
                {
                    token.ThrowIfCancellationRequested();
                    // A resumed pass has already recovered this volume's directory
                    // entries: a second pass would put every file in it on screen
                    // twice. It still reads the volume: the deep scan needs its
                    // allocation bitmap to score what it finds.
                    OpenAndScan(vol, scan: !QuickScanDone);
                }
                _ctx.Flush();
                // Set only after every volume has been read, so a pass cancelled part way is
                // repeated in full.
                QuickScanDone = true;
                _listener.OnVolumes(_volumes);
            }
            if (_options.VerifyContent && !CheckDone)
            {
                SetPhase(ScanPhase.CheckingFiles);
                CheckContents();
                CheckDone = true;
            }
            if (_options.DeepScan)
            {
                SetPhase(ScanPhase.DeepScan);
                var ranges = DeepScanRanges();
                // Only file-system items become known starts. Items carved earlier are not matched
                // against new hits.
                _deep = new DeepScanner(_ctx, _volumes, _ctx.All.Where(i => i.Origin == ItemOrigin.FileSystem).ToList());
                _deep.Run(ranges, _resume?.DeepScanOffset ?? _options.DeepScanResumeOffset);
                DeepScanDone = true;
            }
            _ctx.Flush();
            SetPhase(ScanPhase.Finished);
        }
        catch (OperationCanceledException)
        {
            // Items found before cancellation still reach the listener. Rethrowing ends the task
            // as cancelled. Other exceptions leave Phase unchanged.
            _ctx.Flush();
            SetPhase(ScanPhase.Cancelled);
            throw;
        }
    }

    private void SetPhase(ScanPhase phase, string detail = "")
    {
        Phase = phase;
        _listener.OnPhase(phase, detail);
    }

    private void ReadLayout()
    {
        PartitionLayout layout;
        // If the table cannot be read, the whole source becomes one partition at offset 0, and the
        // problem is recorded.
        try { layout = PartitionReader.Read(_source); }
        catch (IOException) { layout = new PartitionLayout(PartitionScheme.None, [new PartitionEntry(0, 0, _source.Length, PartitionScheme.None, "", 0, Guid.Empty, "")]); Problems.Add("PARTITION_TABLE_UNREADABLE"); }
        foreach (var p in layout.Partitions)
        {
            // The type comes from the first 512 bytes of the partition. An unrecognised type is
            // recorded as Raw.
            var fs = FsProbe.Detect(_ctx!.ReadBytes(p.Offset, 512));
            _volumes.Add(new VolumeInfo
            {
                Index = p.Index,
                Offset = p.Offset,
                Length = p.Length,
                FileSystem = fs == FsType.Unknown ? FsType.Raw : fs,
                PartitionType = p.TypeName,
                Label = p.Name
            });
        }
        _listener.OnVolumes(_volumes);
    }

    private void OpenAndScan(VolumeInfo vol, bool scan)
    {
        var ctx = _ctx!;
        SetPhase(ScanPhase.ReadingFileSystem, vol.DisplayName);
        try
        {
            switch (vol.FileSystem)
            {
                case FsType.Fat12 or FsType.Fat16 or FsType.Fat32:
                {
                    var fat = new FatVolume(ctx, vol, vol.FileSystem);
                    if (fat.Open())
                    {
                        _listener.OnVolumes(_volumes);
                        if (scan)
                        {
                            fat.Scan();
                        }
                    }
                    break;
                }
                case FsType.ExFat:
                {
                    var exfat = new ExFatVolume(ctx, vol);
                    if (exfat.Open())
                    {
                        _listener.OnVolumes(_volumes);
                        if (scan)
                        {
                            exfat.Scan();
                        }
                    }
                    break;
                }
                case FsType.Ntfs:
                {
                    var ntfs = new FileSystems.Ntfs.NtfsVolume(ctx, vol);
                    if (ntfs.Open())
                    {
                        _listener.OnVolumes(_volumes);
                        if (scan)
                        {
                            ntfs.Scan();
                        }
                    }
                    else
                    {
                        Problems.Add("NTFS_UNREADABLE:" + vol.Index);
                    }
                    break;
                }
                case FsType.BitLocker:
                    // BitLocker volumes are never opened. DeepScanRanges also leaves them out.
                    Problems.Add("BITLOCKER:" + vol.Index);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException or IndexOutOfRangeException or InvalidOperationException)
        {
            // The failure is recorded, and the remaining volumes are still read.
            Problems.Add("VOLUME_FAILED:" + vol.Index + ":" + ex.GetType().Name);
        }
        // Each volume's items are pushed before the next volume starts.
        ctx.Flush();
    }

    /// <summary>
    /// Reads every deleted item the file-system pass found and still grades as intact,
    /// and judges whether what is on disk still opens as the format it claims. Items
    /// that cannot be read are marked damaged.
    /// </summary>
    private void CheckContents()
    {
        var ctx = _ctx!;
        // Sorting by first offset makes the reads move forward through the source.
        var pending = ctx.All
            .Where(i => i.Origin == ItemOrigin.FileSystem && i.Prospect == Prospect.Good && i.IsDeleted)
            .OrderBy(i => i.FirstOffset)
            .ToList();
        var batch = new List<RecoveredItem>();
        long total = pending.Count, done = 0;
        foreach (var item in pending)
        {
            ctx.Checkpoint();
            try
            {
                ContentCheck.Check(_source, item, ctx.Reader);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
            {
                // A read failure marks this item only. The check goes on with the rest.
                item.Integrity = Integrity.Damaged;
                item.IntegrityNote = "READ_ERROR";
            }
            batch.Add(item);
            done++;
            if (batch.Count >= 100)
            {
                _listener.OnItemsUpdated(batch.ToArray());
                batch.Clear();
            }
            ctx.Progress(ScanPhase.CheckingFiles, done, total, item.FirstOffset);
        }
        if (batch.Count > 0)
        {
            _listener.OnItemsUpdated(batch.ToArray());
        }
        // Forced, so the final count is not dropped by throttling.
        ctx.Progress(ScanPhase.CheckingFiles, total, total, 0, force: true);
    }

    /// <summary>
    /// The ranges to carve. Without "free space only" this is the whole source. Otherwise
    /// it is the space outside the volumes, the free extents of every volume whose
    /// allocation bitmap was read, and the whole volume where no bitmap is known;
    /// BitLocker volumes are left out. The ranges are sorted and merged.
    /// </summary>
    internal List<Extent> DeepScanRanges()
    {
        var ranges = new List<Extent>();
        if (!_options.DeepScanFreeSpaceOnly)
        {
            // Fully allocated hits are then marked Existing rather than deleted.
            ranges.Add(new Extent(0, _source.Length));
            return ranges;
        }
        long cursor = 0;
        foreach (var vol in _volumes.OrderBy(v => v.Offset))
        {
            // Bytes before this volume that no earlier volume covers, such as partition gaps, are
            // scanned.
            if (vol.Offset > cursor)
            {
                ranges.Add(new Extent(cursor, vol.Offset - cursor));
            }
            if (vol.FileSystem != FsType.BitLocker)
            {
                if (vol.Allocation is { } bitmap)
                {
                    ranges.AddRange(bitmap.FreeExtents());
                }
                else
                {
                    ranges.Add(new Extent(vol.Offset, vol.Length));
                }
            }
            // Max keeps an overlapping or nested volume from moving the cursor back.
            cursor = Math.Max(cursor, vol.Offset + vol.Length);
        }
        if (cursor < _source.Length)
        {
            ranges.Add(new Extent(cursor, _source.Length - cursor));
        }
        // Free extents of different volumes can interleave, and the merge below needs ascending
        // offsets.
        ranges.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        var merged = new List<Extent>();
        foreach (var r in ranges)
        {
            if (r.Length <= 0)
            {
                continue;
            }
            // Touching ranges merge as well as overlapping ones. Example: [0,100) and [100,150)
            // become [0,150).
            if (merged.Count > 0 && merged[^1].End >= r.Offset)
            {
                var last = merged[^1];
                merged[^1] = new Extent(last.Offset, Math.Max(last.End, r.End) - last.Offset);
            }
            else
            {
                merged.Add(r);
            }
        }
        return merged;
    }
}
