using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The page's active plan (a cheap read, nothing needed from the snapshot)
/// and the plan ratings table (pure data, nothing needed from the machine).
/// </summary>
public sealed partial class PowerPlanInfoViewModel : ObservableObject, ILoadsWhenShown
{
    private readonly TweakEngine engine;
    private readonly ISystemSnapshot system;

    [ObservableProperty]
    public partial string ActivePlan { get; private set; }

    public PowerPlanInfoViewModel(TweakEngine engine, ISystemSnapshot system)
    {
        this.engine = engine;
        this.system = system;
        // Shown until LoadAsync finishes.
        ActivePlan = Loc.T("Reading…");
    }

    public string Processor => system.Current.Cpu.Name;

    /// <summary>
    /// Builds a fresh translated copy on every get, so a language change shows on the next read
    /// without touching the shared data.
    /// </summary>
    public IReadOnlyList<PlanRatings> Ratings =>
        // Translate the stable English data at display time.
        [.. PowerPlanTweaks.Ratings
            .Select(r => r with { Plan = Loc.T(r.Plan), Note = r.Note is null ? null : Loc.T(r.Note) })];

    // Library-owned; translated at display time like every other string here.
    public string RatingsNote => Loc.T("5 is best: more responsive, steadier FPS, less power, cooler. These are our estimates from each plan's settings, not measurements.");

    public async Task LoadAsync()
    {
        try
        {
            // Neither read may run on the UI thread; a time limit keeps a slow
            // read from wedging the whole page.
            var name = await Background.RunAsync("Reading your power plan", () =>
            {
                var active = engine.Machine.Power.GetActiveScheme();
                // Falls back to the scheme id's text when no listed scheme matches the active id,
                // so the page always shows something for an unnamed or unlisted plan.
                return engine.Machine.Power.ListSchemes().FirstOrDefault(p => p.Id == active)?.Name ?? active.ToString();
            }, Background.ReadTimeout);
            ActivePlan = name;
        }
        catch (TimeoutException)
        {
            // Only a timeout is caught here; any other failure from the read propagates to the
            // caller of LoadAsync.
            ActivePlan = Loc.T("Couldn't be read.");
        }
    }
}
