namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// A snapshot of a running job. Delivered on a fixed cadence
/// (<see cref="ScanContext.Progress"/> throttles), never once per block, so the UI
/// thread is not flooded.
/// </summary>
public readonly record struct ScanProgressInfo(
    ScanPhase Phase,
    long Done,
    long Total,
    long CurrentOffset,
    double BytesPerSecond,
    string Detail);

/// <summary>
/// Idle until Run starts. A run ends in Finished or Cancelled. An exception of any other kind
/// leaves the last phase set.
/// </summary>
public enum ScanPhase
{
    Idle,
    ReadingPartitions,
    ReadingFileSystem,
    QuickScan,
    CheckingFiles,
    DeepScan,
    Finished,
    Cancelled
}

/// <summary>
/// Receives every engine event on the thread that issued it. A WPF caller marshals to
/// <c>Dispatcher.Invoke</c> from here without affecting the engine.
/// </summary>
/// <remarks>
/// <see cref="NullScanListener"/> gives every method an empty body, so a UI can derive
/// from it and implement just what it draws.
/// </remarks>
public interface IScanListener
{
    /// <summary>
    /// This can fire several times with the same list as volumes are read.
    /// </summary>
    void OnVolumes(IReadOnlyList<VolumeInfo> volumes);
    void OnPhase(ScanPhase phase, string detail);
    /// <summary>
    /// Done and Total are bytes in DeepScan and items in CheckingFiles.
    /// </summary>
    void OnProgress(ScanProgressInfo progress);

    /// <summary>New items, batched.</summary>
    void OnItemsFound(IReadOnlyList<RecoveredItem> items);

    /// <summary>Existing items whose verdict (<see cref="RecoveredItem.Integrity"/>) changed.</summary>
    void OnItemsUpdated(IReadOnlyList<RecoveredItem> items);

    /// <summary>Metadata structures (MFT, directories, FAT) for the heat map.</summary>
    void OnMetadataRegions(IReadOnlyList<Extent> regions);

    /// <summary>A region that was scanned, regardless of whether anything was found.</summary>
    void OnRegionScanned(long offset, long length);

    /// <summary>A region that could not be read.</summary>
    void OnReadError(long offset, long length);
}
