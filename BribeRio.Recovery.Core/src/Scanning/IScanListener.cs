namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// Everything the scan orchestrator reports.
/// </summary>
public interface IScanListener
{
    void OnVolumes(IReadOnlyList<VolumeInfo> volumes);

    /// <summary>Fires when the scan phase changes, with a detail text.</summary>
    void OnPhase(ScanPhase phase, string detail);

    void OnProgress(ScanProgressInfo progress);
    /// <summary>
    /// New items only. Later changes to them arrive through OnItemsUpdated.
    /// </summary>
    void OnItemsFound(IReadOnlyList<RecoveredItem> items);

    /// <summary>Existing items that changed, passed as whole-item
    /// replacements.</summary>
    void OnItemsUpdated(IReadOnlyList<RecoveredItem> items);

    /// <summary>Discovered directory records, as the span where each lies on
    /// disk.</summary>
    void OnMetadataRegions(IReadOnlyList<Extent> regions);

    /// <summary>
    /// Offset and length describe a byte span, as in OnReadError.
    /// </summary>
    void OnRegionScanned(long offset, long length);
    void OnReadError(long offset, long length);
}

/// <summary>
/// Preparing is the zero value, so a default ScanPhase reads as Preparing.
/// </summary>
public enum ScanPhase { Preparing, ReadingPartitions, ReadingFileSystem, CheckingFiles, DeepScan, Finished, Cancelled, Failed }
