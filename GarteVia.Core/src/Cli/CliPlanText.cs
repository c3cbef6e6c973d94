using System.Globalization;
using System.Text;
using GarteVia.Core.Engine;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// Renders a plan and its outcomes the way the app shows them, but plain.
///
/// A tweak ships as a name, an honest risk, a separate impact label and a short list of
/// concrete effects, and that is what is rendered here: the name, [risk], the impact
/// label, the target with From -> To, then the side effects.
///
/// Pure text, so that tests can check the exact lines and the DRY RUN marker without
/// touching the console, and so that scripts can tell a dry run from a real one.
/// </summary>
public static class CliPlanText
{
    /// <summary>The line every dry run ends with, exactly, so it can be parsed.</summary>
    public const string DryRunMarker = "DRY RUN: no changes were made.";

    public static string Render(ChangePlan plan, SystemModel.SystemInfo system, bool dryRun, ResolvedProfile? profile = null, bool ignoreOsGate = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(system);

        var sb = new StringBuilder();
        string title = plan.Kind == PlanKind.Revert ? "UNDO EVERYTHING" : "PLAN";
        // In a dry run the title is replaced by DRY RUN. " (undo everything)" is appended for
        // reverts so the plan kind stays visible.
        sb.AppendLine(CultureInfo.InvariantCulture, $"{ProductInfo.Name} {ProductInfo.Version} - {(dryRun ? "DRY RUN" : title)}{(dryRun && plan.Kind == PlanKind.Revert ? " (undo everything)" : string.Empty)}");
        // The dedicated card, not the first GPU: naming the iGPU here would describe a
        // different GPU to the one being tweaked below.
        SystemModel.GpuInfo? gpu = system.Gpus.FirstOrDefault(g => g.IsPhysical && g.IsDiscrete) ?? system.Gpus.FirstOrDefault(g => g.IsPhysical);
        string pcLine = system.Os.FriendlyName + " - " + (system.IsLaptopLike ? "Laptop" : "Desktop") + (gpu is null ? string.Empty : " - " + gpu.Name);
        sb.AppendLine(profile is null ? pcLine : "Profile: " + profile.Profile.Name + "   " + pcLine);
        QuickOptimisePlan? quick = profile?.Quick;
        if (quick is not null)
            AppendPicks(sb, quick);

        if (plan.Blocker is not null)
            sb.AppendLine("Blocked: " + plan.Blocker);
        foreach (string note in plan.Notes ?? Array.Empty<string>())
            sb.AppendLine("Note: " + note);

        foreach (PlannedTweak t in plan.Tweaks)
        {
            // Side effects of kind None are dropped. If nothing else remains, "none known" is
            // printed instead of an empty list.
            string effects = t.SideEffects.Count == 0 || t.SideEffects.All(s => s.Kind == SideEffectKind.None)
                ? "none known"
                : string.Join("; ", t.SideEffects.Where(s => s.Kind != SideEffectKind.None).Select(s => s.Text));
            sb.AppendLine(CultureInfo.InvariantCulture, $" [{t.EffectiveRisk}] {t.Id.Value}  {t.Name}   Impact: {t.Label}   Side effects: {effects}");
            foreach (PlannedChange change in t.Changes)
            {
                // The human description is preferred over the raw target whenever it has any
                // non-whitespace text.
                string target = string.IsNullOrWhiteSpace(change.Description) ? change.Target : change.Description;
                sb.AppendLine(CultureInfo.InvariantCulture, $"    {target}   {change.From} -> {change.To}");
            }
        }

        // An empty plan still gets a line, so the output is never just the header.
        if (plan.Tweaks.Count == 0)
            sb.AppendLine(plan.Kind == PlanKind.Revert ? " Nothing to undo." : " Nothing to change.");

        if (profile is not null && profile.OptIns is { Count: > 0 })
            sb.AppendLine("Opt-in (not selected): " + string.Join(", ", profile.OptIns.Select(t => t.Id.Value)));

        // Windows 10/11 only is the rule, so the relaxed gate has to be shown wherever the
        // plan is: a --dry-run without the flag would otherwise say Supported and then
        // refuse, underselling what `--ignore-os-gate` actually changes.
        string? notSupported = plan.Kind == PlanKind.Apply ? system.GlobalBlocker(ignoreOsGate) : null;
        // Only apply plans are checked against the global gate. When it blocks, the Skipped line
        // is not printed at all.
        if (notSupported is not null)
            sb.AppendLine("Not supported: " + notSupported);
        else if (plan.Skipped.Count > 0)
            sb.AppendLine("Skipped: " + string.Join("; ", plan.Skipped.Select(s => $"{s.Id} ({s.Text})")));
        // Drift is listed for every plan kind, because a revert leaves these values alone unless
        // --restore-changed is given.
        if (plan.Drift.Count > 0)
            sb.AppendLine("Changed since we set them (kept unless --restore-changed): " + string.Join("; ", plan.Drift.Select(d => $"{d.TweakId}: {d.Description}")));

        if (plan.Kind == PlanKind.Apply)
        {
            // The network-interruption answer comes from the tweaks' own NetworkDrop side effects,
            // not from a plan-level flag.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Needs: restart: {(plan.NeedsRestart ? "yes" : "no")}; network interruption: {(plan.Tweaks.Any(t => t.SideEffects.Any(s => s.Kind == SideEffectKind.NetworkDrop)) ? "yes" : "no")}; high-risk: {(plan.HasHighRisk ? "yes" : "no")}");
        }

        // The marker is appended last, so in a dry run it is always the final line.
        if (dryRun)
            sb.AppendLine(DryRunMarker);

        return sb.ToString();
    }

