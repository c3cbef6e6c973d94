using System.Diagnostics;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Detection;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>The Ready to play page: a quick look at the live PC right before a match, without
/// changing anything. Every read falls back on its own if something can't be read, and each row
/// leads to the fix where there is one.</summary>
public sealed partial class PrePlayViewModel : ObservableObject
{
    /// <summary>The Game Mode tweak, so the check reflects the card the user can act on.</summary>
    private static readonly TweakId GameModeId = TweakId.Parse("fps.game-mode-on");

    private readonly TweakEngine engine;
    private readonly TweakCardStore cards;
    private readonly ISystemSnapshot system;
    private readonly IProcessUsage processes;
    private readonly Func<bool?> onBattery;

    public PrePlayViewModel(
        TweakEngine engine,
        TweakCardStore cards,
        ISystemSnapshot system,
        IProcessUsage processes,
        Func<bool?> onBattery)
    {
        this.engine = engine;
        this.cards = cards;
        this.system = system;
        this.processes = processes;
        this.onBattery = onBattery;
        Rows = Array.Empty<DetectionRow>();
        Summary = Loc.T("A quick look at what matters right before a match. Nothing changes.");
    }

    /// <summary>Opens a page, for a row that needs attention, so the look leads to the fix.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>How long to watch what's running before judging "what else is using my PC".</summary>
    public TimeSpan Sample { get; init; } = TimeSpan.FromSeconds(1);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    public partial bool IsChecking { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRows))]
    public partial IReadOnlyList<DetectionRow> Rows { get; private set; }

    /// <summary>Whether the look has run and found something to show.</summary>
    public bool HasRows => Rows.Count > 0;

    [ObservableProperty]
    public partial string Summary { get; private set; }

    private bool CanCheck() => !IsChecking;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        IsChecking = true;
        Summary = Loc.T("Checking…");
        try
        {
            await cards.EnsureCheckedAsync(new[] { GameModeId }, true);
            TweakCardViewModel? gameMode = cards.Cards.FirstOrDefault(c => c.Id == GameModeId);
            // Game mode is reported as unknown (null) when the card is missing or its status could
            // not be determined, so a row never claims on or off from a guess.
            bool? gameModeOn = gameMode is null || gameMode.StatusKind is TweakStatusKind.Unknown or TweakStatusKind.NotSupported
                ? null
                : gameMode.IsOn;

            // Everything the background work needs is copied into locals first, so the lambda
            // never reaches back into the view model's fields while it runs off the UI thread.
            IMachineReader machine = engine.Machine;
            SystemInfo snapshot = system.Current;
            IProcessUsage? usage = processes;
            Func<bool?> battery = onBattery;
            TimeSpan wait = Sample;
            IReadOnlyList<DetectionCheck> checks = await Presentation.Services.Background.RunAsync<IReadOnlyList<DetectionCheck>>(
                "Checking before you play",
                async ct =>
                {
                    // Each fact read is fallback-safe on its own: one bad read must not turn the
                    // entire look into a failure page.
                    PowerInfo power = snapshot.Power;
                    try
                    {
                        Guid active = machine.Power.GetActiveScheme();
                        power = power with
                        {
                            ActiveScheme = active,
                            ActiveSchemeName = machine.Power.ListSchemes().FirstOrDefault(s => s.Id == active)?.Name
                                ?? power.ActiveSchemeName,
                        };
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
                    {
                        // The snapshot's value stands: a guess must not be reported as a read.
                    }
                    // A battery reading of null leaves the snapshot's value in place, so an
                    // unreadable power source never overwrites a known one.
                    power = power with { OnBattery = battery?.Invoke() ?? power.OnBattery };
                    SystemInfo facts = snapshot with { Power = power };
                    IReadOnlyList<ActiveCap> caps;
                    try
                    {
                        caps = ActiveCaps.Read(machine, facts);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                    {
                        // Unreadable limits count as no limits found, so the remaining checks
                        // still run and report.
                        caps = Array.Empty<ActiveCap>();
                    }
                    BusyProgram? busiest = null;
                    IReadOnlyCollection<string>? runningNow = null;
                    if (usage is not null)
                    {
                        // Sampled twice over the window, and only what is busy now.
                        IReadOnlyList<ProcessReading> before = usage.Read();
                        // Names are deduplicated case-insensitively because one program can run as
                        // several processes.
                        runningNow = [.. before.Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase)];
                        // The real elapsed time is measured rather than assuming the requested
                        // wait, so CPU shares stay right when the delay runs long; for example 0.5
                        // s of CPU over a measured 1.25 s on 8 cores is 5% of the machine.
                        long started = Stopwatch.GetTimestamp();
                        // Cancellation from the timeout ends the wait here and surfaces as the
                        // TimeoutException caught below.
                        await Task.Delay(wait, ct);
                        IReadOnlyList<BusyProgram> busy = BusyPrograms.Between(
                            before, usage.Read(), Stopwatch.GetElapsedTime(started), Environment.ProcessorCount);
                        List<BusyProgram> elsewhere = [];
                        // Known games and this app itself are left out, since the user is asking
                        // what else is using the PC, not about the game or the checker.
                        elsewhere.AddRange(busy.Where(
                            p => !GamePrograms.Known.Contains(p.Name + ".exe")
                                && !p.Name.Equals("GarteVia", StringComparison.OrdinalIgnoreCase)));
                        busiest = BusyPrograms.Top(elsewhere, BusySort.Cpu, 1).FirstOrDefault();
                    }
                    return PrePlayCheck.Run(new PrePlayFacts(
                        facts,
                        gameModeOn,
                        caps,
                        busiest,
                        runningNow,
                        BackgroundRecording(machine.Registry)));
                },
                Presentation.Services.Background.ReadTimeout);
            // Rows are replaced in one assignment, so HasRows and the list change together.
            Rows = checks.Select(Row).ToList();
            // Both Warning and Tip count toward the summary; only checks with other
            // statuses count as all set.
            int notes = checks.Count(c => c.Status is CheckStatus.Warning or CheckStatus.Tip);
            Summary = notes == 0
                ? Loc.T("All set: nothing to change before you play.")
                : Loc.T(notes, $"{notes} thing worth a look before you play.", $"{notes} things worth a look before you play.");
        }
        catch (TimeoutException)
        {
            // Only a timeout is caught here; any other failure still propagates, while the finally
            // block always clears IsChecking so the command can run again.
            Summary = Presentation.Services.Background.TimeoutText(Loc.T("Checking before you play"), Presentation.Services.Background.ReadTimeout);
        }
        finally
        {
            // Resetting this re-enables CheckCommand through NotifyCanExecuteChangedFor, which
            // blocks overlapping runs until then.
            IsChecking = false;
        }
    }

    /// <summary>Whether background recording is on, or null when the registry can't be read.</summary>
    private static bool? BackgroundRecording(IRegistryReader registry)
    {
        // A value that is absent or not a DWORD reads as null instead of failing, and the three
        // reads are combined by Overlays.
        uint? Value(string key, string name) =>
            (registry.Read(RegistryPath.Parse(key), name).Value as RegistryValue.DWord)?.Value;
        try
        {
            return Overlays.BackgroundRecording(
                Value("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "HistoricalCaptureEnabled"),
                Value("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled"),
                Value("HKCU\\System\\GameConfigStore", "GameDVR_Enabled"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Null means the registry could not be read, which is kept distinct from recording
            // being off.
            return null;
        }
    }

    [RelayCommand]
    private void Open(DetectionRow row)
    {
        // A row with no target, or a null row from the binding, does nothing.
        if (row?.Target is { } target)
        {
            Navigate?.Invoke(target);
        }
    }

    private DetectionRow Row(DetectionCheck check)
    {
        string? action = null;
        string? actionTarget = null;
        // The card's real name, localized exactly as the card shows it.
        if (check.TweakId is { } tweakId
            && cards.Cards.FirstOrDefault(c => c.Id.Value == tweakId) is { } tweakCard)
        {
            action = Loc.T($"Open \"{Loc.T(tweakCard.Tweak.Name)}\"");
            actionTarget = "search:" + tweakCard.Name;
        }
        else if (check.PageKey == "fps-limiter")
        {
            action = Loc.T("Open FPS Limiter");
            actionTarget = "fps-limiter";
        }
        else if (check.PageKey == "dashboard")
        {
            action = Loc.T("See what's using your PC");
            actionTarget = "dashboard";
        }
        return new DetectionRow(check, action, actionTarget);
    }
}

/// <summary>
/// A recommended profile on a card, with Preview to look at its changes before anything is applied.
/// </summary>
public sealed partial class ProfileCardViewModel
{
    private readonly ProfileInfo profile;
    /// <summary>
    /// The count is fixed when the card is built, so CountText will not follow later changes on the
    /// PC.
    /// </summary>
    private readonly int count;
    private readonly Func<ProfileInfo, Task> preview;

    public ProfileCardViewModel(ProfileInfo profile, int count, Func<ProfileInfo, Task> preview)
    {
        this.profile = profile;
        this.count = count;
        this.preview = preview;
    }

    /// <summary>What the profile is called, localized.</summary>
    public string Name => Loc.T(profile.Name);

    /// <summary>What the profile does, localized.</summary>
    public string Description => Loc.T(profile.Description);

    /// <summary>How many changes the profile would apply on this PC.</summary>
    public string CountText => Loc.T(count, $"{count} tweak on this PC", $"{count} tweaks on this PC");

    [RelayCommand]
    private Task PreviewAsync() => preview(profile);
}
