/*
 * Classifies a volume from its first sector and checks file headers against claimed extensions.
 * Detect compares the eight bytes at offset 3 with three fixed markers and otherwise hands the
 * sector to DetectFat, which validates the parameter block fields and picks FAT12, FAT16 or FAT32
 * from the computed cluster count alone. Signatures.Matches works on its own, mapping a lowercased
 * extension to a fixed header test and returning null where it has no test.
 */
namespace BribeRio.Recovery.Core.FileSystems;

using System.Buffers.Binary;

/// <summary>Filesystem detection from the boot sector.</summary>
public static class FsProbe
{
    public static FsType Detect(ReadOnlySpan<byte> boot)
    {
        // The guard also protects DetectFat, which indexes bytes 510 and 511 and reads fields up
        // to offset 39; called directly, it needs the same 512-byte minimum.
        if (boot.Length < 512) return FsType.Unknown;
        if (boot.Slice(3, 8).SequenceEqual("NTFS    "u8)) return FsType.Ntfs;
        if (boot.Slice(3, 8).SequenceEqual("EXFAT   "u8)) return FsType.ExFat;
        if (boot.Slice(3, 8).SequenceEqual("-FVE-FS-"u8)) return FsType.BitLocker;
        return DetectFat(boot);
    }

    public static FsType DetectFat(ReadOnlySpan<byte> b)
    {
        if (b[510] != 0x55 || b[511] != 0xAA) return FsType.Unknown;
        if (b[0] != 0xEB && b[0] != 0xE9) return FsType.Unknown;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
        int spc = b[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(b[14..]);
        int fats = b[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(b[17..]);
        uint total16 = BinaryPrimitives.ReadUInt16LittleEndian(b[19..]);
        uint fat16 = BinaryPrimitives.ReadUInt16LittleEndian(b[22..]);
        uint total32 = BinaryPrimitives.ReadUInt32LittleEndian(b[32..]);
        uint fat32sz = BinaryPrimitives.ReadUInt32LittleEndian(b[36..]);
        if (bps is not (512 or 1024 or 2048 or 4096)) return FsType.Unknown;
        // Rejects zero and any value that is not a power of two, e.g. 6 & 5 = 4, so 6 sectors per
        // cluster fails.
        if (spc == 0 || (spc & (spc - 1)) != 0) return FsType.Unknown;
        if (reserved == 0 || fats < 1 || fats > 2) return FsType.Unknown;
        // The 16-bit fields win when non-zero; zero means the 32-bit field further in holds the
        // value.
        uint fatSize = fat16 != 0 ? fat16 : fat32sz;
        uint totalSectors = total16 != 0 ? total16 : total32;
        if (fatSize == 0 || totalSectors == 0) return FsType.Unknown;
        // Root directory entries are 32 bytes, rounded up to whole sectors: 512 entries at 512
        // bytes per sector give (16384 + 511) / 512 = 32.
        long rootDirSectors = (rootEntries * 32L + bps - 1) / bps;
        long dataSectors = totalSectors - (reserved + fats * (long)fatSize + rootDirSectors);
        if (dataSectors <= 0) return FsType.Unknown;
        long clusters = dataSectors / spc;
        // Example: 20480 total sectors, 1 reserved, 2 FATs of 20 sectors and 32 root sectors leave
        // 20407 data sectors; at 4 per cluster that is 5101 clusters, which lands in the FAT16
        // band.
        return clusters < 4085 ? FsType.Fat12 : clusters < 65525 ? FsType.Fat16 : FsType.Fat32;
    }
}

/// <summary>File-type verification signatures (extension -> header check).</summary>
public static class Signatures
{
    /// <summary>Whether the header bytes look like the claimed extension; null = unknown type (no check).</summary>
    public static bool? Matches(string extension, ReadOnlySpan<byte> head)
    {
        // A short header returns null before the extension is looked at, so the caller cannot tell
        // it from an unknown type; 12 bytes covers every index read below.
        if (head.Length < 12) return null;
        // Extensions are matched without a leading dot, so ".jpg" falls to the default and yields
        // null.
        switch (extension.ToLowerInvariant())
        {
            case "jpg" or "jpeg" or "jpe": return head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF;
            case "png": return head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47;
            case "gif": return head[..4].SequenceEqual("GIF8"u8);
            case "bmp": return head[0] == 0x42 && head[1] == 0x4D;
            case "pdf": return head[..5].SequenceEqual("%PDF-"u8);
            case "zip" or "docx" or "xlsx" or "pptx" or "odt" or "ods" or "odp" or "jar" or "apk" or "xlsm" or "dotx" or "epub":
                return head[0] == 0x50 && head[1] == 0x4B && (head[2] == 0x03 || head[2] == 0x05 || head[2] == 0x07);
            case "doc" or "xls" or "ppt" or "msg":
                return head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0;
            case "rar": return head[..4].SequenceEqual("Rar!"u8);
            case "7z": return head[0] == 0x37 && head[1] == 0x7A && head[2] == 0xBC && head[3] == 0xAF;
            case "mp4" or "mov" or "m4a" or "m4v" or "3gp" or "heic" or "heif" or "cr3":
                // These containers are recognised by a four-byte tag at offset 4, not offset 0;
                // any of the four listed tags counts as a match.
                return head[4..8].SequenceEqual("ftyp"u8) || head[4..8].SequenceEqual("moov"u8) || head[4..8].SequenceEqual("mdat"u8) || head[4..8].SequenceEqual("wide"u8);
            case "avi" or "wav" or "webp": return head[..4].SequenceEqual("RIFF"u8);
            case "mp3": return head[..3].SequenceEqual("ID3"u8) || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0);
            case "tif" or "tiff" or "nef" or "dng" or "cr2" or "arw":
                return (head[0] == 0x49 && head[1] == 0x49 && head[2] == 0x2A) || (head[0] == 0x4D && head[1] == 0x4D && head[3] == 0x2A);
            case "exe" or "dll": return head[0] == 0x4D && head[1] == 0x5A;
            case "gz": return head[0] == 0x1F && head[1] == 0x8B;
            default: return null;
        }
    }
}
