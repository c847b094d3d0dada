using System.Diagnostics;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// The set of services a file-system reader needs during a scan: reading through the
/// tolerant view, queueing metadata extents for the viewer's heat map, and emitting
/// recovered items in batches so the UI layer never sees one event per entry.
/// </summary>
internal sealed class ScanContext
{
    private readonly List<RecoveredItem> _batch = [];
    private readonly List<Extent> _metaBatch = [];
    private readonly Stopwatch _flushWatch = Stopwatch.StartNew();
    private readonly Stopwatch _progressWatch = Stopwatch.StartNew();
    /// <summary>
    /// This holds the last id issued. The first id handed out is firstId + 1.
    /// </summary>
    private long _lastId;

    public ScanContext(IBlockSource source, ScanOptions options, IScanListener listener, PauseGate pause, CancellationToken token, long firstId = 0)
    {
        Source = source;
        Options = options;
        Listener = listener;
        Pause = pause;
        Token = token;
        _lastId = firstId;
        Reader = new TolerantReader(source);
        // Unreadable ranges reach the listener as they are met.
        Reader.BadRange += (o, l) => listener.OnReadError(o, l);
    }

    public IBlockSource Source { get; }
    public TolerantReader Reader { get; }
    public ScanOptions Options { get; }
    public IScanListener Listener { get; }
    public PauseGate Pause { get; }
    public CancellationToken Token { get; }
    public List<RecoveredItem> All { get; } = [];

    /// <summary>Last item id handed out so far (a resumed scan continues after it).</summary>
    public long LastId => _lastId;

    /// <summary>Check for cancellation and pause at points a reader passes through.</summary>
    public void Checkpoint()
    {
        Token.ThrowIfCancellationRequested();
        if (Pause.IsPaused)
        {
            // Batched items are pushed before blocking, so everything found so far is visible
            // while paused.
            Flush();
            Pause.Wait(Token); // throws if the job is cancelled while it waits
        }
    }

    /// <summary>Record a block of on-disk metadata for the viewer's heat map.</summary>
    public void Metadata(long offset, long length)
    {
        if (length <= 0)
        {
            return;
        }
        _metaBatch.Add(new Extent(offset, length));
        if (_metaBatch.Count >= 256)
        {
            FlushMeta();
        }
    }

    /// <summary>Publish a discovered item, giving it the next id.</summary>
    public void Emit(RecoveredItem item)
    {
        item.Id = Interlocked.Increment(ref _lastId);
        All.Add(item);
        _batch.Add(item);
        // The 120 ms limit is checked only when an item arrives. A quiet stretch keeps a partial
        // batch until the next Flush.
        if (_batch.Count >= 200 || _flushWatch.ElapsedMilliseconds > 120)
        {
            Flush();
        }
    }

    /// <summary>Push every batched item and metadata region to the listener.</summary>
    public void Flush()
    {
        if (_batch.Count > 0)
        {
            Listener.OnItemsFound(_batch.ToArray());
            _batch.Clear();
        }
        FlushMeta();
        // Restarted even when nothing was pushed.
        _flushWatch.Restart();
    }

    private void FlushMeta()
    {
        if (_metaBatch.Count == 0)
        {
            return;
        }
        Listener.OnMetadataRegions(_metaBatch.ToArray());
        _metaBatch.Clear();
    }

    /// <summary>Publish a progress reading, throttled to roughly 12 per second unless forced.</summary>
    public void Progress(ScanPhase phase, long done, long total, long offset, double speed = 0, string detail = "", bool force = false)
    {
        // Readings inside the 80 ms window are dropped, not queued. Callers force the last one of
        // a pass.
        if (!force && _progressWatch.ElapsedMilliseconds < 80)
        {
            return;
        }
        _progressWatch.Restart();
        Listener.OnProgress(new ScanProgressInfo(phase, done, total, offset, speed, detail));
    }

    /// <summary>Read through the <see cref="Core.Io.TolerantReader"/> — absorbs bad sectors so one returns zeros instead of aborting a job.</summary>
    public int Read(long offset, Span<byte> buffer) => Reader.Read(offset, buffer);

    /// <summary>Convenience for small fixed-size reads.</summary>
    public byte[] ReadBytes(long offset, int count)
    {
        var buffer = new byte[count];
        // The returned count is ignored. Bytes not filled by the read stay zero.
        Reader.Read(offset, buffer);
        return buffer;
    }
}
