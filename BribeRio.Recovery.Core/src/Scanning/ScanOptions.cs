namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// The engine reads these at the start of each pass. Changes made during a pass are not guaranteed
/// to apply.
/// </summary>
public sealed class ScanOptions
{
    /// <summary>First directory-entry pass, over every known file-system structure.</summary>
    public bool QuickScan { get; set; } = true;

    /// <summary>Whole-disk signature scan for files with no surviving metadata.</summary>
    public bool DeepScan { get; set; } = true;

    /// <summary>Deep scanning only the byte ranges marked as unallocated.</summary>
    public bool DeepScanFreeSpaceOnly { get; set; } = true;

    /// <summary>
    /// Checks deleted file-system items. This is skipped when a resumed scan had already finished
    /// it.
    /// </summary>
    public bool VerifyContent { get; set; } = true;
    public bool IncludeExistingFiles { get; set; } = false;

    /// <summary>Format keys ("jpeg", "png", "pdf", "zip") the deep scan looks for.</summary>
    public HashSet<string> DeepScanTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpeg", "png", "pdf", "zip"
    };

    /// <summary>
    /// Byte offset a deep scan should pick up at. Passed by the caller when resuming a cancelled session — persisting <c>
    /// ScanEngine.DeepScanPosition</c> across an app restart is the caller's job, not the engine's.
    /// </summary>
    public long DeepScanResumeOffset { get; set; }
}
