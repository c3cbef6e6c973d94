/*
 * Builds the support report from the record's fields in two forms: plain text from ToText and an
 * HTML page from ToHtml. Both write needs-attention items, applied changes, history and undo
 * instructions in that order, with timestamps formatted under the invariant culture. The text form
 * runs PrivacyRedactor once over the finished output. The HTML form scrubs and then encodes each
 * field on its own. Only the text form reports unreadable backups.
 */
using System.Globalization;
using System.Net;
using System.Text;
using GarteVia.Core.Cli;

namespace GarteVia.Core.Engine;

/// <summary>Support report: what is changed and what went wrong, in plain words.</summary>
public sealed record ChangeReport(
    DateTimeOffset Generated,
    string AppVersion,
    IReadOnlyList<ReportChange> Applied,
    IReadOnlyList<ReportHistoryItem> History,
    IReadOnlyList<string> NeedsAttention,
    int UnreadableBackups)
{
    /// <summary>Plain text for pasting into a ticket.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"{ProductInfo.Name} – change report");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Version {AppVersion}, generated {Generated:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine();

        // Section always writes the heading, so an empty list still shows "Needs attention:"
        // followed by "None.".
        Section(sb, "Needs attention", NeedsAttention.Select(n => "  ! " + n));

        // The embedded \n splits each change into a header line followed by two indented lines for
        // the setting and its values.
        Section(sb, "Currently applied changes",
            Applied.Select(c => string.Create(CultureInfo.InvariantCulture,
                $"  {c.When:yyyy-MM-dd HH:mm}  {c.Tweak}\n      {c.Setting}\n      original: {c.Original}   set to: {c.New}   now: {c.Now}")));

        Section(sb, "History", History.Select(h => string.Create(CultureInfo.InvariantCulture,
            $"  {h.When:yyyy-MM-dd HH:mm}  {h.What} – {h.Result}")));

        // A zero count leaves this note out entirely.
        if (UnreadableBackups > 0)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"{UnreadableBackups} backup file(s) couldn't be read. They were kept, not deleted.");
            sb.AppendLine();
        }

        sb.AppendLine("To undo everything: open Combo's Tweaks › Backups & Fixes › Undo everything,");
        sb.AppendLine("or run as administrator:  GarteVia.exe --revert-all --yes");
        // Scrubbing the whole built string means the fixed headings and instructions pass through
        // the redactor too.
        return PrivacyRedactor.Scrub(sb.ToString());
    }

    /// <summary>A small HTML version, for the browser.</summary>
    public string ToHtml()
    {
        // Scrubbing comes before encoding, so the redactor sees the raw text and not HTML
        // entities.
        static string E(string s) => WebUtility.HtmlEncode(PrivacyRedactor.Scrub(s));
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Combo's Tweaks – change report</title>")
          .Append("<style>body{font-family:Segoe UI,system-ui,sans-serif;margin:2rem;color:#1b1b1f;background:#fafafa}h1{color:#7c3aed}")
          .Append("table{border-collapse:collapse;width:100%;margin-bottom:1.5rem}th,td{border:1px solid #ddd;padding:.4rem .6rem;text-align:left;vertical-align:top}")
          .Append("th{background:#f0ebff}.warn{color:#b45309;font-weight:600}.muted{color:#666}</style></head><body>");
        sb.Append(CultureInfo.InvariantCulture, $"<h1>Combo's Tweaks – change report</h1><p class=\"muted\">Version {E(AppVersion)}, generated {Generated:yyyy-MM-dd HH:mm} UTC</p>");

        // Unlike the text form, an empty needs-attention list leaves the section out.
        if (NeedsAttention.Count > 0)
        {
            sb.Append("<h2>Needs attention</h2><ul>");
            foreach (var n in NeedsAttention) sb.Append("<li class=\"warn\">").Append(E(n)).Append("</li>");
            sb.Append("</ul>");
        }

        sb.Append("<h2>Currently applied changes</h2>");
        if (Applied.Count == 0) sb.Append("<p>None.</p>");
        else
        {
            sb.Append("<table><tr><th>When (UTC)</th><th>Tweak</th><th>Setting</th><th>Original</th><th>Set to</th><th>Now</th></tr>");
            foreach (var c in Applied)
                sb.Append(CultureInfo.InvariantCulture, $"<tr><td>{c.When:yyyy-MM-dd HH:mm}</td><td>{E(c.Tweak)}</td><td>{E(c.Setting)}</td><td>{E(c.Original)}</td><td>{E(c.New)}</td><td>{E(c.Now)}</td></tr>");
            sb.Append("</table>");
        }

        // The history table is always written, so an empty history still shows its header row.
        sb.Append("<h2>History</h2><table><tr><th>When (UTC)</th><th>What</th><th>Result</th></tr>");
        foreach (var h in History)
            sb.Append(CultureInfo.InvariantCulture, $"<tr><td>{h.When:yyyy-MM-dd HH:mm}</td><td>{E(h.What)}</td><td>{E(h.Result)}</td></tr>");
        // The ampersand is written pre-encoded because this fixed markup does not pass through E.
        sb.Append("</table><p class=\"muted\">To undo everything: Backups &amp; Fixes › Undo everything, or run <code>GarteVia.exe --revert-all --yes</code> as administrator.</p></body></html>");
        return sb.ToString();
    }

    private static void Section(StringBuilder sb, string title, IEnumerable<string> lines)
    {
        // Materialising the list lets the count be checked and the lazy query be enumerated only
        // once.
        var list = lines.ToList();
        sb.AppendLine(title + ":");
        // With two entries this writes both lines joined by a newline, then AppendLine ends the
        // block and the next call adds a blank line.
        sb.AppendLine(list.Count == 0 ? "  None." : string.Join(Environment.NewLine, list));
        sb.AppendLine();
    }
}
