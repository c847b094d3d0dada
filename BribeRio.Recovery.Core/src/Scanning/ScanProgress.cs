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
