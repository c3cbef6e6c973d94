using System.Globalization;
using System.Text;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Cli;

/// <summary>
/// The sources document: for every real tweak, where the facts come from (<c>TweakSource</c>),
/// its confidence label and whether Undo restores the exact Windows value. Generated from the
/// code the same way the tweak list is, so it cannot claim a source that isn't there.
/// </summary>
public static class TweakSourcesDoc
{
    public static string Markdown(IReadOnlyList<ITweak> tweaks, IReadOnlyList<SkippedTweak> skipped)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(skipped);

        StringBuilder sb = new();
        sb.AppendLine("# Combo's Tweaks: where every tweak comes from");
        sb.AppendLine();
        sb.AppendLine("Generated from the code (`TweakSource` on each tweak, `SkippedTweaks` for the rest). Do not edit by hand: regenerate with `CT_UPDATE_GOLDEN=1 dotnet test`.");
        sb.AppendLine();

        sb.AppendLine("Every card shows one of three labels:");
        sb.AppendLine();
        foreach (Confidence level in Enum.GetValues<Confidence>())
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"- **{TweakText.Display(level)}**: {TweakText.Explain(level)}");
        }

        sb.AppendLine();
        sb.AppendLine(
            "Undo always puts back exactly what was there before (the value, its type, or \"not set\"), as recorded in the backup the moment before the change. The \"How Undo restores it\" column says what that means for each tweak.");

        foreach (IGrouping<string, ITweak> group in tweaks
                     .GroupBy(t => t.Tab == TweakTab.None
                         ? TweakText.Display(t.Category)
                         : TweakTabs.Where(t.Tab))
                     .OrderBy(g => Order(g.First())))
        {
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"## {group.Key}");
            sb.AppendLine();
            sb.AppendLine("| Tweak | ID | Confidence | What it changes | Windows default | How Undo restores it | Windows | Sources |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|");

            foreach (ITweak t in group)
            {
                TweakSource? source = t.Source;
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"| {Cell(t.Name)} | `{t.Id.Value}` | {(source is null ? "–" : TweakText.Display(source.Confidence))} | {Cell(t.Details.WhatItChanges)} | {Cell(source?.WindowsDefault ?? "–")} | {Cell(t.Details.HowToUndo)} | {Cell(source?.AppliesTo ?? "–")} | {Links(source?.Urls ?? [])} |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Skipped: researched, not built");
        sb.AppendLine();
        if (skipped.Count == 0)
        {
            sb.AppendLine("Nothing yet.");
            return sb.ToString();
        }

        sb.AppendLine("| Tweak | Where it would go | Why we didn't build it | Sources checked |");
        sb.AppendLine("|---|---|---|---|");
        foreach (SkippedTweak s in skipped)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"| {Cell(s.Name)} | {Cell(s.Where)} | {Cell(s.Reason)} | {Links(s.Urls)} |");
        }

        return sb.ToString();
    }

    private static int Order(ITweak t) => t.Tab == TweakTab.None ? 1000 + (int)t.Category : (int)t.Tab;

    private static string Links(IReadOnlyList<string> urls) => urls.Count == 0
        ? "–"
        : string.Join("<br>", urls.Select(u => "<" + u + ">"));

    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);
}
