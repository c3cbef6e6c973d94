/*
 * Builds the list of what starts with Windows: startup programs with on/off switches, followed by
 * logon tasks and auto-start services. ReadAsync gathers all three in one background call bounded
 * by a read timeout, then rebuilds Entries and writes a count summary to Status. IsLoading stops a
 * second read from starting and disables Refresh while a read runs. A switch on a startup row
 * calls ToggleAsync, which checks the plan lock only when switching a program off. It then encodes
 * the change as an option for the single startup tweak, runs it as a plan through the card store,
 * and reads the list again.
 */
using System.Collections.ObjectModel;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Debloat;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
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
/// What starts with Windows: the startup programs, each with a switch, and the
/// logon tasks and auto-start services, listed for reference.
/// </summary>
public sealed partial class AutorunsViewModel : ObservableObject, ILoadsWhenShown
{
    /// <summary>
    /// Every toggle is applied through this one tweak, and the option string names the specific
    /// program.
    /// </summary>
    private static readonly TweakId StartupTweak = AppTweaks.StartupApps.Id;

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private readonly IStartupFiles _files;
    private readonly IKnownFolders _folders;
    private readonly IAutorunSources _sources;
    private readonly IShellActions _shell;
    private readonly TimeProvider _time;
    /// <summary>
    /// Created on the first read of Lock and reused after that.
    /// </summary>
    private PlanLock? _lock;

    public AutorunsViewModel(
        TweakEngine engine,
        TweakCardStore cards,
        ISystemSnapshot system,
        IStartupFiles files,
        IKnownFolders folders,
        IAutorunSources sources,
        IShellActions shell,
        TimeProvider time)
    {
        _engine = engine;
        _cards = cards;
        _system = system;
        _files = files;
        _folders = folders;
        _sources = sources;
        _shell = shell;
        _time = time;
        Entries = new ObservableCollection<AutorunRowViewModel>();
        Status = Loc.T("Reading what starts with Windows…");
    }
    /// <summary>The switch on startup apps is the whole of the reason to see this list, and the listing costs nothing.</summary>
    public PlanLock Lock => _lock ??= new PlanLock(
        _cards, PlanFeature.Autoruns,
        Loc.T("Seeing what starts with Windows is free, and turning a program back on always works."));

    /// <summary>Why the controls read the way they do.</summary>
    public string Explanation => Loc.T(
        "Everything that starts with Windows. Turning a program off only stops it starting by itself, and Undo turns it back on. Tasks and services are listed for reference.");

    public ObservableCollection<AutorunRowViewModel> Entries { get; }

    /// <summary>
    /// Changing IsLoading re-evaluates RefreshCommand's CanExecute, so Refresh is unavailable
    /// during a read.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    /// <inheritdoc/>
    public Task LoadAsync() => IsLoading ? Task.CompletedTask : ReadAsync();

    private bool CanRefresh() => !IsLoading;

    /// <summary>Reads the list again.</summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => ReadAsync();

    /// <summary>Opens the system's services view.</summary>
    [RelayCommand]
    private void OpenServices()
    {
        _shell?.OpenShortcut(ResourceCatalog.Shortcut("services"));
    }

    /// <summary>Hands the scheduled tasks over to Task Scheduler.</summary>
    [RelayCommand]
    private void OpenTaskScheduler()
    {
        _shell?.OpenShortcut(ResourceCatalog.Shortcut("taskschd"));
    }

