using System.Globalization;
using System.Text;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Cli;

/// <summary>
/// The markdown list of every tweak (a CLI command prints it), generated from the tweaks in
/// code so it cannot drift from them.
/// </summary>
public static class TweakDocs
{
    /// <summary>Every tweak, in the order and grouping the UI uses. Never edit the output file by hand.</summary>
    public static string Markdown(IReadOnlyList<ITweak> tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        StringBuilder sb = new();

        sb.AppendLine("# Combo's Tweaks: every tweak");
        sb.AppendLine();
        sb.AppendLine("Generated from the code by `GarteVia.exe --list-tweaks --format md`. Do not edit by hand.");
        sb.AppendLine();
        sb.AppendLine("Plan: the plan applying the tweak needs, **Free**, **Plus** or **Premium** (one-time prices and what each includes: [PRICING.md](PRICING.md)). Undo never needs a plan.");
        sb.AppendLine();
        sb.AppendLine("Risk is shown as desktop / laptop where they differ (an unknown PC type counts as a laptop). Nothing is on by default, and every tweak can be undone.");
        sb.AppendLine();
        sb.AppendLine("Risk levels: **Safe**, **Moderate** (asks first), **High** (red warning, restore point required) and **Extreme** (hidden until Settings › Show extreme tweaks is on; you type I UNDERSTAND to apply each one; restore point required; never in a profile).");
        sb.AppendLine();
        sb.AppendLine("Confidence: **Documented** (Microsoft or the hardware maker documents it), **Community** (a community finding we checked: Windows or the driver reads the setting, or its effect was measured) or **Not measured yet** (the setting is real, its effect hasn't been measured yet). Sources for every tweak: [TWEAK-SOURCES.md](TWEAK-SOURCES.md).");
        sb.AppendLine();
        sb.AppendLine("Impact: **Noticeable**, **Small** or **Situational** for FPS. A tweak that isn't about FPS shows what it's for instead (**Less tracking**, **Cleaner Windows**, **Fewer background apps**, **More disk space**, **Keeps your settings**, **Sleep & wake control**, **Security** or **Fixes device drop-outs**). **No measured gain**: the Experimental tweaks (Advanced › Experimental, hidden until Settings › Show experimental tweaks is on, never in a profile, not counted in the plans) and the retired ones (1.0.2: they can't be turned on any more; one that's on can still be undone).");

        // Grouped exactly like the app: Advanced and Lab tweaks group under the tab name.
        foreach (IGrouping<string, ITweak> group in tweaks
                     .GroupBy(t => t.Tab == TweakTab.None
                         ? TweakText.Display(t.Category)
                         : TweakTabs.Where(t.Tab))
                     .OrderBy(g => Order(g.First())))
        {
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"## {group.Key}");
            sb.AppendLine();
            sb.AppendLine("| Tweak | ID | Plan | Risk | Impact | Confidence | Restart | Labels | What can happen | What it changes | Honest note |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");

            foreach (ITweak t in group)
            {
                // Shown per machine exactly like the card's pill: "Safe / Moderate" where a
                // Laptop-only override raises it, one label where both columns agree.
                string risk = t is DeclarativeTweak { LaptopRisk: { } lr } && lr != t.Risk
                    ? TweakText.Display(t.Risk) + " / " + TweakText.Display(lr)
                    : TweakText.Display(t.Risk);
                string restart = t.Restart switch
                {
                    RestartKind.SignOut => "Sign out",
                    RestartKind.Restart => "Yes",
                    _ => "No",
                };
                string warnings = string.Join(
                    "<br>",
                    TweakText.Chips(t.Warnings).Concat(t.IsNew ? ["New"] : []).Concat(
                        RetiredTweaks.IsExperimental(t) ? ["Experimental"] : []).Concat(
                        RetiredTweaks.IsRetired(t) ? ["Retired (1.0.2)"] : []));
                string happen = string.Join("<br>", t.WhatCanHappen);

                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"| {Cell(t.Name)} | `{t.Id.Value}` | {TweakTiers.Display(t.Tier)} | {risk} | {TweakText.ImpactLabel(t)} | {t.Source?.Confidence switch { { } c => TweakText.Display(c), _ => "–" }} | {restart} | {Cell(warnings.Length == 0 ? "–" : warnings)} | {Cell(happen)} | {Cell(t.Details.WhatItChanges)} | {Cell(t.Details.HonestyNote ?? "–")} |");
            }
        }

        // The tool pages have no tweak cards, so they get their own table.
        sb.AppendLine();
        sb.AppendLine("## Tools that aren't tweaks");
        sb.AppendLine();
        sb.AppendLine("These change no setting on the PC, so there is nothing to back up or undo.");
        sb.AppendLine();
        sb.AppendLine("| Tool | Where | Risk | Impact | What it does | How it ends |");
        sb.AppendLine("|---|---|---|---|---|---|");
        foreach (ToolInfo t in ToolCatalog.Items)
        {
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {Cell(t.Name)} | {Cell(t.Where)} | {TweakText.Display(t.Risk)} | {Cell(t.Impact)} | {Cell(t.WhatItDoes)} | {Cell(t.HowItEnds)} |");
        }

        return sb.ToString();
    }

    private static int Order(ITweak t) => t.Tab == TweakTab.None ? 1000 + (int)t.Category : (int)t.Tab;

    /// <summary>Keeps a table cell on one line and one column; a pipe would split the row.</summary>
    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);
}
