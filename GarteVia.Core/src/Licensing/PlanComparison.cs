using GarteVia.Core.Ai;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using System.Globalization;
using System.Text;

namespace GarteVia.Core.Licensing;

/// <summary>The plan comparison screen and its markdown twin, from the code.</summary>
public static class PlanComparison
{
    /// <summary>The three plans, cheapest first: the columns of the comparison.</summary>
    public static IReadOnlyList<TweakTier> Tiers { get; } =
        [TweakTier.Free, TweakTier.Plus, TweakTier.Premium];

    /// <summary>The tweaks a plan is counted on: every tweak except the Fixes and Start
    /// with Windows (free in every plan) and except the Experimental and retired tweaks
    /// (no measured gain, so a paid plan's count does not rest on them).</summary>
    public static IReadOnlyList<ITweak> Counted(IEnumerable<ITweak> tweaks) =>
    [
        .. tweaks.Where(t => !t.Id.Value.StartsWith("fix.", StringComparison.Ordinal)
            && t.Id != AppSettingsTweaks.StartWithWindows.Id
            && !RetiredTweaks.IsExperimental(t) && !RetiredTweaks.IsRetired(t)),
    ];

    /// <summary>The number of tweaks a plan includes.</summary>
    public static int TweakCount(IEnumerable<ITweak> tweaks, TweakTier tier) =>
        Counted(tweaks).Count(t => t.Tier <= tier);

    /// <summary>The plan table in the column's own terms: Free counts the Free tier,
    /// Plus Plus-and-under, Premium everything.</summary>
    public static IReadOnlyList<PlanSection> Sections(IReadOnlyList<ITweak> tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        return
        [
            new("Features",
            [
                new("list-checks", "Tweaks included",
                    "How many tweaks you can turn on. Every Fix and Settings › Start with Windows are free in every plan and aren't counted, and neither are the Experimental tweaks (no measured gain).",
                    [.. Tiers.Select(t => Number(TweakCount(tweaks, t)))]),
                new("bot", "Ask Combo AI",
                    "Questions a day about your PC's performance, answered with Combo's Tweaks' own tweaks. AI can be wrong.",
                    [.. Tiers.Select(t => PlanCell.Word(string.Create(
                        CultureInfo.InvariantCulture, $"{AiLimits.QuestionsPerDay(t)} a day")))]),
                new("life-buoy", "Support",
                    "Email support in every plan; Premium's emails are answered first.",
                    [.. Tiers.Select(t => PlanCell.Word(Plans.SupportLevel(t)))]),
                Feature("archive-restore", "Backups, Undo & Fixes",
                    "Backups, restore points, Undo, Undo everything and every Fix: free in every plan, even if a licence stops working.",
                    PlanFeature.Backups, PlanFeature.Fixes),
                Feature("scan-search", "Smart System Detection",
                    "Reads your PC and shows what's fine, what's worth knowing and the tweak that helps. It changes nothing.",
                    PlanFeature.SmartDetection),
                Feature("circuit-board", "BIOS guide",
                    "Step-by-step help with BIOS settings such as EXPO and XMP memory profiles.", PlanFeature.BiosGuide),
                Feature("activity", "Ping, DNS & Bufferbloat tests",
                    "Read-only network tests: ping to your router and the internet, DNS speed and bufferbloat.", PlanFeature.Tests),
                Feature("gauge", "FPS Limiter", "Frame caps for steadier frame times.", PlanFeature.FpsLimiter),
                Crosshair(),
                Feature("gamepad-2", "Game Settings", "Fortnite and CS2 settings, with the original kept to restore.", PlanFeature.GameSettings),
                Feature("layers", "Profiles",
                    "The built-in profiles and your saved ones. Quick Optimise is free and uses your plan's tweaks.", PlanFeature.Profiles),
                Feature("rocket", "Game Boost + auto-start",
                    "Closes what you don't need while you play, and can start by itself when a game starts.", PlanFeature.GameBoost),
                Feature("timer", "Timer Resolution tools",
                    "Timer Resolution mode, the timer hold and the tray hold.", PlanFeature.TimerTools),
                Feature("sliders-horizontal", "NVIDIA profiles & GPU tuning",
                    "NVIDIA profile presets and the graphics card's Premium tweaks.", PlanFeature.NvidiaProfiles),
                Feature("signal", "Network Priority",
                    "Marks your game's traffic as high priority, for routers that honour priority marks.", PlanFeature.NetworkPriority),
                Feature("ethernet-port", "Adapter Tuner",
                    "Presets and an Advanced view for your network adapter's settings.", PlanFeature.AdapterTuner),
            ]),
            new("Optimisations",
            [
                Tabs(tweaks, "monitor-cog", "Windows & general", TweakTab.GeneralCore),
                Tabs(tweaks, "zap", "Power & power plans", TweakTab.GeneralPower, TweakTab.GeneralPowerPlan),
                Tabs(tweaks, "shield", "Privacy", TweakTab.GeneralPrivacy),
                Tabs(tweaks, "lightbulb", "Quality of life", TweakTab.GeneralQualityOfLife),
                Tabs(tweaks, "app-window", "Apps", TweakTab.GeneralApps),
                Debloat(),
                Tabs(tweaks, "network", "Network tweaks", TweakTab.NetworkTweaks),
                Tabs(tweaks, "cpu", "CPU & RAM", TweakTab.HardwareCpu, TweakTab.HardwareRam),
                Tabs(tweaks, "gpu", "GPU", TweakTab.HardwareGpu, TweakTab.HardwarePotato),
                Tabs(tweaks, "hard-drive", "Storage", TweakTab.HardwareStorage),
                Tabs(tweaks, "usb", "Peripherals & USB", TweakTab.HardwarePeripherals),
            ]),
        ];
    }

