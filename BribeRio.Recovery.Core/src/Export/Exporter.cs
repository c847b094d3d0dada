using System.Security.Cryptography;
using BribeRio.Recovery.Core.Devices;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Export;

/// <summary>Where a recovery is about to write, checked against the thing
/// being recovered before a single byte moves. Writing recovered data onto
/// the drive (or partition) being recovered is how a good chance of success
/// becomes none: it overwrites the very clusters the scan was about to read,
/// and everything after that is destruction rather than recovery.</summary>
public sealed record TargetCheck(TargetVerdict Verdict, long? FreeBytes, long RequiredBytes)
{
    /// <summary>
    /// SameDiskOtherPartition, Unknown and Ok do not block.
    /// </summary>
    public bool Blocks => Verdict is TargetVerdict.SameDevice or TargetVerdict.NotEnoughSpace or TargetVerdict.NotWritable;
}

public static class TargetGuard
{
    /// <summary>Space required is the visible data (or the estimate for
    /// carving) plus a little headroom.</summary>
    public static TargetCheck Check(string targetFolder, IBlockSource source, long requiredBytes)
    {
        // Headroom is 64 MB or 1% of the data, whichever is larger. 20 GB gets about 205 MB, while
        // 1 GB gets 64 MB.
        long need = requiredBytes + Math.Max(64L << 20, requiredBytes / 100);
        if (string.IsNullOrWhiteSpace(targetFolder))
            return new TargetCheck(TargetVerdict.NotWritable, null, need);
        // No device or space check is made off Windows, and Unknown does not block.
        if (!OperatingSystem.IsWindows())
            return new TargetCheck(TargetVerdict.Unknown, null, need);
        return CheckWindows(targetFolder, source, need);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static TargetCheck CheckWindows(string targetFolder, IBlockSource source, long need)
    {
        // The folder may not exist yet: judge by the deepest existing
        // ancestor, the volume it will be born on.
        string probe = targetFolder;
        while (!Directory.Exists(probe))
        {
            string? up = Path.GetDirectoryName(probe);
            // If no ancestor exists, even at the path root, the target is treated as not writable.
            if (up is null || up == probe) return new TargetCheck(TargetVerdict.NotWritable, null, need);
            probe = up;
        }

        long? free = WindowsDevices.FreeBytesOfPath(probe);
        var diskNumbers = WindowsDevices.DisksOfPath(probe);

        // Unwrap slices: the device under the slice is what gets written to.
        var root = source;
        while (root is SubSource sub) root = sub.Parent;

        // Only raw-device sources on a disk that also holds the target are compared. Any other
        // source goes straight to the space check.
        if (root is RawDeviceSource raw && diskNumbers.Contains(raw.DiskNumber))
        {
            // When a whole physical disk is the source, any folder on that disk is the same
            // device.
            if (raw.Kind == SourceKind.PhysicalDisk)
                return new TargetCheck(TargetVerdict.SameDevice, free, need);
            var layout = WindowsDevices.DiskExtents(raw.Identity);
            var targetRoot = Path.GetPathRoot(Path.GetFullPath(probe)) ?? "";
            // Same volume as the image itself: always overlap danger.
            if (targetRoot.Length >= 2 && targetRoot[1] == ':' &&
                raw.Identity.EndsWith(targetRoot[..2], StringComparison.OrdinalIgnoreCase))
                return new TargetCheck(TargetVerdict.SameDevice, free, need);
            // Another partition of the same disk does not block, unless it has too little space:
            // then the space check below answers.
            if (layout.Count > 0 && !(free is long room && room < need))
                return new TargetCheck(TargetVerdict.SameDiskOtherPartition, free, need);
        }

        // Unknown free space never yields NotEnoughSpace.
        if (free is long f && f < need)
            return new TargetCheck(TargetVerdict.NotEnoughSpace, free, need);
        // The result is Unknown only when neither the disk nor the free space could be found.
        if (diskNumbers.Count == 0 && free is null)
            return new TargetCheck(TargetVerdict.Unknown, free, need);
        return new TargetCheck(TargetVerdict.Ok, free, need);
    }
}

/// <summary>The outcome of exporting one recovered item.</summary>
public sealed class ExportedFile
{
    public required RecoveredItem Item { get; init; }
    public string? SavedPath { get; set; }
    public long BytesWritten { get; set; }
    public string? Sha256 { get; set; }
    public ExportStatus Status { get; set; }
    public string? Problem { get; set; }
}

public sealed record ExportProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string CurrentName);
