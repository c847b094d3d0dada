/*
 * Maps file extensions to categories through one table that is built when the type is first used.
 * Lookups ignore case, and an extension not in the table falls back to Other.
 */
namespace BribeRio.Recovery.Core;

/// <summary>File categories by extension (lower case, no dot).</summary>
public static class FileTypes
{
    /// <summary>
    /// Keys carry no dot, so a lookup of ".jpg" misses the table and gives Other.
    /// </summary>
    private static readonly Dictionary<string, FileCategory> Categories = Build();

    private static Dictionary<string, FileCategory> Build()
    {
        // Because of OrdinalIgnoreCase, "JPG" and "jpg" find the same entry even though the keys
        // are written in lower case.
        var map = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        void Add(FileCategory c, params string[] exts)
        {
            // The indexer overwrites existing keys, so an extension listed twice takes its last
            // category instead of throwing.
            foreach (var e in exts) map[e] = c;
        }
        Add(FileCategory.Image, "jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif", "ico",
            "svg", "psd", "cr2", "cr3", "nef", "arw", "dng", "orf", "rw2", "raf");
        Add(FileCategory.Document, "doc", "docx", "docm", "dot", "dotx", "odt", "rtf", "wpd", "pages", "epub");
        Add(FileCategory.Pdf, "pdf");
        // csv and tsv count as spreadsheets, so IsTextLike returns false for them.
        Add(FileCategory.Spreadsheet, "xls", "xlsx", "xlsm", "ods", "csv", "tsv", "numbers");
        Add(FileCategory.Presentation, "ppt", "pptx", "pps", "ppsx", "odp", "key");
        Add(FileCategory.Archive, "zip", "rar", "7z", "gz", "tgz", "tar", "bz2", "xz", "cab", "iso", "jar", "apk");
        Add(FileCategory.Audio, "mp3", "wav", "flac", "aac", "m4a", "ogg", "oga", "wma", "opus", "aif", "aiff", "mid");
        Add(FileCategory.Video, "mp4", "m4v", "mov", "avi", "mkv", "wmv", "3gp", "mts", "m2ts", "mpg", "mpeg", "webm", "flv");
        // Only this group makes IsTextLike return true; it includes markup and source files as
        // well as plain text.
        Add(FileCategory.Text, "txt", "md", "log", "ini", "cfg", "conf", "json", "xml", "html", "htm", "css", "js", "yaml", "yml",
            "bat", "cmd", "ps1", "sh", "c", "h", "cpp", "cs", "py", "java", "sql", "srt", "vcf", "ics", "eml");
        return map;
    }

    /// <summary>Other for an unknown or empty extension.</summary>
    public static FileCategory CategoryOf(string extension)
        => Categories.TryGetValue(extension, out var c) ? c : FileCategory.Other;

    /// <summary>Plain-text formats the preview can show as they are.</summary>
    public static bool IsTextLike(string extension) => CategoryOf(extension) == FileCategory.Text;
}