    private static PlanCell Number(int n) => n <= 0 ? PlanCell.No : PlanCell.Word(n.ToString(CultureInfo.InvariantCulture));

    /// <summary>A feature is one line that switches on at its lowest plan.</summary>
    private static PlanRow Feature(string icon, string label, string tooltip, params PlanFeature[] features)
    {
        var needs = features.Max(Plans.TierOf);
        return new(icon, label, tooltip, [.. Tiers.Select(t => t >= needs ? PlanCell.Yes : PlanCell.No)]);
    }

    /// <summary>Which tweaks a tab holds, from the catalogue itself, named with the
    /// tab's own spelling.</summary>
    private static PlanRow Tabs(IReadOnlyList<ITweak> tweaks, string icon, string label, params TweakTab[] tabs)
    {
        var inRow = Counted(tweaks).Where(t => tabs.Contains(t.Tab)).ToList();
        var name = string.Join(" and ", tabs.Select(t => TweakTabs.Where(t)));
        return new(icon, label,
            string.Create(CultureInfo.InvariantCulture,
                $"How many of the {inRow.Count} tweaks on {name} each plan includes."),
            [.. Tiers.Select(tier => Number(inRow.Count(t => t.Tier <= tier)))]);
    }

    /// <summary>What each plan carries of Settings › Debloat.</summary>
    private static PlanRow Debloat()
    {
        var full = new[] { PlanFeature.SystemCleaner, PlanFeature.ServicesBasic,
            PlanFeature.Uninstall, PlanFeature.Autoruns }.Max(Plans.TierOf);
        return new("brush-cleaning", "Debloat",
            "Temp files: System Cleaner's Windows temporary files. Full: the whole System Cleaner, the Services Basic preset, Uninstall and Autoruns. Custom services: the Services Custom preset.",
            [.. Tiers.Select(tier => tier >= Plans.TierOf(PlanFeature.ServicesCustom) && tier >= full
                ? PlanCell.Word("Full + Custom services")
                : tier >= full ? PlanCell.Word("Full")
                : tier >= Plans.TierOf(PlanFeature.CleanerWindowsTemp) ? PlanCell.Word("Temp files")
                : PlanCell.No)]);
    }

    private static PlanRow Crosshair()
    {
        const string icon = "crosshair";
        const string label = "Combo Crosshair";
        var readymade = CrosshairPresets.All.Count(p => !p.NeedsPlus);
        PlanCell Cell(TweakTier tier) => tier >= Plans.TierOf(PlanFeature.CrosshairPlus) ? PlanCell.Word("Full")
            : tier >= Plans.TierOf(PlanFeature.Crosshair) ? PlanCell.Word("Designer") : PlanCell.No;
        return new(icon, label, string.Create(CultureInfo.InvariantCulture,
            $"Your own crosshair over borderless and windowed games. Designer: make, edit and save your own, a crosshair for each game and its {readymade} free ready-made crosshairs. Full: advanced layers, PNG image layers, folders, all {CrosshairPresets.All.Count} ready-made ones and When you aim."),
            [.. Tiers.Select(Cell)]);
    }

