using System.Globalization;
using System.Text;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// The customer-facing plan comparison, generated from the code and the price file so it can't
/// drift.
/// </summary>
public static class PricingDoc
{
    public static string Markdown(IReadOnlyList<ITweak> tweaks, Pricing pricing)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(pricing);

        var b = new StringBuilder();
        b.AppendLine("# Combo's Tweaks: plans and prices");
        b.AppendLine();
        b.AppendLine("Generated from the code (`src/GarteVia.Core/Licensing/Plans.cs` and " +
                     "`pricing.json`) by a test. Do not edit by hand: change the plan table or " +
                     "the price file, then run the Core tests with `CT_UPDATE_GOLDEN=1`.");
        b.AppendLine();
        b.AppendLine(CultureInfo.InvariantCulture,
            $"{pricing.Purchase}. Prices in {pricing.CurrencyWithTax}. No subscription. " +
            $"A Plus owner moves to Premium for the difference ({pricing.Format(pricing.UpgradePrice(TweakTier.Plus, TweakTier.Premium))}).");
        b.AppendLine();

        var counted = PlanComparison.Counted(tweaks);
        b.AppendLine("| Plan | Price | Tweaks |");
        b.AppendLine("|---|---|---|");
        foreach (var tier in Enum.GetValues<TweakTier>())
            b.AppendLine(CultureInfo.InvariantCulture,
                $"| {TweakTiers.Display(tier)} | {pricing.Format(pricing.Price(tier))} | " +
                $"{counted.Count(t => t.Tier <= tier)} of {counted.Count} |");
        b.AppendLine();
        b.AppendLine("Tweaks counted without the Fixes and Settings › Start with Windows, " +
                     "which are free in every plan.");
        b.AppendLine();
        b.AppendLine("**Results vary. No guaranteed FPS or ping gains.**");
        b.AppendLine();
        b.AppendLine("Free in every plan, even if a licence stops working: Undo and Undo " +
                     "everything, backups and restore points, every Fix, Smart System " +
                     "Detection, the read-only tests, Resources, the BIOS guide, Support and " +
                     "Settings. A tweak you applied stays applied until you undo it. The one " +
                     "exception is a key with an end date (a giveaway or reward): when it " +
                     "ends, you can buy the plan to keep its tweaks, or they're undone.");
        b.AppendLine();
        b.AppendLine("A licence is for one person, on their own PCs, for the life of the " +
                     "major version you buy (every update of it). 14-day money-back " +
                     "guarantee, on top of your rights under the Australian Consumer Law. " +
                     "Full terms: EULA.txt.");
        b.AppendLine();

        // Exact, line-matchable rules for anyone reading the repo.
        b.AppendLine("## Rules");
        b.AppendLine();
        b.AppendLine("- Every tweak, tool and one-off action has exactly one plan in the table; " +
                     "a test fails if a shipped tweak has none.");
        b.AppendLine("- Not listed by name in the owner's plan list: Plus, or Premium for High " +
                     "and Extreme risk tweaks.");
        b.AppendLine("- Undo, Undo everything, crash recovery and `--revert-all` never need a " +
                     "plan. Turning a startup app back on and ending Game Boost never do either.");
        b.AppendLine("- If a licence becomes invalid, the PC goes back to Free: tweaks stay " +
                     "applied until you undo them, and nothing is reverted automatically.");
        b.AppendLine("- Locked cards still show their title, risk and \"What can happen\" in " +
                     "their details. The engine refuses what the plan doesn't include, " +
                     "whatever the screen shows.");
        b.AppendLine(CultureInfo.InvariantCulture,
            $"- The Buy buttons open the checkout links in pricing.json (`buyLinks`)" +
            $"{(pricing.BuyUrlIsPlaceholder ? ", placeholders until payments are set up (docs/RELEASING.md)" : string.Empty)}: " +
            $"Plus and Premium at full price, and for a Plus owner the upgrade to Premium for the " +
            $"difference ({pricing.Format(pricing.UpgradePrice(TweakTier.Plus, TweakTier.Premium))}). Nothing is bought inside the app.");
        b.AppendLine("- A developer build (no trusted public key) is fully unlocked; Settings › " +
                     "Developer › Preview as shows each plan.");
        foreach (var tier in Enum.GetValues<TweakTier>())
        {
            b.AppendLine();
            b.AppendLine(CultureInfo.InvariantCulture,
                $"## {TweakTiers.Display(tier)} ({pricing.Format(pricing.Price(tier))})");
            b.AppendLine();
            foreach (var line in Plans.Includes(tier))
                b.AppendLine(CultureInfo.InvariantCulture, $"- {line}");
        }

