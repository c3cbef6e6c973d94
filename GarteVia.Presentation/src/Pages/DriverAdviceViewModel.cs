/*
 * Builds the driver advice page from recommendations for the current system snapshot and today's
 * local date. Each recommendation is wrapped in a row that maps its status to an icon and flags
 * and opens the maker's download page through the shell. The page itself can also open the Windows
 * Update shortcut when the resource catalog has one.
 */
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The driver page. Advice only: every card names the recommended driver and
/// opens the maker's page.
/// </summary>
public sealed partial class DriverAdviceViewModel : ObservableObject
{
    private readonly ISystemSnapshot system;
    private readonly IShellActions shell;
    /// <summary>
    /// Supplies the local date passed to DriverAdvice.For, so the advice follows the injected clock
    /// rather than the system clock directly.
    /// </summary>
    private readonly TimeProvider time;

    public DriverAdviceViewModel(ISystemSnapshot system, IShellActions shell, TimeProvider time)
    {
        this.system = system;
        this.shell = shell;
        this.time = time;
    }

    public string Title => Loc.T("Recommended driver");

    public string Description => Loc.T(
        "The best driver for games is a stable one that runs your games well, not always the newest. "
        + "If a new one gives you trouble, go back to the last one that worked. "
        + "Nothing is downloaded here: the button opens the maker's official page.");

    private IReadOnlyList<DriverAdviceRow>? _rows;

    /// <summary>
    /// Built on first read and then cached, so later changes to the snapshot or date do not rebuild
    /// the rows. HasRows reads this too and can trigger the build.
    /// </summary>
    public IReadOnlyList<DriverAdviceRow> Rows =>
        _rows ??= [.. DriverAdvice.For(system.Current, DateOnly.FromDateTime(time.GetLocalNow().DateTime))
            .Select(a => new DriverAdviceRow(a, shell))];

    public bool HasRows => Rows.Count > 0;

    public string WindowsUpdateNote => Loc.T(
        "Windows Update can offer drivers too: Advanced options › Optional updates.");

    [RelayCommand]
    private void OpenWindowsUpdate()
    {
        // Does nothing when the catalog has no shortcut with this id.
        if (ResourceCatalog.Shortcut("windowsupdate") is { } item)
        {
            shell.OpenShortcut(item);
        }
    }
}

/// <summary>One driver row of the driver page.</summary>
public sealed partial class DriverAdviceRow
{
    private readonly DriverRecommendation advice;
    private readonly IShellActions shell;

    public DriverAdviceRow(DriverRecommendation advice, IShellActions shell)
    {
        this.advice = advice;
        this.shell = shell;
    }

    public DriverRecommendation Advice => advice;

    public string Gpu => advice.Gpu;

    public string Recommended => advice.Recommended;

    public string Why => advice.Why;

    public string StatusText => advice.StatusText;

    /// <summary>
    /// Any status other than Ok or Action shows the info icon.
    /// </summary>
    public string StatusIcon => advice.Status switch
    {
        HardwareTipKind.Ok => "circle-check",
        HardwareTipKind.Action => "circle-alert",
        _ => "info",
    };

    public bool IsGood => advice.Status == HardwareTipKind.Ok;

    public bool IsAction => advice.Status == HardwareTipKind.Action;

    public string OpenText => Loc.T($"{advice.Maker} drivers");

    public string OpenToolTip => Loc.T($"Opens {Page.Host} in your browser");

    /// <summary>The maker's official driver page.</summary>
    private Uri Page => ResourceCatalog.Downloads
        .Single(d => d.Id == advice.DownloadId).Website;

    [RelayCommand]
    private void Open() => shell.OpenWebsite(Page);
}
