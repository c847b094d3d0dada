using System.Security.Cryptography;
using System.Text.Json;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Sessions;

/// <summary>Saved searches as JSON files, and the checks to continue one.</summary>
public static class SessionStore
{
    public const string Extension = ".oorecovery";

    private const string Format = "BribeRio.Recovery.Session";
    private const int Version = 1;
    private const int SampleBytes = 64 * 1024;

    /// <summary>The file's frame: the format name tells a saved search from any other JSON.</summary>
    private sealed record Envelope(string Format, int Version, SessionData Session);

    public static void Save(string path, SessionData data)
    {
        using var file = File.Create(path);
        JsonSerializer.Serialize(file, new Envelope(Format, Version, data));
    }

    /// <summary>Throws JsonException for a file that is not JSON, InvalidDataException for
    /// JSON that is not a saved search.</summary>
    public static SessionData Load(string path)
    {
        using var file = File.OpenRead(path);
        var envelope = JsonSerializer.Deserialize<Envelope>(file);
        if (envelope is not { Format: Format, Version: Version, Session: not null })
            throw new InvalidDataException("NOT_A_SESSION");
        return envelope.Session;
    }

    /// <summary>
    /// A hash of the source's length and of 64 KiB at its start, at a quarter, half and three
    /// quarters of it, and at its end: it changes when the content there changes, which tells
    /// a changed or different drive from the one that was searched.
    /// </summary>
    public static string Fingerprint(IBlockSource source)
    {
        var reader = new TolerantReader(source);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(source.Length));
        var buffer = new byte[SampleBytes];
        long last = Math.Max(0, source.Length - SampleBytes);
        foreach (var offset in new[] { 0, last / 4, last / 2, last / 4 * 3, last })
        {
            int n = reader.Read(offset, buffer);
            hash.AppendData(buffer, 0, n);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>The options the saved search ran with; the deep scan picks up at its offset.</summary>
    public static ScanOptions OptionsOf(SessionData data) => new()
    {
        QuickScan = data.QuickScan,
        DeepScan = data.DeepScan,
        DeepScanFreeSpaceOnly = data.DeepScanFreeSpaceOnly,
        IncludeExistingFiles = data.IncludeExistingFiles,
        DeepScanTypes = new HashSet<string>(data.DeepScanTypes, StringComparer.OrdinalIgnoreCase),
        DeepScanResumeOffset = data.DeepScanOffset,
    };
}