    public static string Outcomes(EngineRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var sb = new StringBuilder();
        foreach (TweakOutcome o in result.Outcomes)
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $" [{Label(o.Kind)}] {o.Id}  {o.Name}{(o.Detail is null ? string.Empty : " - " + o.Detail)}"));
        foreach (string w in result.Warnings)
            sb.AppendLine("Note: " + w);
        // 3010 is the Windows code for success that needs a restart, and scripts may key on it.
        if (result.RestartNeeded)
            sb.AppendLine("Restart Windows to finish (exit code 3010).");
        return sb.ToString();
    }

    /// <summary>What was picked, and why, before the plan: the rule the user asked for,
    /// shown rather than folded into a tweak count.</summary>
    private static void AppendPicks(StringBuilder sb, QuickOptimisePlan quick)
    {
        sb.AppendLine("Your PC: " + string.Join(" - ", quick.Pc.Select(f => f.Value)));
        foreach (string note in quick.Notes)
            sb.AppendLine("Note: " + note);
        sb.AppendLine("Picked for this PC:");
        foreach (QuickPick pick in quick.Picks)
        {
            // NeedsPlan takes precedence over AlreadyOn, and AlreadyOn over the pick kind. The
            // reason text below follows the same precedence, so state and why never disagree.
            string state = pick.NeedsPlan is { } tier
                ? TweakTiers.Display(tier)
                : pick.AlreadyOn
                    ? "set"
                    : pick.Kind switch
                    {
                        QuickPickKind.Steps => "steps",
                        QuickPickKind.Settings => "in Windows",
                        _ => pick.OnByDefault ? "on" : "off"
                    };

            // A count is shown only for picks covering several items with a positive count.
            string count = pick.Several && pick.Count > 0 ? " (" + pick.CountText + ")" : string.Empty;
            string why = pick.NeedsPlan is { } needed
                ? "needs " + TweakTiers.Display(needed)
                : pick.AlreadyOn
                    ? "already set"
                    : pick.Reason;
            // State is left-aligned to 7 characters so that names line up: "on" prints as "on"
            // plus five spaces.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  {state,-7} {pick.Name}{count}: {why}"));
        }
    }

    /// <summary>
    /// Unmapped outcome kinds fall back to the lowercase enum name, so a new kind still prints
    /// something readable.
    /// </summary>
    private static string Label(OutcomeKind kind) => kind switch
    {
        OutcomeKind.Applied => "done",
        OutcomeKind.AlreadyInState => "already set",
        OutcomeKind.Reverted => "undone",
        OutcomeKind.KeptNewerValue => "kept your newer value",
        OutcomeKind.RolledBack => "failed, put back",
        OutcomeKind.Recovered => "recovered",
        _ => kind.ToString().ToLowerInvariant()
    };
}