    private async Task ReadAsync()
    {
        // Set before any work starts, so LoadAsync and Refresh cannot begin an overlapping read.
        // The outer finally clears it after a timeout or any other exception.
        IsLoading = true;
        try
        {
            try
            {
                // Read once on the calling side and captured by the background lambda.
                bool mismatch = _system.Current.Session.UserMismatch;
                (IReadOnlyList<StartupItem> apps, IReadOnlyList<OtherAutorun> tasks, IReadOnlyList<OtherAutorun> svcs) =
                    await Background.RunAsync("Reading startup entries", () =>
                    {
                        IReadOnlyList<StartupItem> apps = StartupApps.List(_engine.Machine, _files, _folders, mismatch);
                        IReadOnlyList<OtherAutorun> tasks = Array.Empty<OtherAutorun>();
                        IReadOnlyList<OtherAutorun> svcs = Array.Empty<OtherAutorun>();
                        // A null source yields an empty list. If LogonTasks throws
                        // InvalidOperationException, both lists stay empty. If only
                        // AutoStartServices throws, the tasks already read are kept and the
                        // services list stays empty.
                        try { tasks = _sources?.LogonTasks() ?? Array.Empty<OtherAutorun>(); svcs = _sources?.AutoStartServices() ?? Array.Empty<OtherAutorun>(); }
                        catch (InvalidOperationException) { /* the task and service sources did not answer; the rest of the listing stands */ }
                        return (apps, tasks, svcs);
                    }, Background.ReadTimeout);

                // Clearing happens only after the read returns, so after a timeout the previous
                // rows stay on screen.
                Entries.Clear();
                foreach (StartupItem item in apps)
                {
                    // Only startup rows get the toggle callback; task and service rows are built
                    // without one.
                    Entries.Add(new AutorunRowViewModel(item, ToggleAsync));
                }
                // Tasks and services are mixed and sorted by Kind, then by Name ignoring case, so
                // "alpha" sorts before "Beta" within the same kind.
                foreach (OtherAutorun entry in tasks.Concat(svcs).OrderBy(e => e.Kind).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    Entries.Add(new AutorunRowViewModel(entry));
                }
                // With 5 rows, 2 of them enabled programs, the status reads "5 entries · 2
                // programs switched on." The count passed first picks between the singular and
                // plural text.
                Status = Entries.Count == 0
                    ? Loc.T("Nothing starts with Windows apart from Windows itself.")
                    : Loc.T(Entries.Count, $"{Entries.Count} entry", $"{Entries.Count} entries")
                        + " · " + Loc.T(apps.Count(i => i.State == StartupState.Enabled),
                            $"{apps.Count(i => i.State == StartupState.Enabled)} program switched on.",
                            $"{apps.Count(i => i.State == StartupState.Enabled)} programs switched on.");
            }
            catch (TimeoutException)
            {
                // The timeout message replaces the status, while the existing Entries are left
                // untouched.
                Status = Background.TimeoutText(Loc.T("Reading startup entries"), Background.ReadTimeout);
            }
        }
        finally { IsLoading = false; }
    }

    private async Task ToggleAsync(AutorunRowViewModel row)
    {
        StartupItem? item = row.Startup;
        // Task and service rows have no Startup item, so a toggle on them does nothing, as does a
        // row that reports it cannot toggle.
        if (item is null || !row.CanToggle)
        {
            return;
        }
        // Only switching a program off is gated. The request asks for an upgrade to the lock's
        // tier and applies nothing.
        if (row.IsOn && Lock.IsLocked)
        {
            // Turning a program off needs the plan; turning one back on always works.
            _cards.RequestUpgrade(Lock.Tier);
            return;
        }

        RegistryPath key = item.ApprovalKey;
        string value = item.ApprovalValue;
        // The target state is the opposite of what the row currently shows.
        bool turnOn = !row.IsOn;
        // The option carries the approval key as text, the value name, the target state and the
        // current UTC time as a Windows file time.
        string option = new StartupToggle(key.ToString(), value, turnOn, _time.GetUtcNow().ToFileTime()).ToOption();
        await _cards.RunPlanAsync(
            turnOn ? Loc.T($"Turning on {row.Name} at startup") : Loc.T($"Turning off {row.Name} at startup"),
            ct => _engine.PlanApplyAsync(
                new ApplyRequest([ StartupTweak ], Options: new Dictionary<TweakId, string> { [StartupTweak] = option }), ct));
        // The list is read again after the plan instead of flipping the row locally, so rows show
        // the state the plan actually left.
        await ReadAsync();
    }
}
