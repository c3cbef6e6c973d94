/*
 * Removes the picked Windows app packages for the current user and records each success in
 * RemovedAppsStore so they can be reinstalled later. PlanAsync lists the picked apps and blocks
 * when none are picked. ExecuteAsync then walks them in order, skips packages that fail the
 * removability checks or that Windows refuses, and builds a localized summary.
 */
using GarteVia.Core.Actions;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Debloat;

public sealed class RemoveAppsAction(
    IAppPackages packages,
    IReadOnlyList<(BuiltInApp App, InstalledPackage Package)> picked,
    RemovedAppsStore removed,
    TimeProvider time) : IOneShotAction
{
    public string Id => "action.remove-apps";
    /// <summary>
    /// A single pick uses the app's own name; any other count, including zero, uses the
    /// plural-aware count form.
    /// </summary>
    public string Name => picked.Count == 1
        ? Loc.T($"Remove {Loc.T(picked[0].App.DisplayName)}")
        : Loc.T(picked.Count, $"Remove {picked.Count} Windows app", $"Remove {picked.Count} Windows apps");
    public string Description => Loc.T(
        "Removes the apps for your Windows account only. You can reinstall each one from the Microsoft Store (Debloat › Uninstall lists them).");
    public Risk Risk => Risk.Moderate;
    public bool PerUser => true;

    public Applicability IsApplicable(SystemInfo system) => Applicability.Yes;

    public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new ActionPlan(
            Id, Name,
            Bytes: null,
            Count: picked.Count,
            Locations: picked.Select(p => Loc.T($"{Loc.T(p.App.DisplayName)} ({p.Package.Name})")).ToList(),
            Blocker: picked.Count == 0 ? Loc.T("No apps are ticked.") : null));

    public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken)
    {
        var done = new List<RemovedApp>();
        var refused = new List<string>();

        foreach (var (app, package) in picked)
        {
            // Cancelling stops before the next package, and records removed so far are saved
            // before the exception skips the store update below.
            if (cancellationToken.IsCancellationRequested && done.Count > 0)
                removed.Add(done);
            cancellationToken.ThrowIfCancellationRequested();

            // Packages absent from BuiltInApps, or flagged non-removable, framework or system, are
            // refused without calling the removal API.
            if (BuiltInApps.Find(package.Name) is null || package.NonRemovable || package.IsFramework || package.IsSystem)
            {
                refused.Add(app.DisplayName);
                continue;
            }

            // A false return counts as refused; only successes are recorded, stamped with the time
            // provider's current UTC time.
            if (packages.RemoveForCurrentUser(package.PackageFullName))
                done.Add(new RemovedApp(app.PackageName, app.DisplayName, package.PackageFamilyName,
                    app.ProductId, time.GetUtcNow()));
            else
                refused.Add(app.DisplayName);
        }

        // Written once after the loop, so a single store update covers the whole batch.
        if (done.Count > 0)
            removed.Add(done);

        var message = done.Count switch
        {
            0 => Loc.T("No apps were removed."),
            1 => Loc.T($"Removed {Loc.T(done[0].DisplayName)}."),
            _ => Loc.T(done.Count, $"Removed {done.Count} app.", $"Removed {done.Count} apps."),
        };
        if (refused.Count > 0)
            message += " " + Loc.T($"Windows didn't let these be removed: {string.Join(", ", refused.Select(f => Loc.T(f)))}.");

        // Success means nothing was refused, so an empty pick succeeds, while two removed and one
        // refused reports failure.
        return Task.FromResult(new ActionOutcome(refused.Count == 0, message));
    }
}
