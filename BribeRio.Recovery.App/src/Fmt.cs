using BribeRio.Recovery.Core.Export;

namespace BribeRio.Recovery.App;

/// <summary>Sizes, numbers, dates and durations as the interface shows them, in the culture of
/// the chosen language (<see cref="Loc.Culture"/>).</summary>
public static class Fmt
{
    /// <summary>1024-based, B to TB, as in the reports: 1536 gives "1.5 KB" or "1,5 KB".</summary>
    public static string Size(long bytes) => ReportWriter.FormatSize(bytes, Loc.Instance.Culture);

    public static string Number(long value) => value.ToString("N0", Loc.Instance.Culture);

    /// <summary>"" for no date. UTC values are shown in local time; FAT's local times as they are.</summary>
    public static string Date(DateTime? value, bool timesAreLocal)
    {
        if (value is not { } v) return "";
        if (!timesAreLocal) v = DateTime.SpecifyKind(v, DateTimeKind.Utc).ToLocalTime();
        return v.ToString("g", Loc.Instance.Culture);
    }

    /// <summary>"45 s", "12 min", "3 h 05 min".</summary>
    public static string Duration(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return $"{Math.Max(0, (int)span.TotalSeconds)} s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min";
        return $"{(int)span.TotalHours} h {span.Minutes:00} min";
    }
}
