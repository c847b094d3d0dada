namespace BribeRio.Recovery.Core.Scanning;

/// <summary>What a resumed scan takes over from an earlier, interrupted one.</summary>
public sealed class ScanResumeState
{
    public bool QuickScanDone { get; init; }
    public bool CheckDone { get; init; }
    /// <summary>
    /// Resuming uses this value even when it is 0. It takes precedence over
    /// ScanOptions.DeepScanResumeOffset.
    /// </summary>
    public long DeepScanOffset { get; init; }
    public List<RecoveredItem> Items { get; init; } = [];
}
