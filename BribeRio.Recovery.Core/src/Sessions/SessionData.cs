/*
 * Serialisable form of a saved search. SessionData carries the source identity, the scan options,
 * progress markers and the found items. SessionItem mirrors RecoveredItem field by field, and From
 * and ToItem convert in each direction. Extents are stored as plain [offset, length] arrays.
 * Computed members of RecoveredItem such as FullPath, Extension, Category and FirstOffset are not
 * stored; they come back from the copied fields after ToItem.
 */
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Sessions;

/// <summary>A saved search: the source it ran on, its options, how far it got, and what it found.</summary>
public sealed class SessionData
{
    public SourceKind SourceKind { get; set; }
    public string SourceIdentity { get; set; } = "";
    public string SourceName { get; set; } = "";
    public long SourceLength { get; set; }

    /// <summary>
    /// SessionStore.OptionsOf turns these fields into ScanOptions; DeepScanTypes becomes a
    /// case-insensitive set there.
    /// </summary>
    public bool QuickScan { get; set; }
    public bool DeepScan { get; set; }
    public bool DeepScanFreeSpaceOnly { get; set; }
    public bool IncludeExistingFiles { get; set; }
    public List<string> DeepScanTypes { get; set; } = [];

    /// <summary>
    /// Progress markers. DeepScanOffset is handed back as DeepScanResumeOffset, so a continued deep
    /// scan starts where the saved one stopped.
    /// </summary>
    public bool QuickScanDone { get; set; }
    public bool CheckDone { get; set; }
    public bool DeepScanDone { get; set; }
    public long DeepScanOffset { get; set; }

    /// <summary>
    /// Items are stored as SessionItem and rebuilt with ToItem.
    /// </summary>
    public List<SessionItem> Items { get; set; } = [];

    /// <summary>Unreadable ranges met so far, as [offset, length] pairs.</summary>
    public List<long[]> ReadErrors { get; set; } = [];

    /// <summary><see cref="SessionStore.Fingerprint"/> of the source when it was saved.</summary>
    public string Fingerprint { get; set; } = "";
}

/// <summary>A <see cref="RecoveredItem"/> as it is stored in a saved search.</summary>
public sealed class SessionItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public int VolumeIndex { get; set; }
    public string VolumeName { get; set; } = "";
    public FsType FileSystem { get; set; }
    public long Size { get; set; }
    public long ValidLength { get; set; }
    public bool IsDeleted { get; set; }
    public ItemOrigin Origin { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    public DateTime? AccessedUtc { get; set; }
    public bool TimesAreLocal { get; set; }
    /// <summary>
    /// Has no -1 default here, unlike RecoveredItem; From copies the item's value, so a -1 survives
    /// the round trip.
    /// </summary>
    public long MetadataOffset { get; set; }
    public ItemFlags Flags { get; set; }
    public Prospect Prospect { get; set; }
    public Integrity Integrity { get; set; }
    public string? IntegrityNote { get; set; }

    /// <summary>[offset, length] pairs.</summary>
    public List<long[]> Extents { get; set; } = [];
    public byte[]? ResidentData { get; set; }
    public int CompressionUnitBytes { get; set; }
    public string? TypeKey { get; set; }

    /// <summary>
    /// Copies every stored field; each Extent becomes a two-element array holding its offset and
    /// length.
    /// </summary>
    public static SessionItem From(RecoveredItem item) => new()
    {
        Id = item.Id,
        Name = item.Name,
        Folder = item.Folder,
        VolumeIndex = item.VolumeIndex,
        VolumeName = item.VolumeName,
        FileSystem = item.FileSystem,
        Size = item.Size,
        ValidLength = item.ValidLength,
        IsDeleted = item.IsDeleted,
        Origin = item.Origin,
        CreatedUtc = item.CreatedUtc,
        ModifiedUtc = item.ModifiedUtc,
        AccessedUtc = item.AccessedUtc,
        TimesAreLocal = item.TimesAreLocal,
        MetadataOffset = item.MetadataOffset,
        Flags = item.Flags,
        Prospect = item.Prospect,
        Integrity = item.Integrity,
        IntegrityNote = item.IntegrityNote,
        Extents = item.Extents.Select(e => new[] { e.Offset, e.Length }).ToList(),
        ResidentData = item.ResidentData,
        CompressionUnitBytes = item.CompressionUnitBytes,
        TypeKey = item.TypeKey,
    };

    /// <summary>
    /// Rebuilds an item from the stored fields. Each extent array must hold at least two values,
    /// offset first; a shorter array throws IndexOutOfRangeException.
    /// </summary>
    public RecoveredItem ToItem() => new()
    {
        Id = Id,
        Name = Name,
        Folder = Folder,
        VolumeIndex = VolumeIndex,
        VolumeName = VolumeName,
        FileSystem = FileSystem,
        Size = Size,
        ValidLength = ValidLength,
        IsDeleted = IsDeleted,
        Origin = Origin,
        CreatedUtc = CreatedUtc,
        ModifiedUtc = ModifiedUtc,
        AccessedUtc = AccessedUtc,
        TimesAreLocal = TimesAreLocal,
        MetadataOffset = MetadataOffset,
        Flags = Flags,
        Prospect = Prospect,
        Integrity = Integrity,
        IntegrityNote = IntegrityNote,
        Extents = Extents.Select(e => new Extent(e[0], e[1])).ToArray(),
        ResidentData = ResidentData,
        CompressionUnitBytes = CompressionUnitBytes,
        TypeKey = TypeKey,
    };
}