    /// <summary>One merchant-style summary line for a plan: how many tweaks the plan
    /// counts and which advanced tools it carries, written from the feature table's
    /// own numbers so the line can never disagree with the rows above it.
    /// </summary>
    public static string Summary(IReadOnlyList<ITweak> tweaks, TweakTier tier)
    {
        var count = TweakCount(tweaks, tier);
        return tier switch
        {
            TweakTier.Free => Loc.T(count, $"{count} tweak, every Fix, backups and Undo, the read-only tests and {Loc.T(AiLimits.PerDayText(1))} with Ask Combo AI: a safe start that costs nothing.", $"{count} tweaks, every Fix, backups and Undo, the read-only tests and {Loc.T(AiLimits.PerDayText(1))} with Ask Combo AI: a safe start that costs nothing."),
            TweakTier.Plus => Loc.T(count, $"{count} tweak across Windows, power, privacy, apps, network and hardware, with Profiles, the FPS Limiter, Game Settings and {Loc.T(AiLimits.PerDayText(3))} with Ask Combo AI.", $"{count} tweaks across Windows, power, privacy, apps, network and hardware, with Profiles, the FPS Limiter, Game Settings and {Loc.T(AiLimits.PerDayText(3))} with Ask Combo AI."),
            _ => Loc.T(count, $"All {count} tweak, with Game Boost, the Timer Resolution tools, NVIDIA profiles, Network Priority, the Adapter Tuner and {Loc.T(AiLimits.PerDayText(6))} with Ask Combo AI.", $"All {count} tweaks, with Game Boost, the Timer Resolution tools, NVIDIA profiles, Network Priority, the Adapter Tuner and {Loc.T(AiLimits.PerDayText(6))} with Ask Combo AI."),
        };
    }

    /// <summary>One plan's price line: “Free forever” for Free, else the purchase
    /// prices in the plan's own currency.</summary>
    public static string PriceNote(TweakTier tier, Pricing pricing)
    {
        ArgumentNullException.ThrowIfNull(pricing);
        return tier == TweakTier.Free ? Loc.T("Free forever") : pricing.Purchase;
    }

    /// <summary>The comparison as a markdown table, generated from the code like the
    /// Upgrade screen.</summary>
    public static string Markdown(IReadOnlyList<ITweak> tweaks, Pricing pricing)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(pricing);
        var sb = new StringBuilder();
        sb.AppendLine("# Combo's Tweaks: compare the plans");
        sb.AppendLine();
        sb.AppendLine("Generated from the code (" +
            "`src/GarteVia.Core/Licensing/PlanComparison.cs`: the plan table in `Plans.cs`, " +
            "the tweak catalogue, `pricing.json` and Ask Combo AI's limits) by a test, like the Upgrade screen. Do not edit by hand: run the Core tests with `CT_UPDATE_GOLDEN=1`. The same table in our style: [pricing-table.html](pricing-table.html).");
        sb.AppendLine();
        sb.AppendLine("| | Free | Plus | Premium |");
        sb.AppendLine("|---|:---:|:---:|:---:|");
        sb.AppendLine($"| **Price** | {string.Join(" | ", Tiers.Select(t =>
            "**" + pricing.Tag(pricing.Price(t)) + "**"))} |");
        sb.AppendLine($"| | {string.Join(" | ", Tiers.Select(t => PriceNote(t, pricing)))} |");
        foreach (var section in Sections(tweaks))
        {
            sb.AppendLine($"| **{section.Title}** | | | |");
            foreach (var row in section.Rows)
                sb.AppendLine($"| {Cell(row.Label)} | {string.Join(
                    " | ", row.Cells.Select(c => Cell(c.Plain)))} |");
        }
        sb.AppendLine($"| **Summary** | {string.Join(
            " | ", Tiers.Select(t => Cell(Summary(tweaks, t))))} |");
        sb.AppendLine();
        sb.AppendLine($"**{"Results vary. No guaranteed FPS or ping gains."}**");
        sb.AppendLine();
        sb.AppendLine($"{pricing.Purchase}, prices in {pricing.CurrencyWithTax}. No subscription. " +
            $"A Plus owner moves to Premium for the difference ({pricing.Format(pricing.UpgradePrice(TweakTier.Plus, TweakTier.Premium))}).");
        sb.AppendLine();
        sb.AppendLine("## What the rows mean");
        sb.AppendLine();
        foreach (var row in Sections(tweaks).SelectMany(s => s.Rows))
            sb.AppendLine($"- **{row.Label}:** {row.Tooltip}");
        return sb.ToString();
    }

    /// <summary>Keeps a markdown cell a cell by escaping its pipes.</summary>
    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal);
}