        b.AppendLine();
        b.AppendLine("## Tools and pages");
        b.AppendLine();
        b.AppendLine("| Tool or page | Where | Plan |");
        b.AppendLine("|---|---|---|");
        foreach (var f in Plans.Features)
            b.AppendLine(CultureInfo.InvariantCulture,
                $"| {Cell(f.Name)} | {Cell(f.Where)} | {TweakTiers.Display(f.Tier)} |");

        b.AppendLine();
        b.AppendLine("## One-off actions (System Cleaner, repairs, TRIM, Uninstall)");
        b.AppendLine();
        b.AppendLine("| Action | Plan |");
        b.AppendLine("|---|---|");
        foreach (var (action, tier) in Plans.Actions.OrderBy(a => a.Value).ThenBy(a => a.Key, StringComparer.Ordinal))
            b.AppendLine(CultureInfo.InvariantCulture, $"| `{action}` | {TweakTiers.Display(tier)} |");

        b.AppendLine();
        b.AppendLine("## Profiles");
        b.AppendLine();
        b.AppendLine(CultureInfo.InvariantCulture,
            $"Quick Optimise is free and uses only the tweaks your plan includes. The other built-in profiles and your saved profiles need {TweakTiers.Display(Plans.TierOf(PlanFeature.Profiles))}; " +
            $"Timer Resolution mode and Set timer resolution need {TweakTiers.Display(Plans.TierOf(PlanFeature.TimerTools))}. Each tweak in a profile still needs its own plan.");

        foreach (var tier in Enum.GetValues<TweakTier>())
        {
            var here = tweaks.Where(t => t.Tier == tier && !RetiredTweaks.IsRetired(t))
                .OrderBy(t => t.Tab == TweakTab.None ? TweakText.Display(t.Category) : TweakTabs.Where(t.Tab), StringComparer.Ordinal)
                .ThenBy(t => t.Name, StringComparer.Ordinal)
                .ToList();
            b.AppendLine();
            b.AppendLine(CultureInfo.InvariantCulture,
                $"## {TweakTiers.Display(tier)} tweaks ({here.Count})");
            b.AppendLine();
            b.AppendLine("| Tweak | ID | Where | Risk |");
            b.AppendLine("|---|---|---|---|");
            foreach (var t in here)
            {
                var where = t.Tab == TweakTab.None ? TweakText.Display(t.Category) : TweakTabs.Where(t.Tab);
                var note = t is Tweaks.Catalog.ServicesPresetTweak ? " (Custom picks: Premium)"
                    : t is Startup.StartupAppsTweak ? " (turning an app back on: Free)"
                    : RetiredTweaks.IsExperimental(t) ? " (Experimental: no measured gain, not counted)"
                    : string.Empty;
                b.AppendLine(CultureInfo.InvariantCulture,
                    $"| {Cell(t.Name + note)} | `{t.Id.Value}` | {Cell(where)} | {TweakText.Display(t.Risk)} |");
            }
        }

        var retired = tweaks.Where(RetiredTweaks.IsRetired)
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
        if (retired.Count > 0)
        {
            b.AppendLine();
            b.AppendLine(CultureInfo.InvariantCulture, $"## Retired tweaks ({retired.Count})");
            b.AppendLine();
            b.AppendLine("High risk, and no measured gain: they can't be turned on any more. One " +
                         "that's on stays on, and Undo, Undo everything and `--revert-all` still put it back, " +
                         "whatever your plan.");
            b.AppendLine();
            b.AppendLine("| Tweak | ID | Where | Risk |");
            b.AppendLine("|---|---|---|---|");
            foreach (var t in retired)
                b.AppendLine(CultureInfo.InvariantCulture,
                    $"| {Cell(t.Name)} | `{t.Id.Value}` | {Cell(TweakTabs.Where(t.Tab))} | {TweakText.Display(t.Risk)} |");
        }

        return b.ToString();
    }

    /// A table cell: no raw pipe characters or line breaks inside one.
    private static string Cell(string text) =>
        text.Replace("|", "\\|", StringComparison.Ordinal).ReplaceLineEndings(" ");
}
