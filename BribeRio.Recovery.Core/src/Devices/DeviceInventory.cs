/*
 * Holds plain data describing a physical disk and its partitions. Identity and geometry values are
 * init-only, while drive letter, label, file system, space figures and IsSystem stay settable.
 * Partitions is a list the disk object owns and callers fill after construction.
 */
using System.ComponentModel;

namespace BribeRio.Recovery.Core.Devices;

/// <summary>Eine Partition eines physischen Datenträgers.</summary>
public sealed class DevicePartition
{
    public int  Number      { get; init; }
    public long Offset      { get; init; }
    public long Length      { get; init; }
    public string TypeName  { get; init; } = "";
    public char? Letter     { get; set; }
    public string Label     { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public long? FreeBytes  { get; set; }
    public long? TotalBytes { get; set; }
}

/// <summary>Ein physischer Datenträger samt Partitionen.</summary>
public sealed class DeviceInfo
{
    public int    Number        { get; init; }
    /// <summary>
    /// Windows raw device path built from the disk number, for example 3 gives \\.\PhysicalDrive3.
    /// </summary>
    public string Path          => $@"\\.\PhysicalDrive{Number}";
    public string Model         { get; init; } = "";
    public string Vendor        { get; init; } = "";
    public string Serial        { get; init; } = "";
    public BusKind Bus          { get; init; }
    public bool   Removable     { get; init; }
    public bool?  IncursSeekPenalty { get; init; }
    public long   Size          { get; init; }
    public int    SectorSize    { get; init; }
    public string PartitionStyle { get; init; } = "";
    public List<DevicePartition> Partitions { get; } = [];
    public bool   IsSystem      { get; set; }

    public string DisplayName
    {
        get
        {
            var s = string.Join(' ', new[] { Vendor, Model }
                .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            // Vendor and model are joined with one space, and blank parts are skipped. Vendor ""
            // and Model "X1" give "X1". If both are blank, the German fallback with the disk
            // number is used.
            return s is "" ? $"Datenträger {Number}" : s;
        }
    }
}
