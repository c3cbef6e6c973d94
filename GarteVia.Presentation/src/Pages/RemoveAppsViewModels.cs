using System.Collections.ObjectModel;
using GarteVia.Core.Debloat;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>One row in the "Remove apps" list: a well-known app that is installed.</summary>
public sealed partial class AppRemoveRowViewModel : ObservableObject
{
    public AppRemoveRowViewModel(BuiltInApp app, InstalledPackage package)
    {
        App = app;
        Package = package;
        // Rows in the Sucks group start ticked and the rest start unticked. A new read
        // rebuilds every row, so ticks the user changed are not kept across a refresh.
        _isSelected = app.Group == BuiltInAppGroup.Sucks; // the safe ones start ticked
    }

    public BuiltInApp App { get; }
    public InstalledPackage Package { get; }

    /// <summary>The app's friendly name (e.g. "ESPN"), not a raw package id.</summary>
    public string Name => Loc.T(App.DisplayName);

    /// <summary>The app's own icon, already read from its package.</summary>
    public string IconPath => Package.IconSource;

    /// <summary>An extra note about the app, when it has one.</summary>
    public string? Note => App.Note is null ? null : Loc.T(App.Note);

    /// <summary>The group heading this row is listed under.</summary>
    public string GroupText => App.Group switch
    {
        BuiltInAppGroup.Sucks => Loc.T("Suggested"),
        BuiltInAppGroup.MaybeSucks => Loc.T("Optional"),
        _ => Loc.T("Keep recommended"),
    };

    [ObservableProperty] private bool _isSelected;
}

/// <summary>One row under "Removed apps you can reinstall".</summary>
public sealed partial class RemovedAppRowViewModel : ObservableObject
{
    private readonly IShellActions? _shell;

    public RemovedAppRowViewModel(RemovedApp app, IShellActions? shell)
    {
        _shell = shell;
        App = app;
    }

    public RemovedApp App { get; }

    /// <summary>The app's friendly name.</summary>
    public string Name => Loc.T(App.DisplayName);

    /// <summary>
    /// With no shell, Reinstall does nothing.
    /// </summary>
    [RelayCommand]
    private void Reinstall() => _shell?.OpenStorePage(App.StoreLink);
}

/// <summary>
/// Remove apps: the catalog of apps we already know to be safe to remove, what's installed for
/// the current account, and which of them this tool removed before.
///
/// It does not list every app on the machine — removing the wrong app is the sort of
/// thing that leaves people worse off, so the list only ever contains apps with a known role.
///
/// Removal only ever goes through the card store's action runner, and only while the plan allows it.
/// </summary>
public sealed partial class UninstallAppsViewModel : ObservableObject, ILoadsWhenShown
{
    private readonly TweakCardStore _cards;
    private readonly IAppPackages _packages;
    private readonly RemovedAppsStore _removed;
    private readonly IShellActions _shell;
    private readonly TimeProvider _time;

    public UninstallAppsViewModel(TweakCardStore cards, IAppPackages packages, RemovedAppsStore removed, IShellActions shell, TimeProvider time)
    {
        _cards = cards;
        _packages = packages;
        _removed = removed;
        _shell = shell;
        _time = time;
        Apps = [];
        Removed = [];
        Status = Loc.T("Reading your apps…");
    }

    private PlanLock? _lock;
    /// <summary>
    /// The lock is built on first use and then kept, so its Changed handler is attached only once.
    /// </summary>
    public PlanLock Lock => _lock ??= CreateLock();

    private PlanLock CreateLock()
    {
        var l = new PlanLock(_cards, PlanFeature.Uninstall, Loc.T("The list still shows what's installed, and removed apps can always be reinstalled from the Microsoft Store."));
        // The Remove button's enabled state depends on the lock, so it is re-checked whenever the
        // plan state changes.
        l.Changed += (_, _) => RemoveCommand.NotifyCanExecuteChanged();
        return l;
    }

    public string Explanation => Loc.T(
        "Removes Windows apps for your account only, and you can reinstall any of them from the Microsoft Store. Core parts like the Store, Security and Xbox are never listed.");

    public ObservableCollection<AppRemoveRowViewModel> Apps { get; }
    public ObservableCollection<RemovedAppRowViewModel> Removed { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand), nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>Whether anything has been removed this way yet.</summary>
    public bool HasRemoved => Removed.Count > 0;

    /// <summary>
    /// A load while a read is already running is skipped, so two reads never fill the same
    /// collections at once.
    /// </summary>
    public Task LoadAsync() => IsLoading ? Task.CompletedTask : ReadAsync();
    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => ReadAsync();

    private bool CanRemove() => !IsLoading && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveAsync()
    {
        // Only ticked rows are taken, as app and package pairs, so the action gets the exact
        // installed package each row was built from and not a fresh lookup.
        var selected = Apps.Where(a => a.IsSelected).Select(a => (a.App, a.Package)).ToList();
        if (selected.Count == 0)
        {
            Status = Loc.T("Tick the apps you want to remove.");
            return;
        }

        var result = await _cards.RunActionsAsync(
            [new RemoveAppsAction(_packages, selected, _removed, _time)],
            selected.Count == 1 ? Loc.T($"Removing {Loc.T(selected[0].App.DisplayName)}") : Loc.T("Removing Windows apps"));
        // The list is read again whether or not the run succeeded, so rows for removed apps drop
        // out and the removed list picks up new entries.
        await ReadAsync();
        // A null result means the runner gave no outcomes; the status keeps what the reread set.
        if (result is not null)
        {
            Status = string.Join(" ", result.Outcomes.Select(o => o.Detail));
        }
    }

    private async Task ReadAsync()
    {
        IsLoading = true;
        try
        {
            // The package listing and the store calls run on a background task under the read
            // timeout, so a slow listing cannot block the page; the timeout shows as a status line
            // instead.
            var (apps, removed) = await Background.RunAsync("Reading your apps", () =>
            {
                var installed = _packages.ListForCurrentUser();

                // A package with the same name that is installed again overrides "was removed".
                _removed.Forget(installed.Select(p => p.PackageFamilyName));

                // Forget has to run before Load, or an app installed again would still appear
                // among removed apps.
                return (BuiltInApps.Removable(installed), _removed.Load());
            }, Background.ReadTimeout);

            // The collections are cleared and refilled only after the background read succeeds, so
            // a timeout or failure keeps the rows from the last good read.
            Apps.Clear();
            foreach (var (app, package) in apps)
            {
                Apps.Add(new AppRemoveRowViewModel(app, package));
            }

            Removed.Clear();
            // Newest removals come first.
            foreach (var app in removed.OrderByDescending(static a => a.RemovedUtc))
            {
                Removed.Add(new RemovedAppRowViewModel(app, _shell));
            }

            // HasRemoved is computed from Removed.Count and raises no change of its own, so it is
            // raised here once the list is rebuilt.
            OnPropertyChanged(nameof(HasRemoved));

            // An empty string clears any earlier "Reading" or error text once there are rows to
            // show.
            Status = Apps.Count == 0
                ? Loc.T("None of the apps we know are safe to remove are installed for your account.")
                : string.Empty;
        }
        catch (TimeoutException)
        {
            Status = Background.TimeoutText(Loc.T("Reading your apps"), Background.ReadTimeout);
        }
        catch (InvalidOperationException ex)
        {
            Status = ex.Message;
        }
        finally
        {
            // Runs on every path, so Remove and Refresh are enabled again even after a timeout or
            // error.
            IsLoading = false;
        }
    }
}
