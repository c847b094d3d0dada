namespace BribeRio.Recovery.Core;

/// <summary>
/// One partition or volume of the source. The layout fields come from the partition table;
/// the file-system readers fill in the label, the cluster size and the allocation map.
/// </summary>
public sealed class VolumeInfo
{
    public int Index { get; init; }
    public long Offset { get; init; }
    public long Length { get; init; }
    public FsType FileSystem { get; init; }
    public string PartitionType { get; init; } = "";
    public string Label { get; set; } = "";

    /// <summary>The label, or "Partition N" when the volume has none.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? $"Partition {Index}" : Label;

    public long ClusterSize { get; set; }

    /// <summary>Null until a reader has loaded the volume's allocation bitmap.</summary>
    public IAllocationMap? Allocation { get; set; }
}
