namespace BribeRio.Recovery.Core;

/// <summary>The names a file system goes by on screen.</summary>
public static class FsTypeNames
{
    public static string Name(FsType type) => type switch
    {
        FsType.Fat12 => "FAT12",
        FsType.Fat16 => "FAT16",
        FsType.Fat32 => "FAT32",
        FsType.ExFat => "exFAT",
        FsType.Ntfs => "NTFS",
        FsType.BitLocker => "BitLocker",
        FsType.Raw => "RAW",
        _ => "",
    };
}
