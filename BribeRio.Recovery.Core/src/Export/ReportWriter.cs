/*
 * Writes two reports about a finished export into its root folder: a standalone HTML page and a
 * semicolon-separated CSV inventory. Captions and the culture come from options.Texts. Both
 * reports walk summary.Files in the same order and use the same three-way status mapping. After
 * each file is written, its path is stored back on the summary. All text placed into the HTML goes
 * through E.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace BribeRio.Recovery.Core.Export;

/// <summary>
/// Erzeugt Berichte zu einem Export: a) ein self-contained HTML-Dokument zum
/// Öffnen im Browser, b) ein CSV-Inventar. Das HTML enthält keine externen
/// CSS-/JS-Referenzen oder Schriftenwünsche.
/// </summary>
internal static class ReportWriter
{
    public static void Write(ExportSummary summary, ExportOptions options)
    {
        var t = options.Texts;
        // An unknown culture name makes GetCultureInfo throw before any file is written.
        var culture = CultureInfo.GetCultureInfo(t.Culture);

        // A culture starting with "de" gets German file names, and any other gets English ones. An
        // existing report with the same name is overwritten by WriteAllText.
        var htmlPath = Path.Combine(summary.RootFolder, t.Culture.StartsWith("de") ? "Bericht.html" : "Report.html");
        var csvPath = Path.Combine(summary.RootFolder, t.Culture.StartsWith("de") ? "Bericht.csv" : "Report.csv");

        var html = new StringBuilder();
        // The lang attribute takes the first two characters, so "en-US" gives "en". A culture
        // string shorter than two characters throws here.
        html.Append("<!doctype html><html lang=\"").Append(t.Culture[..2]).Append("\"><head><meta charset=\"utf-8\">");
        html.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>").Append(E(t.Title)).Append("</title>");
        html.Append("<style>");
        html.Append(":root{--ink:#10233F;--muted:#5B6677;--line:#E5E7EB;--ok:#15803D;--okbg:#DCFCE7;--warn:#92400E;--warnbg:#FEF3C7;--bad:#B91C1C;--badbg:#FEE2E2}");
        html.Append("body{font:14px/1.5 'Segoe UI',system-ui,sans-serif;color:var(--ink);margin:32px auto;max-width:1200px;padding:0 16px}");
        html.Append("h1{font-size:24px;font-weight:600;margin:0 0 4px}p.meta{color:var(--muted);margin:0 0 24px}");
        html.Append("dl{display:grid;grid-template-columns:max-content 1fr;gap:4px 24px;margin:0 0 24px;border-top:1px solid var(--line);padding-top:12px}dt{color:var(--muted)}dd{margin:0}");
        html.Append(".sum{display:flex;gap:32px;margin:0 0 24px}.sum div{font-size:13px;color:var(--muted)}.sum b{display:block;font-size:24px;color:var(--ink);font-weight:600}");
        html.Append("table{width:100%;border-collapse:collapse;font-size:13px}th{text-align:left;font-weight:600;color:var(--muted);border-bottom:1px solid var(--ink);padding:6px 8px}");
        html.Append("td{border-bottom:1px solid var(--line);padding:6px 8px;vertical-align:top}td.num{text-align:right;white-space:nowrap}code{font:12px Consolas,monospace;color:var(--muted)}");
        html.Append(".s{display:inline-block;padding:1px 6px;border-radius:3px;font-weight:600;font-size:12px}.s0{background:var(--okbg);color:var(--ok)}.s1{background:var(--warnbg);color:var(--warn)}.s2{background:var(--badbg);color:var(--bad)}");
        html.Append("footer{margin-top:32px;border-top:1px solid var(--line);padding-top:12px;color:var(--muted);font-size:12px}");
        html.Append("</style></head><body>");

        html.Append("<h1>").Append(E(t.Title)).Append("</h1>");
        // The timestamp is local time at writing, in the culture's full date with short time
        // pattern.
        html.Append("<p class=\"meta\">").Append(E(DateTime.Now.ToString("f", culture))).Append("</p>");

        html.Append("<dl><dt>").Append(E(t.Source)).Append("</dt><dd>").Append(E(options.SourceName)).Append("</dd>");
        html.Append("<dt>").Append(E(t.Target)).Append("</dt><dd>").Append(E(summary.RootFolder)).Append("</dd>");
        // The custom format prints only the hours, minutes and seconds components of the TimeSpan.
        // Whole days are not part of it.
        html.Append("<dt>").Append(E(t.Duration)).Append("</dt><dd>").Append(E(summary.Duration.ToString("hh\\:mm\\:ss"))).Append("</dd></dl>");

        html.Append("<div class=\"sum\"><div><b>").Append(summary.Saved).Append("</b>").Append(E(t.Saved)).Append("</div>");
        html.Append("<div><b>").Append(summary.Partial).Append("</b>").Append(E(t.Partial)).Append("</div>");
        html.Append("<div><b>").Append(summary.Failed).Append("</b>").Append(E(t.Failed)).Append("</div></div>");

        html.Append("<table><thead><tr><th>").Append(E(t.Status)).Append("</th><th>").Append(E(t.Name)).Append("</th><th>").Append(E(t.OriginalPath)).Append("</th><th>").Append(E(t.Size)).Append("</th><th>").Append(E(t.Checksum)).Append("</th><th>").Append(E(t.Notes)).Append("</th></tr></thead><tbody>");

        foreach (var f in summary.Files)
        {
            var ok   = f.Status == ExportStatus.Saved;
            var part = f.Status == ExportStatus.SavedWithProblems;
            // 0, 1 and 2 select the CSS classes s0, s1 and s2 defined in the style block. Every
            // status other than Saved or SavedWithProblems is shown as failed.
            var cls  = ok ? 0 : part ? 1 : 2;
            var s    = ok ? t.StatusSaved : part ? t.StatusPartial : t.StatusFailed;
            var path = OriginalPath(f.Item, t);
            // An empty rel suppresses the code line under the name. This is the case for items
            // with no saved file.
            var rel  = f.SavedPath is null ? "" : Path.GetRelativePath(summary.RootFolder, f.SavedPath);
            html.Append("<tr><td><span class=\"s s").Append(cls).Append("\">").Append(E(s)).Append("</span></td>")
                .Append("<td>").Append(E(f.Item.Name)).Append(rel.Length > 0 ? "<br><code>" + E(rel) + "</code>" : "").Append("</td>")
                .Append("<td>").Append(E(path)).Append("</td>")
                .Append("<td class=\"num\">").Append(E(FormatSize(f.Item.Size, culture))).Append("</td>")
                .Append("<td><code>").Append(E(f.Sha256 ?? "")).Append("</code></td>")
                .Append("<td>").Append(E(f.Problem ?? "")).Append("</td></tr>");
        }
        html.Append("</tbody></table><footer>").Append(E(t.Footer)).Append("</footer></body></html>");
        // The file is written as UTF-8 without a BOM, matching the meta charset tag.
        File.WriteAllText(htmlPath, html.ToString(), new UTF8Encoding(false));
        // The path is recorded only after the write returns, so a failed write leaves it unset.
        summary.ReportHtml = htmlPath;

        // CSV — Semikolon-Trennzeichen, mit BOM, damit Excel die Umlaute korrekt liest.
        var csv = new StringBuilder();
        // Header captions are joined without Csv quoting. Unlike the HTML table, this header
        // includes the SavedAs column.
        csv.AppendLine(string.Join(';', [t.Status, t.Name, t.OriginalPath, t.SavedAs, t.Size, t.Checksum, t.Notes]));
        foreach (var f in summary.Files)
        {
            var s = f.Status == ExportStatus.Saved ? t.StatusSaved : f.Status == ExportStatus.SavedWithProblems ? t.StatusPartial : t.StatusFailed;
            csv.AppendLine(string.Join(';', [
                Csv(s),
                Csv(f.Item.Name),
                Csv(OriginalPath(f.Item, t)),
                Csv(f.SavedPath is null ? "" : Path.GetRelativePath(summary.RootFolder, f.SavedPath)),
                f.Item.Size.ToString(CultureInfo.InvariantCulture),
                Csv(f.Sha256 ?? ""),
                Csv(f.Problem ?? ""),
            ]));
        }
        File.WriteAllText(csvPath, csv.ToString(), new UTF8Encoding(true));
        summary.ReportCsv = csvPath;
    }

    /// <summary>
    /// Deep-scan items show the scan folder caption and their first offset in hex, so offset 4096
    /// gives "0x1000". Other items show "Volume › /path", or just "/path" when the volume name is
    /// empty.
    /// </summary>
    private static string OriginalPath(RecoveredItem item, ReportTexts t)
        => item.Origin == ItemOrigin.DeepScan
            ? $"{t.DeepScanFolder} · 0x{item.FirstOffset:X}"
            : (string.IsNullOrEmpty(item.VolumeName) ? "" : item.VolumeName + " › ") + "/" + item.FullPath;

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. 1536 gives "1.5 KB", or "1,5
    /// KB" in German. Values of 100 or more drop the decimal, so 153600 gives "150 KB". Below 1024
    /// the raw count is printed, and negative values stay in bytes.
    /// </summary>
    internal static string FormatSize(long bytes, CultureInfo c)
    {
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : v.ToString(v >= 100 ? "0" : "0.0", c) + " " + u[i];
    }

    private static string E(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// A field is quoted only when it contains a semicolon, a double quote or a line feed, and
    /// inner quotes are doubled. For example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s)
        => s.Contains(';') || s.Contains('"') || s.Contains('\n') ? '"' + s.Replace("\"", "\"\"") + '"' : s;
}
