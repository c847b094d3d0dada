namespace BribeRio.Recovery.Core;

/// <summary>
/// One file found by the scan, from a file-system record or carved by the deep scan. A class,
/// not a record: the lists of the scan and the viewer share each instance, and the content
/// check and the deep scan change its verdict and flags in place.
/// </summary>
public sealed class RecoveredItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Folder path inside the volume, "/"-separated, without a leading slash.</summary>
    public string Folder { get; set; } = "";
    public string FullPath => Folder.Length == 0 ? Name : Folder + "/" + Name;

    /// <summary>Lower case, without the dot; "" when the name has none.</summary>
    public string Extension
    {
        get
        {
            int dot = Name.LastIndexOf('.');
            return dot < 0 ? "" : Name[(dot + 1)..].ToLowerInvariant();
        }
    }

    public FileCategory Category => FileTypes.CategoryOf(Extension);

    /// <summary>-1 for a carved item outside every volume.</summary>
    public int VolumeIndex { get; set; }
    public string VolumeName { get; set; } = "";
    public FsType FileSystem { get; set; }
    public long Size { get; set; }

    /// <summary>Bytes actually written (exFAT ValidDataLength, NTFS initialised size); 0 when
    /// the file system keeps no such value. Bytes past it read as zeros.</summary>
    public long ValidLength { get; set; }
    public bool IsDeleted { get; set; }
    public ItemOrigin Origin { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    public DateTime? AccessedUtc { get; set; }

    /// <summary>FAT stores local times; the values then carry DateTimeKind.Local.</summary>
    public bool TimesAreLocal { get; set; }

    /// <summary>Where the file's directory entry or MFT record lies; -1 when none.</summary>
    public long MetadataOffset { get; set; } = -1;
    public ItemFlags Flags { get; set; }
    public Prospect Prospect { get; set; }
    public Integrity Integrity { get; set; }
    public string? IntegrityNote { get; set; }
    public Extent[] Extents { get; set; } = [];

    /// <summary>Offset of the first extent that lies on the disk; -1 when there is none.</summary>
    public long FirstOffset
    {
        get
        {
            foreach (var e in Extents)
                if (!e.IsSparse) return e.Offset;
            return -1;
        }
    }

    /// <summary>The content itself, for NTFS files small enough to live in their MFT record.</summary>
    public byte[]? ResidentData { get; set; }

    /// <summary>Bytes per NTFS compression unit; 0 for uncompressed items.</summary>
    public int CompressionUnitBytes { get; set; }

    /// <summary>The key of the format parser that carved the item.</summary>
    public string? TypeKey { get; set; }
}
