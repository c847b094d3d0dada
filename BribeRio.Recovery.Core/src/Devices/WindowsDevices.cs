/*
 * Finds physical disks and lettered volumes on Windows through kernel32 device I/O controls, and
 * opens either kind for raw reading. Enumerate probes each PhysicalDriveN handle and has Describe
 * build a DeviceInfo from the storage descriptor, seek-penalty property, geometry and partition
 * layout. It then attaches the volumes from EnumerateVolumes to those partitions by matching their
 * starting byte offset. DisksOfPath and FreeBytesOfPath resolve any file path to its volume the
 * same way. RawDeviceSource gets its handle from OpenRead and its size from QuerySize, then serves
 * reads that it widens to whole sectors when the caller's range is unaligned.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Partitions;

namespace BribeRio.Recovery.Core.Devices;

[SupportedOSPlatform("windows")]
public static class WindowsDevices
{
    // --- kernel32 ---
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize,
        byte[]? outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, StringBuilder label, int labelSize,
        out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string root, out ulong freeAvail, out ulong total,
        out ulong totalFree);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string path, StringBuilder volumePath, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder name, int size);

    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);

    private const uint GenericRead = 0x80000000u;
    private const uint ShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint IoctlDiskGetDriveGeometryEx = 0x000700A0;
    private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;
    private const uint IoctlDiskGetLengthInfo = 0x0007405c;
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;

    /// <summary>
    /// 18480 is the 48-byte DRIVE_LAYOUT_INFORMATION_EX header plus 128 entries of 144 bytes (48 +
    /// 128 × 144), so layouts with more partitions than that are cut off.
    /// </summary>
    private const int DriveLayoutBufferSize = 18480;
    private const int DriveLayoutHeader = 48;
    private const int EntryLen = 144;

    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static List<DeviceInfo> Enumerate()
    {
        // The error mode is process-wide, so the finally block restores the previous value even if
        // enumeration throws.
        uint old = SetErrorMode(0x8001); // Critical errors aus
        try
        {
            var volumes = EnumerateVolumes();
            var result = new List<DeviceInfo>();
            int systemDisk = -1;
            // If the system directory has no root, "C:\" is assumed, so only index 0 of sysRoot is
            // ever compared below.
            string sysRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

            // Drive numbers 0 to 63 are probed, and missing numbers are skipped, so the returned
            // list can have gaps in Number.
            for (int n = 0; n < 64; n++)
            {
                // Access 0 opens the disk for metadata IOCTLs only, which is all Describe needs.
                using var h = CreateFileW($@"\\.\PhysicalDrive{n}", 0, ShareReadWrite, 0, OpenExisting, 0, 0);
                if (h.IsInvalid) continue;
                var d = Describe(h, n);
                if (d == null) continue;

                foreach (var v in volumes.Where(v => v.Disk == n))
                {
                    // Volumes and layout partitions are matched purely by starting byte offset. A
                    // volume with no matching partition becomes a synthetic entry numbered Count +
                    // 1 with an empty type name.
                    var part = d.Partitions.FirstOrDefault(p => p.Offset == v.Offset);
                    if (part == null)
                    {
                        part = new DevicePartition { Number = d.Partitions.Count + 1, Offset = v.Offset, Length = v.Length, TypeName = "" };
                        d.Partitions.Add(part);
                    }
                    part.Letter = v.Letter;
                    part.Label = v.Label;
                    part.FileSystem = v.FileSystem;
                    part.FreeBytes = v.Free;
                    part.TotalBytes = v.Total;
                    // The last volume whose letter matches the system root decides the system
                    // disk. If none matches, systemDisk stays -1 and no device is flagged.
                    if (char.ToUpperInvariant(v.Letter) == char.ToUpperInvariant(sysRoot[0])) systemDisk = n;
                }
                result.Add(d);
            }
            // Flags are set only after the loop, because the system disk is not known until every
            // volume has been seen.
            foreach (var d in result) d.IsSystem = d.Number == systemDisk;
            return result;
        }
        finally { SetErrorMode(old); }
    }

    /// <summary>
    /// Returns null when the geometry query fails or reports a non-positive size, and Enumerate
    /// then skips that drive. Failure of the descriptor, seek-penalty or layout queries only leaves
    /// defaults.
    /// </summary>
    private static DeviceInfo? Describe(SafeFileHandle h, int number)
    {
        string vendor = "", model = "", serial = "";
        var bus = BusKind.Unknown;
        bool removable = false;
        bool? seekPenalty = null;

        // STORAGE_DEVICE_DESCRIPTOR: STORAGE_PROPERTY_QUERY (12 Byte) + 36(+) Byte
        var query = new byte[12];
        // An all-zero 12-byte STORAGE_PROPERTY_QUERY asks for the standard
        // STORAGE_DEVICE_DESCRIPTOR. At least 36 returned bytes are needed to read the fields at
        // offsets 10 to 31.
        var outBuf = new byte[1024];
        if (DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, outBuf, outBuf.Length,
                out int ret, 0) && ret >= 36)
        {
            removable = outBuf[10] != 0;
            // Vendor, product and serial fields are byte offsets into the same descriptor buffer,
            // and AnsiAt treats 0 as absent.
            vendor = AnsiAt(outBuf, BinaryPrimitives.ReadInt32LittleEndian(outBuf.AsSpan(12)), ret);
            model = AnsiAt(outBuf, BinaryPrimitives.ReadInt32LittleEndian(outBuf.AsSpan(16)), ret);
            serial = AnsiAt(outBuf, BinaryPrimitives.ReadInt32LittleEndian(outBuf.AsSpan(24)), ret);
            // busType holds STORAGE_BUS_TYPE values. Related kinds share one BusKind, such as 1
            // and 10 both mapping to Scsi, and unlisted values become Other.
            int busType = BinaryPrimitives.ReadInt32LittleEndian(outBuf.AsSpan(28));
            bus = busType switch
            {
                7 => BusKind.Usb,
                11 => BusKind.Sata,
                17 => BusKind.Nvme,
                12 or 13 => BusKind.Sd,
                1 or 10 => BusKind.Scsi,
                2 or 3 => BusKind.Ata,
                14 or 15 or 16 => BusKind.Virtual,
                0 => BusKind.Unknown,
                _ => BusKind.Other
            };
        }

        // IoctlStorageQueryProperty(StorageDeviceSeekPenaltyProperty, 7)
        {
            var q = new byte[12];
            // PropertyId 7 is StorageDeviceSeekPenaltyProperty. The answer byte sits at offset 8,
            // after Version and Size, and stays null if the query is unsupported or returns fewer
            // than 9 bytes.
            BinaryPrimitives.WriteInt32LittleEndian(q, 7);
            var o = new byte[12];
            if (DeviceIoControl(h, IoctlStorageQueryProperty, q, q.Length, o, o.Length, out int r, 0) && r >= 9)
                seekPenalty = o[8] != 0;
        }

        // DISK_GEOMETRY_EX
        var geo = new byte[256];
        // DISK_GEOMETRY_EX places BytesPerSector at offset 20 and DiskSize at 24, so at least 32
        // returned bytes are needed.
        if (!DeviceIoControl(h, IoctlDiskGetDriveGeometryEx, null, 0, geo, geo.Length, out int gret, 0) || gret < 32)
            return null;
        int sectorSize = BinaryPrimitives.ReadInt32LittleEndian(geo.AsSpan(20));
        long size = BinaryPrimitives.ReadInt64LittleEndian(geo.AsSpan(24));
        if (size <= 0) return null;

        // A non-positive sector size from geometry falls back to 512. PartitionStyle stays empty
        // unless the layout query below succeeds.
        var device = new DeviceInfo
        {
            Number = number, Vendor = vendor, Model = model, Serial = serial,
            Bus = bus, Removable = removable, IncursSeekPenalty = seekPenalty,
            Size = size, SectorSize = sectorSize > 0 ? sectorSize : 512, PartitionStyle = ""
        };

        // Layout
        var layout = new byte[DriveLayoutBufferSize];
        if (DeviceIoControl(h, IoctlDiskGetDriveLayoutEx, null, 0, layout, layout.Length, out int lret, 0) &&
            lret >= DriveLayoutHeader)
        {
            // style 0 is MBR and 1 is GPT; count is the number of PARTITION_INFORMATION_EX
            // entries.
            int style = BinaryPrimitives.ReadInt32LittleEndian(layout);
            int count = BinaryPrimitives.ReadInt32LittleEndian(layout.AsSpan(4));
            var parts = new List<DevicePartition>();
            // The loop stops at count or at the last full 144-byte entry inside lret, whichever
            // comes first, so a short reply cannot be read past.
            for (int i = 0; i < count && DriveLayoutHeader + (i + 1) * EntryLen <= lret; i++)
            {
                var e = layout.AsSpan(DriveLayoutHeader + i * EntryLen, EntryLen);
                long off = BinaryPrimitives.ReadInt64LittleEndian(e[8..]);
                long len = BinaryPrimitives.ReadInt64LittleEndian(e[16..]);
                int num = BinaryPrimitives.ReadInt32LittleEndian(e[24..]);
                if (len <= 0) continue;
                // For MBR, a type byte of 0 at offset 32 marks an unused slot. For GPT, the same
                // offset holds the 16-byte type GUID.
                if (style == 0 && e[32] == 0) continue;
                string type = style == 0
                    ? PartitionReader.MbrTypeName(e[32])
                    : PartitionReader.GptTypeName(new Guid(e.Slice(32, 16)));
                parts.Add(new DevicePartition { Number = num, Offset = off, Length = len, TypeName = type });
            }
            // Every earlier field is copied and only PartitionStyle is added: 0 gives MBR, 1 GPT,
            // and any other value RAW.
            device = new DeviceInfo
            {
                Number = device.Number, Vendor = device.Vendor, Model = device.Model, Serial = device.Serial,
                Bus = device.Bus, Removable = device.Removable, IncursSeekPenalty = device.IncursSeekPenalty,
                Size = device.Size, SectorSize = device.SectorSize,
                PartitionStyle = style == 0 ? "MBR" : style == 1 ? "GPT" : "RAW"
            };
            // Partitions are sorted by offset regardless of the order the layout reported them in.
            device.Partitions.AddRange(parts.OrderBy(p => p.Offset));
        }
        return device;
    }

    /// <summary>
    /// offset comes from the descriptor and is relative to buf. A string runs to the first NUL or
    /// to length, so offset 40 followed by "ABC\0" yields "ABC".
    /// </summary>
    private static string AnsiAt(byte[] buf, int offset, int length)
    {
        if (offset <= 0 || offset >= length) return "";
        int end = offset;
        while (end < length && buf[end] != 0) end++;
        return Encoding.ASCII.GetString(buf, offset, end - offset).Trim();
    }

    // =============== Volumes ===============
    private sealed record VolumeEntry(char Letter, int Disk, long Offset, long Length,
        string Label, string FileSystem, long? Free, long? Total);

    private static List<VolumeEntry> EnumerateVolumes()
    {
        var result = new List<VolumeEntry>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is DriveType.NoRootDirectory or DriveType.Network) continue;
            // Drives that are missing, on the network or optical are skipped before any device is
            // opened.
            if (drive.DriveType == DriveType.CDRom) continue; // kein Büro-Recovery
            char letter = drive.Name[0];
            var extents = DiskExtents($@"\\.\{letter}:"); // braucht kein GENERIC_READ
            if (extents.Count != 1) continue; // Spanned/Striped: nicht zuverlässig zuzuordnen

            string label = "", fs = "";
            var labelBuf = new StringBuilder(261);
            var fsBuf = new StringBuilder(261);
            // On failure the label and file system stay empty strings rather than failing the
            // volume.
            if (GetVolumeInformationW(drive.Name, labelBuf, labelBuf.Capacity,
                    out _, out _, out _, fsBuf, fsBuf.Capacity))
            {
                label = labelBuf.ToString();
                fs = fsBuf.ToString();
            }
            long? free = null, total = null;
            // The third out value is total free bytes on the volume, not the caller's
            // quota-limited figure used by FreeBytesOfPath. Both stay null if the call fails.
            if (GetDiskFreeSpaceExW(drive.Name, out ulong _, out ulong tot, out ulong totFree))
            {
                free = (long)totFree; total = (long)tot;
            }
            var (disk, off, len) = extents[0];
            result.Add(new VolumeEntry(letter, disk, off, len, label, fs, free, total));
        }
        return result;
    }

    /// <summary>Physische „parts“ eines Volumes, z.B. `\\.\D:`.</summary>
    public static List<(int Disk, long Offset, long Length)> DiskExtents(string volumeDevicePath)
    {
        var result = new List<(int, long, long)>();
        using var h = CreateFileW(volumeDevicePath, 0, ShareReadWrite, 0, OpenExisting, 0, 0);
        if (h.IsInvalid) return result;
        // VOLUME_DISK_EXTENTS has an 8-byte header (count plus padding) and 24-byte DISK_EXTENT
        // entries. This buffer holds 32 extents, and 32 returned bytes mean header plus one
        // extent.
        var buf = new byte[8 + 24 * 32];
        if (!DeviceIoControl(h, IoctlVolumeGetVolumeDiskExtents, null, 0, buf, buf.Length, out int ret, 0) ||
            ret < 32) return result;
        int n = BinaryPrimitives.ReadInt32LittleEndian(buf);
        // Each extent gives disk number at 0, starting offset at 8 and length at 16. The loop
        // stops at n or at the last full entry inside ret.
        for (int i = 0; i < n && 8 + (i + 1) * 24 <= ret; i++)
        {
            var e = buf.AsSpan(8 + i * 24);
            result.Add((BinaryPrimitives.ReadInt32LittleEndian(e),
                BinaryPrimitives.ReadInt64LittleEndian(e[8..]),
                BinaryPrimitives.ReadInt64LittleEndian(e[16..])));
        }
        // Any failure to open or query yields an empty list, never an exception.
        return result;
    }

    /// <summary>Scan-Ziel → in frage kommende Disk-Nummern. Unbekannt → leer.</summary>
    public static List<int> DisksOfPath(string path)
    {
        var mount = new StringBuilder(1024);
        // GetVolumePathNameW returns the mount root containing the path, such as "D:\" for
        // "D:\Data\x.img", or a mounted-folder root.
        if (!GetVolumePathNameW(Path.GetFullPath(path), mount, mount.Capacity)) return [];
        var guid = new StringBuilder(1024);
        string root = mount.ToString();
        // The mount-point API needs the trailing backslash.
        if (!root.EndsWith('\\')) root += "\\";
        string devicepath;
        // A name like \\?\Volume{…}\ loses its trailing backslash and gets the \\.\ prefix, so
        // CreateFileW opens the volume device rather than its root directory. Without a GUID name,
        // only drive-letter roots can be handled.
        if (GetVolumeNameForVolumeMountPointW(root, guid, guid.Capacity))
            devicepath = guid.ToString().TrimEnd('\\').Replace(@"\\?\", @"\\.\");
        else if (root.Length >= 2 && root[1] == ':')
            devicepath = $@"\\.\{root[0]}:";
        else
            return [];
        // Distinct collapses several extents of one volume on the same disk into a single disk
        // number.
        return DiskExtents(devicepath).Select(e => e.Disk).Distinct().ToList();
    }

    public static long? FreeBytesOfPath(string path)
    {
        var mount = new StringBuilder(1024);
        if (!GetVolumePathNameW(Path.GetFullPath(path), mount, mount.Capacity)) return null;
        // The first out value is bytes available to the calling user. A null result means the
        // volume or its free space could not be determined.
        return GetDiskFreeSpaceExW(mount.ToString(), out ulong free, out _, out _) ? (long)free : null;
    }

    // =============== Öffnen ===============
    public static RawDeviceSource OpenDisk(DeviceInfo device) =>
        new(device.Path, device.DisplayName, SourceKind.PhysicalDisk, device.Number);

    public static RawDeviceSource OpenVolume(char letter, int diskNumber) =>
        new($@"\\.\{letter}:", $"Laufwerk {letter}:", SourceKind.Volume, diskNumber);

    internal static SafeFileHandle OpenRead(string path)
    {
        // The handle is opened read-only, with sharing that lets other processes keep reading and
        // writing the device.
        var h = CreateFileW(path, GenericRead, ShareReadWrite, 0, OpenExisting, 0x10000000 /* RANDOM_ACCESS */, 0);
        if (h.IsInvalid)
        {
            // The error code is taken before Dispose so that no later call can overwrite it. Code
            // 5 becomes UnauthorizedAccessException, and anything else becomes IOException with
            // the system message and the code as HResult.
            int err = Marshal.GetLastWin32Error();
            h.Dispose();
            if (err == 5) throw new UnauthorizedAccessException("ACCESS_DENIED");
            throw new IOException(new Win32Exception(err).Message, err);
        }
        return h;
    }

    internal static (long Length, int SectorSize) QuerySize(SafeFileHandle h)
    {
        long len = 0;
        int sector = 512;
        var lenBuf = new byte[8];
        // The length info reply is preferred. The geometry disk size is used only when length is
        // still 0, and both failing gives (0, 512).
        if (DeviceIoControl(h, IoctlDiskGetLengthInfo, null, 0, lenBuf, lenBuf.Length, out int r, 0) && r >= 8)
            len = BinaryPrimitives.ReadInt64LittleEndian(lenBuf);
        var geo = new byte[256];
        if (DeviceIoControl(h, IoctlDiskGetDriveGeometryEx, null, 0, geo, geo.Length, out int g, 0) && g >= 32)
        {
            int bps = BinaryPrimitives.ReadInt32LittleEndian(geo.AsSpan(20));
            // Only 512, 1024, 2048 or 4096 bytes per sector are accepted, and any other reported
            // value keeps 512.
            if (bps is 512 or 1024 or 2048 or 4096) sector = bps;
            if (len == 0) len = BinaryPrimitives.ReadInt64LittleEndian(geo.AsSpan(24));
        }
        return (len, sector);
    }
}

