/*
 * Holds the settings a recovery export reads and the summary it fills in. The exporter combines
 * TargetFolder with a cleaned RunFolderName, maps each folder segment through FolderName, and
 * formats problem notes with Texts. ExportSummary's counters are settable and are filled in after
 * all items have been handled. ReportTexts keeps every printed label together with the culture
 * name used for formatting, and offers a German set and an English set.
 */
namespace BribeRio.Recovery.Core.Export;

/// <summary>Where and how a recovery run writes its files and reports.</summary>
public sealed class ExportOptions
{
    /// <summary>
    /// The exporter cleans RunFolderName, joins it to this folder, and gives the result a numbered
    /// suffix if that path already exists.
    /// </summary>
    public string TargetFolder { get; init; } = "";

    /// <summary>The run's own folder inside <see cref="TargetFolder"/>.</summary>
    public string RunFolderName { get; init; } = "";

    /// <summary>Turns a folder segment into the name written to disk ("$deep" → "Deep scan").</summary>
    public Func<string, string> FolderName { get; init; } = s => s;

    /// <summary>
    /// English is used unless a caller sets another set; both built-in sets are single shared
    /// instances.
    /// </summary>
    public ReportTexts Texts { get; init; } = ReportTexts.English;
    public string SourceName { get; init; } = "";
}

/// <summary>The outcome of a recovery run, in the order the files were written.</summary>
public sealed class ExportSummary
{
    /// <summary>
    /// This is the run folder that was actually created, so it may end in " (2)" or higher when the
    /// requested name was already taken.
    /// </summary>
    public string RootFolder { get; init; } = "";
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Saved, Partial and Failed are counted from Files after the loop, so together they equal
    /// Files.Count.
    /// </summary>
    public int Saved { get; set; }
    public int Partial { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// An entry is added before its bytes are written, so items that fail are listed here too, with
    /// their error message as the problem.
    /// </summary>
    public List<ExportedFile> Files { get; } = [];
    public string? ReportHtml { get; set; }
    public string? ReportCsv { get; set; }
}

/// <summary>Every text the reports print, in one language, and the culture that formats them.</summary>
public sealed class ReportTexts
{
    /// <summary>
    /// This is passed to CultureInfo.GetCultureInfo, so it must be a culture name that .NET knows
    /// or formatting throws.
    /// </summary>
    public required string Culture { get; init; }
    public required string Title { get; init; }
    public required string Source { get; init; }
    public required string Target { get; init; }
    public required string Duration { get; init; }
    public required string Saved { get; init; }
    public required string Partial { get; init; }
    public required string Failed { get; init; }
    public required string Status { get; init; }
    public required string Name { get; init; }
    public required string OriginalPath { get; init; }
    public required string SavedAs { get; init; }
    public required string Size { get; init; }
    public required string Checksum { get; init; }
    public required string Notes { get; init; }
    public required string StatusSaved { get; init; }
    public required string StatusPartial { get; init; }
    public required string StatusFailed { get; init; }
    public required string DeepScanFolder { get; init; }
    public required string Footer { get; init; }

    /// <summary>Why a file was saved with limitations; {0} of ReadErrors is a byte count.</summary>
    public required string ProblemDamaged { get; init; }
    /// <summary>
    /// The exporter joins all problems that apply with "; ", and adds the item's integrity note in
    /// parentheses after ProblemDamaged.
    /// </summary>
    public required string ProblemTruncated { get; init; }
    public required string ProblemOverwritten { get; init; }
    /// <summary>
    /// {0} is filled in with the bad-byte count for one item using Culture, for example "read
    /// errors: 4096 bytes saved as zeros".
    /// </summary>
    public required string ProblemReadErrors { get; init; }

    /// <summary>
    /// Because the properties are init-only, this shared set cannot be changed after it is built.
    /// </summary>
    public static ReportTexts German { get; } = new()
    {
        Culture = "de-DE",
        Title = "Bericht der Datenrettung",
        Source = "Quelle",
        Target = "Ziel",
        Duration = "Dauer",
        Saved = "vollständig gespeichert",
        Partial = "mit Einschränkungen",
        Failed = "nicht gespeichert",
        Status = "Status",
        Name = "Name",
        OriginalPath = "Ursprünglicher Ort",
        SavedAs = "Gespeichert als",
        Size = "Größe",
        Checksum = "SHA-256",
        Notes = "Hinweise",
        StatusSaved = "Gespeichert",
        StatusPartial = "Eingeschränkt",
        StatusFailed = "Nicht gespeichert",
        DeepScanFolder = "Tiefenscan",
        Footer = "Erstellt mit BribeRio Recovery – ein kostenloses Werkzeug von BribeRio",
        ProblemDamaged = "Inhalt beschädigt",
        ProblemTruncated = "nur bis zur gespeicherten Größe lesbar",
        ProblemOverwritten = "Datenblöcke teilweise oder ganz überschrieben",
        ProblemReadErrors = "Lesefehler: {0} Bytes als Nullen gespeichert",
    };

    public static ReportTexts English { get; } = new()
    {
        Culture = "en-US",
        Title = "Recovery report",
        Source = "Source",
        Target = "Target",
        Duration = "Duration",
        Saved = "saved completely",
        Partial = "with limitations",
        Failed = "not saved",
        Status = "Status",
        Name = "Name",
        OriginalPath = "Original location",
        SavedAs = "Saved as",
        Size = "Size",
        Checksum = "SHA-256",
        Notes = "Notes",
        StatusSaved = "Saved",
        StatusPartial = "With limitations",
        StatusFailed = "Not saved",
        DeepScanFolder = "Deep scan",
        Footer = "Created with BribeRio Recovery – a free tool by BribeRio",
        ProblemDamaged = "content damaged",
        ProblemTruncated = "readable only up to the stored size",
        ProblemOverwritten = "data blocks partly or wholly overwritten",
        ProblemReadErrors = "read errors: {0} bytes saved as zeros",
    };
}
