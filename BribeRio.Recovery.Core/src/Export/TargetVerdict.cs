namespace BribeRio.Recovery.Core.Export;

/// <summary>
/// Where the recovered bytes are to land, judged before a single byte is
/// written — because a recovery tool that writes onto the disk it is
/// recovering from destroys exactly what it came for.
/// </summary>
public enum TargetVerdict
{
    /// <summary>
    /// Ok is the zero value, so default(TargetVerdict) is Ok, not Unknown.
    /// </summary>
    Ok,
    SameDevice,
    /// <summary>Another partition on the same physical disk.</summary>
    SameDiskOtherPartition,
    NotEnoughSpace,
    NotWritable,
    Unknown
}