/// <summary>Rohlesen von `\\.\PhysicalDriveN` bzw. `\\.\C:` über RandomAccess+SafeFileHandle.</summary>
[SupportedOSPlatform("windows")]
public sealed class RawDeviceSource : IBlockSource, IDisposable
{
    private readonly SafeFileHandle _handle;
    private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Shared;

    /// <summary>
    /// OpenRead exceptions propagate from here, so a RawDeviceSource always owns an open handle
    /// until Dispose.
    /// </summary>
    public RawDeviceSource(string path, string displayName, SourceKind kind, int diskNumber)
    {
        Identity = path;
        DisplayName = displayName;
        Kind = kind;
        DiskNumber = diskNumber;
        _handle = WindowsDevices.OpenRead(path);
        var (len, sector) = WindowsDevices.QuerySize(_handle);
        Length = len;
        SectorSize = sector;
    }

    public int DiskNumber { get; }
    public string DisplayName { get; }
    public string Identity { get; }
    public SourceKind Kind { get; }
    public long Length { get; }
    public int SectorSize { get; }

    public int Read(long offset, Span<byte> buffer)
    {
        // With Length 0, for example when both size queries failed, every read returns 0.
        if (offset >= Length) return 0;
        // The request is clamped to the device end, then widened to whole sectors. With SectorSize
        // 512, offset 1000 and 100 bytes, the aligned range is 512 to 1536.
        int want = (int)Math.Min(buffer.Length, Length - offset);
        long alignedOffset = offset / SectorSize * SectorSize;
        long alignedEnd = (offset + want + SectorSize - 1) / SectorSize * SectorSize;
        // Fast path: Lesen ist bereits sektor-ausgerichtet → direkt in den Zielbuffer lesen
        if (alignedOffset == offset && alignedEnd == offset + want)
            return RandomAccess.Read(_handle, buffer[..want], offset);
        // ausgerichteten Bereich lesen und dann zurück in den Zielbuffer verschieben
        int aligned = (int)(alignedEnd - alignedOffset);
        // The rented array may be larger than aligned, so only its first aligned bytes are used,
        // and it is returned in the finally block even on failure.
        var scratch = Pool.Rent(aligned);
        try
        {
            int r = RandomAccess.Read(_handle, scratch.AsSpan(0, aligned), alignedOffset);
            // shift is the distance from the sector start to the requested offset, 488 in the
            // example above.
            int shift = (int)(offset - alignedOffset);
            // A short read that ends before shift gives 0 rather than a negative count. Otherwise
            // at most want bytes are copied.
            int n = Math.Max(0, Math.Min(want, r - shift));
            scratch.AsSpan(shift, n).CopyTo(buffer);
            return n;
        }
        finally { Pool.Return(scratch); }
    }

    /// <summary>
    /// Closes the device handle, after which Read cannot be used.
    /// </summary>
    public void Dispose() => _handle.Dispose();
}
