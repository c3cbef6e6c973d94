/*
 * Reads the installed programs and the startup entries on a background task, then files each
 * startup entry under the known app that owns it and lists only apps that are installed or own an
 * entry. ReadAsync is behind IsLoading, so a call made while a read is running returns at once.
 * ToggleAsync flips one startup entry by running a plan through the card store and then reads the
 * whole list again. Turning an entry off is gated by the plan lock, which asks for an upgrade
 * instead.
 */
using System.Collections.ObjectModel;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Apps;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Apps page. A short, fixed list of the known apps, how many of them this PC
/// has, and their boot entries.
/// </summary>
public sealed partial class AppsViewModel : ObservableObject, ILoadsWhenShown
{
    /// <summary>
    /// The one tweak every toggle applies; which entry to change, and how, travels in its option
    /// string.
    /// </summary>
    static readonly TweakId StartupTweak = AppTweaks.StartupApps.Id;

    readonly TweakEngine _engine;
    readonly TweakCardStore _cards;
    readonly ISystemSnapshot _system;
    readonly IStartupFiles _files;
    readonly IKnownFolders _folders;
    readonly TimeProvider _time;

    public AppsViewModel(TweakEngine engine, TweakCardStore cards,
        ISystemSnapshot system, IStartupFiles files, IKnownFolders folders,
        TimeProvider time)
    {
        _engine = engine;
        _cards = cards;
        _system = system;
        _files = files;
        _folders = folders;
        _time = time;
        Apps = new ObservableCollection<AppRowViewModel>();
        Summary = Loc.T("Looking for your apps…");
    }

    /// <summary>Turning an app off at startup needs the plan; turning it back on does not.</summary>
    public PlanLock? Lock => _lock ??= new PlanLock(_cards, PlanFeature.Autoruns,
        Loc.T("Turning an app back on at startup always works."));

    /// <summary>
    /// Created on first access to Lock and reused after that.
    /// </summary>
    PlanLock? _lock;

    public ObservableCollection<AppRowViewModel> Apps { get; }

    StartupRowViewModel MakeRow(StartupItem i) =>
        new(i, ToggleAsync);

    [ObservableProperty]
    public partial string Summary { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    public Task LoadAsync() => ReadAsync();

    bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    Task RefreshAsync() => ReadAsync();

    async Task ReadAsync()
    {
        // A refresh, or the re-read after a toggle, that arrives during a read is dropped, not
        // queued.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            try
            {
                // Read on the calling thread before the background work starts, and captured by
                // the lambda.
                var mismatch = _system.Current.Session.UserMismatch;
                // If both reads together take longer than ReadTimeout, the TimeoutException below
                // only sets the summary and leaves the current rows in place.
                var (programs, items) = await Background.RunAsync(
                    "Looking for your apps",
                    () =>
                    {
                        var programs = KnownApps.InstalledPrograms(_engine.Machine.Registry);
                        var items = StartupApps.List(_engine.Machine, _files, _folders,
                            mismatch);
                        return (programs, items);
                    },
                    Background.ReadTimeout);

                var installed = programs.Select(p => p.DisplayName).ToList();
                // Cleared only after the read has succeeded, so a timeout never empties the list.
                Apps.Clear();
                foreach (var app in KnownApps.All)
                {
                    var entries = items.Where(app.OwnsStartupEntry)
                        .Select(i => new StartupRowViewModel(i, ToggleAsync)).ToList();
                    // An app is skipped only when it is neither installed by display name nor owns
                    // any entry, so an uninstalled app with a leftover boot entry still shows.
                    if (!KnownApps.IsInstalled(app, installed) && entries.Count == 0)
                        continue;
                    // With no icon from the installed programs, the first entry that has an icon
                    // path supplies one.
                    Apps.Add(new AppRowViewModel(app, entries,
                        KnownApps.IconFor(app, programs)
                        ?? entries.Select(r => r.IconPath).FirstOrDefault(p => p is not null)));
                }
                // The singular or plural text is chosen by the number of known apps, not by how
                // many were found.
                Summary = Apps.Count == 0
                    ? Loc.T("None of the apps we know how to optimise are installed.")
                    : Loc.T(KnownApps.All.Count, $"Found {Apps.Count} of the {KnownApps.All.Count} app we know how to optimise.", $"Found {Apps.Count} of the {KnownApps.All.Count} apps we know how to optimise.");
            }
            catch (TimeoutException)
            {
                Summary = Background.TimeoutText(Loc.T("Looking for your apps"),
                    Background.ReadTimeout);
            }
        }
        finally { IsLoading = false; }
    }

    async Task ToggleAsync(StartupRowViewModel row)
    {
        if (!row.CanToggle) return;
        // IsOn true means this toggle turns the entry off, the only direction the lock blocks.
        if (row.IsOn && Lock!.IsLocked)
        {
            _cards.RequestUpgrade(Lock.Tier);
            return;
        }
        var key = row.Item.ApprovalKey;
        // The requested state is the opposite of the current one, stamped as a file time from the
        // injected clock.
        var option = new StartupToggle(key.ToString(), row.Item.ApprovalValue,
            !row.IsOn, _time.GetUtcNow().ToFileTime()).ToOption();
        await _cards.RunPlanAsync(
            !row.IsOn ? Loc.T($"Turning on {row.Name} at startup")
                      : Loc.T($"Turning off {row.Name} at startup"),
            ct => _engine.PlanApplyAsync(
                new ApplyRequest([StartupTweak], Options: new Dictionary<TweakId, string> { [StartupTweak] = option }), ct));
        // Rows are rebuilt from a fresh read, not flipped locally, so they show the state the plan
        // actually left.
        await ReadAsync();
    }
}
