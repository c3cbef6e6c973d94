/*
 * Reads the installed desktop programs from the machine registry on a background task and keeps
 * the full list in a private field. The page shows a filtered copy, matched on name or publisher.
 * LoadAsync and the Refresh command both go through ReadAsync, whose IsLoading flag skips a second
 * load and disables Refresh while a read runs. Show rebuilds the visible rows from the full list
 * after every read and every filter change. Each row's button calls back into ActAsync, which
 * opens Installed apps for non-MSI programs, or checks the plan lock, confirms, and starts msiexec
 * for MSI ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteVia.Core.Debloat;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Cards;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>One row in the list: a program plus what its button will do.</summary>
public sealed partial class ProgramRowViewModel(DesktopProgram program, Func<ProgramRowViewModel, Task> act) : ObservableObject
{
    public DesktopProgram Program { get; } = program;

    public string Name => Program.Name;

    public string? IconPath => Program.IconPath;

    /// <summary>Whether the program was installed through MSI, so it can be uninstalled from here.</summary>
    public bool IsMsi => Program.IsMsi;

    /// <summary>The publisher, version, size, and install date joined into one line.</summary>
    public string Details
    {
        get
        {
            // A missing field is skipped, so separators appear only between present values, and a
            // program with no details gives an empty string.
            var parts = new System.Collections.Generic.List<string>();
            if (Program.Publisher is { } p)
            {
                parts.Add(p);
            }

            if (Program.Version is { } v)
            {
                parts.Add("v" + v);
            }

            if (Program.SizeKilobytes is { } kb)
            {
                parts.Add(Size(kb));
            }

            if (Program.Installed is { } date)
            {
                // The current culture formats the date as day, abbreviated month name, and
                // four-digit year.
                parts.Add(Loc.T($"Installed {date.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}"));
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>Uninstall, for an MSI program; otherwise open it in Windows.</summary>
    public string ActionText => IsMsi ? Loc.T("Uninstall") : Loc.T("Open in Windows");

    /// <summary>
    /// Hands this row to the callback the page supplied, so one page method serves every row.
    /// </summary>
    [RelayCommand]
    private Task Act() => act(this);

    /// <summary>
    /// Below 1,048,576 KB the size is whole MB by integer division, with a floor of 1 MB: 5,000 KB
    /// gives 4 MB and 300 KB gives 1 MB. From there up it is GB with one decimal, so 1,572,864 KB
    /// gives 1.5 GB.
    /// </summary>
    private static string Size(long kilobytes) => kilobytes < 1_048_576
        ? Loc.T($"{Math.Max(1, kilobytes / 1024)} MB")
        : Loc.T($"{kilobytes / 1_048_576.0:0.0} GB");
}

/// <summary>
/// Lists every installed desktop program. An MSI program is uninstalled by starting Windows' own <c>msiexec</c>
/// with its product code; any other program is opened in Windows' own Installed apps instead.
/// Uninstalling is a plan feature: while it is locked, the caller is asked to upgrade.
/// </summary>
public sealed partial class UninstallProgramsViewModel(TweakCardStore cards, TweakEngine engine, IShellActions? shell, IDialogPresenter? dialogs = null) : ObservableObject, ILoadsWhenShown
{
    /// <summary>See <see cref="TempModeViewModel.Lock" />.</summary>
    public PlanLock Lock => _lock ??= new PlanLock(cards, PlanFeature.Uninstall,
        Loc.T("The list still shows every program, and you can always open Windows' own Installed apps to remove one."));

    public string Explanation => Loc.T("Every desktop program installed on this PC. MSI installers we remove for you through Windows' own tools; for anything else, open it in Windows' Installed apps. We never run a program's own uninstaller command for you.");

    public ObservableCollection<ProgramRowViewModel> Programs { get; } = [];

    /// <summary>
    /// Each change re-evaluates CanRefresh, which keeps Refresh disabled while a read is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; } = Loc.T("Reading installed programs…");

    [ObservableProperty] public partial string Filter { get; set; } = string.Empty;

    /// <summary>How many programs were found, whether or not the filter hides them.</summary>
    public int FoundCount => _all.Count;

    /// <summary>
    /// Each edit to the filter re-filters the list already read and does not read the registry
    /// again.
    /// </summary>
    partial void OnFilterChanged(string value) => Show();

    /// <summary>
    /// Starts empty, so FoundCount and Show work before the first read finishes.
    /// </summary>
    private IReadOnlyList<DesktopProgram> _all = [];
    private PlanLock? _lock;

    /// <summary>
    /// While a read is in progress this returns at once and does not wait for that read.
    /// </summary>
    public Task LoadAsync() => IsLoading ? Task.CompletedTask : ReadAsync();

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => ReadAsync();

    private async Task ReadAsync()
    {
        IsLoading = true;
        try
        {
            // On timeout the Background helper throws TimeoutException, caught below. FoundCount
            // is derived from _all, so it needs an explicit change notification.
            _all = await Background.RunAsync("Reading installed programs", () => DesktopPrograms.Read(engine.Machine.Registry), Background.ReadTimeout);
            OnPropertyChanged(nameof(FoundCount));
            Show();
            // A successful read clears the status unless no programs were found.
            Status = _all.Count == 0 ? Loc.T("No desktop programs were found.") : string.Empty;
        }
        catch (TimeoutException)
        {
            // After a timeout, _all and the visible rows keep whatever the previous read produced.
            Status = Background.TimeoutText(Loc.T("Reading installed programs"), Background.ReadTimeout);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Show()
    {
        // A filter that is empty or only whitespace shows every program. A null publisher never
        // matches.
        var term = Filter.Trim();
        // New row view models are created on every rebuild, so no row state survives a filter
        // change.
        Programs.Clear();
        foreach (var program in _all.Where(p => term.Length == 0
                                                || p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                                || (p.Publisher?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            Programs.Add(new ProgramRowViewModel(program, ActAsync));
        }
    }

    /// <summary>An MSI program is uninstalled after one clear confirmation; anything else opens in Windows.</summary>
    private async Task ActAsync(ProgramRowViewModel row)
    {
        // Rows that are not MSI skip the plan lock entirely. Without a shell, nothing happens.
        if (!row.IsMsi)
        {
            shell?.OpenInstalledApps();
            return;
        }

        if (Lock.IsLocked)
        {
            cards.RequestUpgrade(Lock.Tier);
            return;
        }

        // An MSI row without a product code does nothing and leaves the status unchanged.
        if (row.Program.MsiProductCode is { } code)
        {
            // Only a result whose button is not the primary one cancels. With no dialog presenter,
            // the uninstall starts without asking.
            if (dialogs is not null
                && await dialogs.ShowAsync(new DialogModel(
                    Loc.T($"Uninstall {row.Name}?"),
                    Loc.T("This opens the program's own uninstaller through Windows. Windows may ask you to continue, and the program's uninstaller takes over from there."),
                    [new DialogSection(Loc.T("Good to know"), [
                        Loc.T("Combo's Tweaks only starts Windows' msiexec with this program's code; it never runs a command the program left in the registry."),
                        Loc.T("Your documents and files aren't touched; the program decides what it removes.")
                    ])],
                    Loc.T("Open the uninstaller"), null, Loc.T("Cancel")), CancellationToken.None) is { Button: not DialogButton.Primary })
            {
                Status = Loc.T("Cancelled. Nothing was removed.");
                return;
            }

            // The list is not re-read here; the status asks the user to press Refresh once the
            // uninstaller has finished.
            shell?.StartMsiUninstall(code);
            Status = Loc.T($"Opened the uninstaller for {row.Name}. Press Refresh once it's finished to update the list.");
        }
    }
}
