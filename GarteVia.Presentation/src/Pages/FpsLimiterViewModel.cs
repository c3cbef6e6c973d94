/*
 * Lets the user pick a frame cap and write it into a graphics-driver profile, into a game's INI
 * settings file, or into another game's autoexec cvar, each with its own preview and Restore.
 * LoadAsync gathers monitors, the driver state, both game files, the active caps and the
 * outstanding backups on a worker into one Readings record, then applies that record on the UI
 * thread. UpdatePreviews and UpdateRestoreState derive the visible text and Restore availability
 * from those cached fields, without reading anything again. Apply and Restore commands hand a plan
 * to RunPlanAsync and then reload the whole page. Selection changes start narrower re-reads of the
 * driver profile or the uncap plan; a version counter on each means only the newest result lands,
 * and Track chains every such action into _pending so WhenIdle can await them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The FPS Limiter page: caps a game's frame rate in the graphics driver, Fortnite's
/// settings file, or CS2's autoexec. Each place gets its own preview and Restore.
/// </summary>
public sealed partial class FpsLimiterViewModel : PageViewModel
{
    /// <summary>
    /// The driver setting this page reads and describes, passed unchanged to both nvidia.Read and
    /// NvidiaDrsHandler.ValueText.
    /// </summary>
    private const uint MaxFrameRateSettingId = 277041154;
    /// <summary>
    /// The section, key and cvar names serve two purposes: they are used to read the current value
    /// for the previews, and to build the target keys that Restore and Has look up.
    /// </summary>
    private const string FortniteSection = "/Script/FortniteGame.FortGameUserSettings";
    private const string FrameRateLimitKey = "FrameRateLimit";
    private const string FpsMaxCvar = "fps_max";

    /// <summary>
    /// The four tweaks this page plans and reverts; TweaksInView and ReadOutstanding list the same
    /// four.
    /// </summary>
    private static readonly TweakId NvidiaId = FrameCapTweaks.NvidiaMaxFrameRate.Id;
    private static readonly TweakId Cs2Id = FrameCapTweaks.Cs2FpsMax.Id;
    private static readonly TweakId FortniteId = GameTweaks.FortniteSettings.Id;
    private static readonly TweakId VsyncId = FrameCapTweaks.NvidiaVsyncOff.Id;

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private readonly IFilePicker? _picker;
    /// <summary>
    /// The paths and raw bytes captured by the last successful LoadCoreAsync. Previews parse these
    /// cached bytes instead of going back to disk, and the Restore keys are built from the paths.
    /// </summary>
    private WinPath? _fortniteFile;
    private WinPath? _cs2File;
    private byte[]? _fortniteBytes;
    private byte[]? _cs2Bytes;
    /// <summary>
    /// The last driver reading, kept together with the target it was taken for, so UpdatePreviews
    /// can tell when it belongs to an earlier program choice.
    /// </summary>
    private (DrsTarget Target, DrsReading? Reading, string? Error)? _nvidia;
    /// <summary>
    /// Set only after a full load completes, and never set if that load times out; until then the
    /// selection handlers skip their background reads.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Each ReadNvidiaAsync increments this counter and remembers its value, so a slower read for
    /// an earlier choice drops its result instead of overwriting a newer one.
    /// </summary>
    private int _nvidiaReadVersion;
    /// <summary>
    /// Set in OnShownAsync and cleared in OnHidden; a shell-wide refresh only re-reads backups
    /// while this is true.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Starts empty, so Has reports no backup and no Restore is offered before the first read
    /// completes.
    /// </summary>
    private IReadOnlyDictionary<TweakId, IReadOnlyList<string>> _outstanding = new Dictionary<TweakId, IReadOnlyList<string>>();
    /// <summary>
    /// Starts completed, so WhenIdle returns at once when nothing has been tracked yet.
    /// </summary>
    private Task _pending = Task.CompletedTask;

    public FpsLimiterViewModel(TweakEngine engine, TweakCardStore cards, ISystemSnapshot system,
        IFilePicker? picker = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(system);
        _engine = engine;
        _cards = cards;
        _system = system;
        // Optional; when it is null, ChooseProgramAsync returns without changing anything.
        _picker = picker;
        Lock = new PlanLock(cards, PlanFeature.FpsLimiter, Loc.T("Reading your current caps is free, and restoring one always works."));
        // Each apply-type command's CanExecute checks Lock.IsLocked, so these four must be
        // requeried whenever the lock changes. The Restore commands do not depend on the lock.
        Lock.Changed += (_, _) =>
        {
            ApplyNvidiaCommand.NotifyCanExecuteChanged();
            ApplyFortniteCommand.NotifyCanExecuteChanged();
            ApplyCs2Command.NotifyCanExecuteChanged();
            RemoveEveryCapCommand.NotifyCanExecuteChanged();
        };

        Presets = [
            new CapPresetOption(CapPreset.SyncSafe, Loc.T("G-SYNC / FreeSync safe cap")),
            new CapPresetOption(CapPreset.MatchRefresh, Loc.T("Match refresh rate")),
            new CapPresetOption(CapPreset.Custom, Loc.T("Custom number")),
            new CapPresetOption(CapPreset.Unlimited, Loc.T("Unlimited"))
        ];
        // Selects the sync-safe cap by default. Its change handler already runs here, but _loaded
        // is still false, so it only recomputes the previews.
        SelectedPreset = Presets[0];

        // The named NVIDIA profiles (those with an executable), offered after Global.
        Programs.Add(new ProgramChoice(Loc.T("Global (every game)"), null));
        // The Global entry carries a null program, which Target maps to DrsTarget.Global; every
        // known game adds its executable.
        foreach (var game in KnownGames.All)
            Programs.Add(new ProgramChoice($"{game.Name} ({game.Exe})", game.Exe));
        SelectedProgram = Programs[0];

        // Only physical GPUs count. The three vendor flags are fixed for the lifetime of the view
        // model and are never read again.
        var gpus = system.Current.Gpus.Where(g => g.IsPhysical).ToList();
        HasNvidia = gpus.Any(g => g.Vendor == GpuVendor.Nvidia);
        HasAmd = gpus.Any(g => g.Vendor == GpuVendor.Amd);
        HasIntel = gpus.Any(g => g.Vendor == GpuVendor.Intel);

        // While this page is shown, a shell-wide refresh only re-reads which backups
        // are outstanding instead of reloading the whole page.
        cards.Refreshed += (_, _) =>
        {
            if (_shown)
                Track(RefreshRestoreStateAsync());
        };
    }

    public override string Key => "fps-limiter";

    public override IReadOnlyList<TweakId> TweaksInView
        => [NvidiaId, VsyncId, FortniteId, Cs2Id];

    public override string Title => Loc.T("FPS Limiter");
    public override string Icon => "gauge";

    public override string Subtitle
        => Loc.T("Cap your frame rate for smoother, cooler and quieter games.");

    /// <summary>What a frame cap is for, before anyone changes a number.</summary>
    public string Intro
        => Loc.T("Cap your frame rate in the graphics driver or in a game's own settings. Each place shows what will change first, and has its own Restore.");

    /// <summary>A steady cap usually beats a higher FPS that jumps around.</summary>
    public string Note
        => Loc.T("A steady cap often feels smoother than a higher FPS that jumps around. With G-SYNC and Reflex, NVIDIA may already cap just below your refresh rate.");

    public PlanLock Lock { get; }

    public ObservableCollection<MonitorInfo> Monitors { get; } = [];
    public ObservableCollection<ProgramChoice> Programs { get; } = [];
    public ObservableCollection<ActiveCap> ActiveCaps { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    public override Task OnShownAsync()
    {
        // _shown is set before loading starts, so a shell refresh that arrives during the load
        // also re-reads the backups.
        _shown = true;
        return LoadAsync();
    }

    public override void OnHidden() => _shown = false;

    /// <summary>Completes once every list-changing action started so far has finished.</summary>
    public Task WhenIdle() => _pending;

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync();

    // ---- What to apply it to ----

    public IReadOnlyList<CapPresetOption> Presets { get; }

    /// <summary>The cap the chosen change would write; -1 when it isn't a valid one.</summary>
    public int Cap
        => SelectedPreset.Preset switch
        {
            CapPreset.Custom => int.TryParse(CustomCap.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var typed) ? typed : -1,
            _ => FrameCap.For(SelectedPreset.Preset, MainRefreshHz, -1)
        };

    /// <summary>
    /// Checking Cap &gt;= 0 first keeps the -1 marker for invalid input away from FrameCap.IsValid.
    /// </summary>
    public bool CapIsValid => Cap >= 0 && FrameCap.IsValid(Cap);

    /// <summary>
    /// An invalid cap shows the range hint. The sync-safe and match-refresh presets add the main
    /// monitor's refresh rate, and the other presets show just the number.
    /// </summary>
    public string CapText
        => !CapIsValid
            ? Loc.T($"Enter a number from {20} to {1000}.")
            : SelectedPreset.Preset switch
            {
                CapPreset.SyncSafe => Loc.T($"{FrameCap.Text(Cap)} (your main monitor runs at {RefreshText} Hz; about 3 % below keeps G-SYNC/FreeSync in range)"),
                CapPreset.MatchRefresh => Loc.T($"{FrameCap.Text(Cap)} (your main monitor runs at {RefreshText} Hz)"),
                _ => FrameCap.Text(Cap)
            };

    /// <summary>
    /// Keeps at most two decimals, always in invariant format: 59.94 stays "59.94", 60.0 becomes
    /// "60", and 143.999 becomes "144".
    /// </summary>
    private string RefreshText => MainRefreshHz.ToString("0.##", CultureInfo.InvariantCulture);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Cap), nameof(CapIsValid), nameof(CapText), nameof(IsCustom), nameof(IsUnlimited))]
    public partial CapPresetOption SelectedPreset { get; set; }

    /// <summary>
    /// Used only while the Custom preset is selected; its handler refreshes the previews and starts
    /// no read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Cap), nameof(CapIsValid), nameof(CapText))]
    public partial string CustomCap { get; set; } = "141";

    /// <summary>
    /// Stays 60 until the first load replaces it with the main monitor's rate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Cap), nameof(CapIsValid), nameof(CapText))]
    public partial double MainRefreshHz { get; private set; } = 60;

    public bool IsCustom => SelectedPreset.Preset == CapPreset.Custom;
    public bool IsUnlimited => SelectedPreset.Preset == CapPreset.Unlimited;

    // ---- Uncapping the whole PC ----

    public string UncapIntro
        => Loc.T("No cap isn't always unlimited: V-Sync, or a limit in a game's own settings, still holds FPS at your refresh rate. Remove every cap turns them all off for the place picked under NVIDIA (every game, or one game):");

    public string UncapNote
        => Loc.T("Other games: turn V-Sync and the frame limit off in their own settings. In windowed or borderless mode, Windows can still hold FPS at your refresh rate, so use Fullscreen. Each place's Restore, Restore V-Sync or Undo everything puts it all back.");

    [ObservableProperty] public partial string UncapStatus { get; private set; } = string.Empty;
    public ObservableCollection<string> UncapPlaces { get; } = [];

    [RelayCommand(CanExecute = nameof(CanRemoveEveryCap))]
    private async Task RemoveEveryCapAsync()
    {
        // The plan is copied before the lambda runs, so a later ReadUncapAsync that replaces
        // _uncap cannot change the plan being applied. CanRemoveEveryCap has already ruled out
        // null.
        var plan = _uncap!;
        await _cards.RunPlanAsync(Loc.T("Removing every frame cap"),
            ct => _engine.PlanApplyAsync(plan.Request, ct));
        // Reloads everything so the caps that were removed, the new backups and the Restore
        // buttons all show the result.
        await LoadAsync();
    }

    private bool CanRemoveEveryCap()
        => IsUnlimited && _uncap is { IsEmpty: false } && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanRestoreVsync))]
    private async Task RestoreVsyncAsync()
    {
        await _cards.RunPlanAsync(Loc.T("Restoring NVIDIA V-Sync"),
            ct => _engine.PlanRevertAsync(RevertRequest.For(VsyncId), ct));
        await LoadAsync();
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreVsyncCommand))]
    public partial bool CanRestoreVsync { get; private set; }

    // The places the current choice could be holding a cap in, read on a worker.
    private UncapPlan? _uncap;
    private int _uncapVersion;

    private async Task ReadUncapAsync()
    {
        // The counter is incremented before the Unlimited check, so switching away from Unlimited
        // also invalidates a read still in flight, and that read then returns without refilling
        // the cleared list.
        var version = ++_uncapVersion;
        if (!IsUnlimited)
        {
            _uncap = null;
            UncapPlaces.Clear();
            RemoveEveryCapCommand.NotifyCanExecuteChanged();
            return;
        }

        UncapStatus = Loc.T("Looking for caps…");
        // The machine, snapshot and target are captured on the UI thread, so the worker plans for
        // the selection that was current when the read began.
        var machine = _engine.Machine;
        var system = _system.Current;
        var target = Target;
        UncapPlan? plan = null;
        string? error = null;
        try
        {
            // A timeout or an InvalidOperationException becomes status text and leaves the plan
            // null; any other exception propagates to the caller.
            plan = await Background.RunAsync("Looking for every frame cap",
                () => Uncapped.Plan(machine, system, target),
                Background.ReadTimeout);
        }
        catch (TimeoutException) { error = Background.TimeoutText(Loc.T("Looking for caps"), Background.ReadTimeout); }
        catch (InvalidOperationException e) { error = e.Message; }

        // A newer read has started since; its result wins.
        if (version != _uncapVersion)
            return;

        // A null plan clears the places list and leaves the error as the status. An empty plan
        // explains why nothing was found, and a plan with places clears the status.
        _uncap = plan;
        UncapPlaces.Clear();
        foreach (var place in plan?.Places ?? [])
            UncapPlaces.Add(place);
        UncapStatus = error
            ?? (plan is { IsEmpty: true } ? Loc.T("Nothing here that Combo's Tweaks can change: no NVIDIA driver settings and none of its games found.") : string.Empty);
        RemoveEveryCapCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Which vendor's controls to show, by the physical GPUs found.</summary>
    public bool HasNvidia { get; }
    public bool HasAmd { get; }
    public bool HasIntel { get; }

    // ---- NVIDIA Max Frame Rate ----

    public IReadOnlyList<string> NvidiaSteps => DriverSteps.Nvidia(CapIsValid ? Cap : 0,
        SelectedProgram.Program is { } program ? KnownGames.NameFor(program) : null);
    public IReadOnlyList<string> AmdSteps => DriverSteps.Amd(CapIsValid ? Cap : 0);
    public IReadOnlyList<string> IntelSteps => DriverSteps.Intel(CapIsValid ? Cap : 0);

    /// <summary>
    /// NVIDIA's own controls when the driver can be read; its Control Panel steps
    /// when it can't.
    /// </summary>
    public bool ShowNvidiaControls => HasNvidia && NvidiaUnavailable is null;
    public bool ShowNvidiaSteps => HasNvidia && NvidiaUnavailable is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNvidiaControls), nameof(ShowNvidiaSteps))]
    public partial string? NvidiaUnavailable { get; private set; }

    [ObservableProperty] public partial ProgramChoice SelectedProgram { get; set; }

    [ObservableProperty] public partial string NvidiaPreview { get; private set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreNvidiaCommand))] public partial bool CanRestoreNvidia { get; private set; }

    private bool CanApplyNvidia() => ShowNvidiaControls && CapIsValid && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanApplyNvidia))]
    private async Task ApplyNvidiaAsync()
    {
        // The selection is captured once, so the plan's label and the target it writes always
        // refer to the same choice.
        var program = SelectedProgram;
        var choice = new NvidiaCapOption(Cap, program.Program);
        var option = choice.ToOption();
        await _cards.RunPlanAsync(Loc.T($"Setting NVIDIA Max Frame Rate ({program.Label})"),
            ct => _engine.PlanApplyAsync(new ApplyRequest([NvidiaId], null, new Dictionary<TweakId, string> { [NvidiaId] = option }), ct));
        // Reloading re-reads the driver and the backups, which is how Restore becomes available
        // after an apply.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRestoreNvidia))]
    private async Task RestoreNvidiaAsync()
    {
        // The key comes from the current Target, so only that profile's backup is reverted.
        var key = NvidiaTargetKey;
        await _cards.RunPlanAsync(Loc.T("Restoring NVIDIA Max Frame Rate"),
            ct => _engine.PlanRevertAsync(RevertRequest.ForTarget(NvidiaId, key), ct));
        await LoadAsync();
    }

    /// <summary>
    /// Browse for a game executable and add it (or pick the existing entry) as the
    /// driver target, so the cap can apply to one game instead of whatever the Global
    /// profile reaches. Reading is left to the chosen item's selection handler; this
    /// just brings the item into the list and selects it.
    /// </summary>
    [RelayCommand]
    private async Task ChooseProgramAsync()
    {
        // A missing picker and a cancelled pick both end here without changing anything.
        var path = _picker is null ? null : await _picker.PickProgramAsync();
        if (path is null)
            return;
        // A file that can't become a driver profile says why instead of becoming one;
        // the earlier choice stays untouched.
        string? problem = null;
        // An invalid path puts the problem text in NvidiaPreview until the next UpdatePreviews
        // overwrites it; the selection stays as it was.
        if (!GameExe.IsValid(path, out problem))
        {
            NvidiaPreview = problem!;
            return;
        }
        // Matched case-insensitively, so picking the same executable again reuses its entry. The
        // Global entry's null program never matches.
        var existing = Programs.FirstOrDefault(p => string.Equals(p.Program, path, StringComparison.OrdinalIgnoreCase));
        existing ??= new ProgramChoice(Loc.T($"{DrsTarget.FileNameOf(path)} (chosen)"), path);
        if (!Programs.Contains(existing))
            Programs.Add(existing);
        // Setting this runs the program-changed handler, which tracks a driver read; WhenIdle then
        // waits for it. Re-selecting the current entry raises no change and only waits for
        // whatever is already pending.
        SelectedProgram = existing;
        await WhenIdle();
    }

    // ---- Fortnite ----

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyFortniteCommand))] public partial bool FortniteReady { get; private set; }
    /// <summary>
    /// Holds this prompt until the first load writes a real status.
    /// </summary>
    [ObservableProperty] public partial string FortniteStatus { get; private set; } = Loc.T("Open this page to read Fortnite's settings.");
    [ObservableProperty] public partial string FortnitePreview { get; private set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreFortniteCommand))] public partial bool CanRestoreFortnite { get; private set; }

    private bool CanApplyFortnite() => FortniteReady && CapIsValid && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanApplyFortnite))]
    private async Task ApplyFortniteAsync()
    {
        // Only the FrameRateLimit choice is set, taken from the current Cap.
        var option = new FortniteChoices(FrameRateLimit: Cap).ToOption();
        await _cards.RunPlanAsync(Loc.T("Saving Fortnite's frame cap"),
            ct => _engine.PlanApplyAsync(new ApplyRequest([FortniteId], null, new Dictionary<TweakId, string> { [FortniteId] = option }), ct));
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRestoreFortnite))]
    private async Task RestoreFortniteAsync()
    {
        // Returns without doing anything when the last load found no settings file; the command is
        // normally disabled in that case anyway.
        if (_fortniteFile is not { } file)
            return;
        var key = FortniteKey(file);
        await _cards.RunPlanAsync(Loc.T("Restoring Fortnite's frame cap"),
            ct => _engine.PlanRevertAsync(RevertRequest.ForTarget(FortniteId, key), ct));
        await LoadAsync();
    }

    // ---- Counter-Strike 2 ----

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCs2Command))] public partial bool Cs2Ready { get; private set; }
    [ObservableProperty] public partial string Cs2Status { get; private set; } = Loc.T("Open this page to look for Counter-Strike 2.");
    [ObservableProperty] public partial string Cs2Preview { get; private set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreCs2Command))] public partial bool CanRestoreCs2 { get; private set; }

    public string Cs2Note => Loc.T(CounterStrike2.LaunchOptionNote);
    public string ApexSteps => ApexLegends.Steps(CapIsValid ? Cap : 0);

    /// <summary>
    /// Unlike the INI game, an autoexec path found without the file counts as ready, because the
    /// file will be created.
    /// </summary>
    private bool CanApplyCs2() => Cs2Ready && CapIsValid && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanApplyCs2))]
    private async Task ApplyCs2Async()
    {
        // The cvar value goes straight in as the option string, formatted invariantly so the
        // digits never depend on the UI culture.
        var cap = Cap.ToString(CultureInfo.InvariantCulture);
        await _cards.RunPlanAsync(Loc.T("Saving CS2's frame cap"),
            ct => _engine.PlanApplyAsync(new ApplyRequest([Cs2Id], null, new Dictionary<TweakId, string> { [Cs2Id] = cap }), ct));
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRestoreCs2))]
    private async Task RestoreCs2Async()
    {
        if (_cs2File is not { } file)
            return;
        var key = Cs2Key(file);
        await _cards.RunPlanAsync(Loc.T("Restoring CS2's frame cap"),
            ct => _engine.PlanRevertAsync(RevertRequest.ForTarget(Cs2Id, key), ct));
        await LoadAsync();
    }

    // ---- Reading it all back ----

    // The change's own target key, so Restore looks for the same key that Apply writes.
    private string NvidiaTargetKey
        => NvidiaMaxFrameRateTweak.Change(Target, 0).TargetKey;

    /// <summary>
    /// A null program means the Global profile; any path becomes its own per-application target.
    /// </summary>
    private DrsTarget Target
        => SelectedProgram.Program is { } path ? new DrsTarget(path) : DrsTarget.Global;

    /// <summary>
    /// The empty Value is irrelevant here, because only TargetKey is read; that key is compared in
    /// Has and passed to RevertRequest.ForTarget.
    /// </summary>
    private static string FortniteKey(WinPath file)
        => new IniKeyChange(file, FortniteSection, FrameRateLimitKey, Value: string.Empty,
            Codec: IniCodec.UeFloat, ProcessNames: Fortnite.ProcessNames, GameName: "Fortnite").TargetKey;

    private static string Cs2Key(WinPath file)
        => new CfgCvarChange(file, FpsMaxCvar, Value: string.Empty, ProcessNames: CounterStrike2.ProcessNames, GameName: "CS2").TargetKey;

    /// <summary>Remembers a list-changing action so leaving and returning waits for it.</summary>
    private void Track(Task task)
    {
        // An already finished chain is dropped, so it does not grow without limit. For example, if
        // a load is running when a driver read is tracked, _pending becomes WhenAll(load, read).
        var earlier = _pending.IsCompleted ? Task.CompletedTask : _pending;
        // Tasks are chained rather than replaced, so the returned task waits for every earlier
        // action as well; a faulted one still counts as finished, so later waits don't rethrow it.
        _pending = Task.WhenAll(earlier, task).ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// The targets of this page's tweaks that still have a backup, by tweak; read on a
    /// worker.
    /// </summary>
    private IReadOnlyDictionary<TweakId, IReadOnlyList<string>> ReadOutstanding()
        => new Dictionary<TweakId, IReadOnlyList<string>>
        {
            [NvidiaId] = _engine.OutstandingTargets(NvidiaId),
            [FortniteId] = _engine.OutstandingTargets(FortniteId),
            [Cs2Id] = _engine.OutstandingTargets(Cs2Id),
            [VsyncId] = _engine.OutstandingTargets(VsyncId)
        };

    /// <summary>Everything the page read, gathered on a worker.</summary>
    private sealed record Readings(
        IReadOnlyList<MonitorInfo> Monitors,
        string? NvidiaUnavailable,
        WinPath? FortniteFile, byte[]? FortniteBytes, bool FortniteRunning,
        WinPath? Cs2File, byte[]? Cs2Bytes, bool Cs2Running,
        IReadOnlyList<ActiveCap> ActiveCaps,
        IReadOnlyDictionary<TweakId, IReadOnlyList<string>> Outstanding);

    /// <summary>Read the main monitor, the NVIDIA profile and both game files again.</summary>
    private async Task LoadAsync()
    {
        // A second call during a load waits for the tracked chain, which includes the running
        // load, instead of starting another one.
        if (IsLoading)
        {
            await _pending;
            return;
        }
        IsLoading = true;
        // The work is tracked before it is awaited, so WhenIdle covers it. The finally block
        // clears IsLoading even when the load throws, which re-enables Refresh.
        var work = LoadCoreAsync();
        Track(work);
        try { await work; } finally { IsLoading = false; }
    }

    private async Task LoadCoreAsync()
    {
        // These are captured on the UI thread; the worker lambda uses only these locals and the
        // engine.
        var machine = _engine.Machine;
        var system = _system.Current;
        var hasNvidia = HasNvidia;

        Readings readings;
        try
        {
            readings = await Background.RunAsync("Reading monitors, the NVIDIA driver and game files", () =>
                {
                    // "Fortnite's" means the person at the keyboard, never a service
                    // account or another user's profile this process can also read.
                    var fortniteFile = system.Session.UserMismatch
                        ? null : Fortnite.SettingsFile(machine.GameFiles.InteractiveUser);
                    // The autoexec path may point at a file that does not exist yet, so it is read
                    // only after FileExists confirms it.
                    var cs2 = CounterStrike2.AutoexecFile(machine);

                    var monitors = machine.Displays.Monitors();
                    // The driver is queried only when an NVIDIA GPU was detected; otherwise no
                    // reason is recorded.
                    var nvidiaUnavailable = hasNvidia ? machine.Nvidia.Unavailable : null;

                    var fortniteBytes = fortniteFile is { } fortniteSettings ? machine.GameFiles.ReadAllBytes(fortniteSettings) : null;
                    var fortniteRunning = machine.GameFiles.AnyProcessRunning(Fortnite.ProcessNames);
                    var cs2Bytes = cs2 is { } cs2Autoexec && machine.GameFiles.FileExists(cs2Autoexec)
                        ? machine.GameFiles.ReadAllBytes(cs2Autoexec) : null;
                    var cs2Running = machine.GameFiles.AnyProcessRunning(CounterStrike2.ProcessNames);

                    return new Readings(
                        monitors,
                        nvidiaUnavailable,
                        fortniteFile, fortniteBytes, fortniteRunning, cs2, cs2Bytes, cs2Running,
                        GarteVia.Core.Games.ActiveCaps.Read(machine, system),
                        ReadOutstanding());
                },
                Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // On a timeout only the two game statuses and readiness flags change; the previous
            // monitors, previews and backups stay as they were, and _loaded keeps its old value.
            var timedOut = Background.TimeoutText(
                Loc.T("Reading your monitors, graphics driver and games"), Background.ReadTimeout);
            FortniteStatus = Cs2Status = timedOut;
            FortniteReady = Cs2Ready = false;
            return;
        }

        Monitors.Clear();
        foreach (var monitor in readings.Monitors)
            Monitors.Add(monitor);
        // Prefers the main monitor's positive rate, then the system's primary rate, then 60. For
        // example, a main monitor reporting 0 with no system rate gives 60. This assignment also
        // refreshes Cap and CapText.
        MainRefreshHz = Monitors.FirstOrDefault(m => m.IsMain)?.RefreshHz is > 0 and var hz ? hz : system.PrimaryRefreshRateHz ?? 60;
        NvidiaUnavailable = readings.NvidiaUnavailable;

        _fortniteFile = readings.FortniteFile;
        _fortniteBytes = readings.FortniteBytes;
        // Writing needs the file's bytes and a closed game. The status below checks in order: a
        // user mismatch (which also leaves the bytes null), a missing file, a running game, and
        // finally a file that was found.
        FortniteReady = readings.FortniteBytes is not null && !readings.FortniteRunning;
        FortniteStatus = system.Session.UserMismatch
            ? Loc.T("Game settings are per user: run Combo's Tweaks from your own Windows account.")
            : readings.FortniteBytes is null
                ? Loc.T("Fortnite's settings file wasn't found. Launch Fortnite once, close it, then come back.")
                : readings.FortniteRunning
                    ? Loc.T("Fortnite is running. Close it to change its frame cap.")
                    : Loc.T("Found Fortnite's settings file (GameUserSettings.ini).");

        _cs2File = readings.Cs2File;
        _cs2Bytes = readings.Cs2Bytes;
        // Ready depends only on the path being found and the game being closed; missing bytes only
        // change the status to say the file will be created.
        Cs2Ready = readings.Cs2File is not null && !readings.Cs2Running;
        Cs2Status = readings.Cs2File is null
            ? Loc.T("Counter-Strike 2 wasn't found in your Steam libraries.")
            : readings.Cs2Running
                ? Loc.T("CS2 is running. Close it to change its frame cap.")
                : readings.Cs2Bytes is not null ? Loc.T("Found CS2's autoexec.cfg.") : Loc.T("Found CS2. Its autoexec.cfg will be created.");

        ActiveCaps.Clear();
        foreach (var cap in readings.ActiveCaps)
            ActiveCaps.Add(cap);

        _outstanding = readings.Outstanding;

        // Set before the reads below, so selection changes from now on start their own reads.
        _loaded = true;
        // ShowNvidiaControls already reflects the NvidiaUnavailable value just assigned. The
        // previews and restore state come last, so they see every reading taken above.
        if (ShowNvidiaControls)
            await ReadNvidiaAsync();
        await ReadUncapAsync();
        UpdatePreviews();
        UpdateRestoreState();
    }

    /// <summary>
    /// What the NVIDIA driver says the chosen profile's Max Frame Rate is, re-read
    /// without rebuilding any of this page's other readings.
    /// </summary>
    private async Task ReadNvidiaAsync()
    {
        // The target is captured before the worker runs and is stored with the result, so
        // UpdatePreviews can match the reading to the current choice.
        var target = Target;
        var version = ++_nvidiaReadVersion;
        var nvidia = _engine.Machine.Nvidia;
        (DrsTarget Target, DrsReading? Reading, string? Error) result;
        try
        {
            result = await Background.RunAsync<(DrsTarget, DrsReading?, string?)>("Reading NVIDIA Max Frame Rate", () =>
            {
                // A driver error becomes part of the result inside the worker, and a timeout is
                // handled the same way below, so the preview shows the message.
                try { return (target, nvidia.Read(target, MaxFrameRateSettingId), null); }
                catch (InvalidOperationException e) { return (target, null, e.Message); }
            }, Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            result = (target, null, Background.TimeoutText(Loc.T("Reading the NVIDIA driver"), Background.ReadTimeout));
        }
        // A newer read has started since this one; its result wins.
        if (version != _nvidiaReadVersion)
            return;
        _nvidia = result;
        UpdatePreviews();
    }

    /// <summary>Re-reads only the outstanding backups, after a shell-wide refresh.</summary>
    private async Task RefreshRestoreStateAsync()
    {
        try
        {
            _outstanding = await Background.RunAsync("Reading the backups for the FPS Limiter", ReadOutstanding, Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // After a timeout the previous backup list and Restore buttons stay as they were.
            return;
        }
        UpdateRestoreState();
    }

    /// <summary>Recompute the off-line descriptions, without touching the driver.</summary>
    private void UpdatePreviews()
    {
        OnPropertyChanged(nameof(NvidiaSteps));
        OnPropertyChanged(nameof(AmdSteps));
        OnPropertyChanged(nameof(IntelSteps));
        OnPropertyChanged(nameof(ApexSteps));
        // The cap or the selection may have changed validity, so the apply commands are requeried
        // together with the step lists.
        ApplyNvidiaCommand.NotifyCanExecuteChanged();
        ApplyFortniteCommand.NotifyCanExecuteChanged();
        ApplyCs2Command.NotifyCanExecuteChanged();

        // An invalid cap shows as "?" in the previews.
        var cap = CapIsValid ? FrameCap.Text(Cap) : "?";

        // Shows the driver's error, or its reading, only when the stored reading was taken for the
        // current Target; otherwise it shows the reading-in-progress text until ReadNvidiaAsync
        // stores a matching result.
        NvidiaPreview = ShowNvidiaControls
            ? _nvidia is (var target, var reading, var error) && Equals(target, Target)
                ? error ?? NvidiaText(reading!, cap)
                : Loc.T("Reading the NVIDIA driver…")
            : string.Empty;

        FortnitePreview = _fortniteFile is { } && _fortniteBytes is { } fortnite
            ? $"FrameRateLimit: {CurrentFortnite(fortnite)} → {cap}"
            : string.Empty;

        Cs2Preview = _cs2File is { } ? Cs2Text() : string.Empty;
    }

    private string Cs2Text()
    {
        // There are three states: no bytes gives "no file yet", a file without the cvar gives "not
        // set", and otherwise the cvar's raw text is shown.
        var current = _cs2Bytes is { } bytes ? CfgDocument.Parse(bytes).Get(FpsMaxCvar)
            ?? Loc.T("not set") : Loc.T("no file yet");
        // A cap of 0 is spelled out as unlimited; any other value shows as invariant digits.
        var cap = Cap == 0 ? Loc.T("0 (unlimited)") : Cap.ToString(CultureInfo.InvariantCulture);
        return Loc.T($"fps_max in autoexec.cfg: {current} → {cap}");
    }

    private string NvidiaText(DrsReading reading, string cap)
    {
        // A value set in this profile is shown directly. Otherwise Global, or an existing profile,
        // shows the Global value from the reading (0 when absent), and a program without a profile
        // says one will be created.
        var now = reading.SetHere
            ? NvidiaDrsHandler.ValueText(MaxFrameRateSettingId, reading.Value ?? 0)
            : Target.IsGlobal || reading.ProfileFound
                ? Loc.T($"not set here (Global: {NvidiaDrsHandler.ValueText(MaxFrameRateSettingId, reading.Value ?? 0)})")
                : Loc.T("not set (no NVIDIA profile yet; one will be created)");

        // Global and an application's profile are different places in the driver, so
        // "Global" is only ever said for Global itself.
        var where = Target.IsGlobal
            ? Loc.T("Global settings")
            : reading.ProfileName is { } profile
                ? Loc.T($"{SelectedProgram.Label} (NVIDIA profile \"{profile}\")")
                : SelectedProgram.Label;
        // A cap of 0 reads as Off in the driver's terms.
        var later = Cap == 0 ? Loc.T("Off") : cap;
        return Loc.T($"{where} › Max Frame Rate: {now} → {later}");
    }

    /// <summary>Whether a backup of this change has been applied but not yet restored.</summary>
    private void UpdateRestoreState()
    {
        // Restore is offered for the current profile only, and only while the driver controls are
        // shown; V-Sync needs a backup for any target at all.
        CanRestoreNvidia = ShowNvidiaControls && Has(NvidiaId, NvidiaTargetKey);
        CanRestoreFortnite = _fortniteFile is { } fortnite && Has(FortniteId, FortniteKey(fortnite));
        CanRestoreCs2 = _cs2File is { } cs2 && Has(Cs2Id, Cs2Key(cs2));
        CanRestoreVsync = ShowNvidiaControls
            && _outstanding.TryGetValue(VsyncId, out var vsync) && vsync.Count > 0;
    }

    /// <summary>
    /// A tweak missing from the map counts as having no backup. Keys are compared
    /// case-insensitively.
    /// </summary>
    private bool Has(TweakId id, string targetKey)
        => _outstanding.TryGetValue(id, out var targets)
            && targets.Any(target => string.Equals(target, targetKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The INI value is parsed as an invariant float and rounded to even: "143.5" gives 144 and
    /// "142.5" gives 142. A missing key or text that is not a number shows as not set.
    /// </summary>
    private static string CurrentFortnite(byte[] bytes)
        => IniDocument.Parse(bytes).Get(FortniteSection, FrameRateLimitKey) is { } text
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? FrameCap.Text((int)Math.Round(value)) : Loc.T("not set");

    partial void OnSelectedPresetChanged(CapPresetOption value)
    {
        UpdatePreviews();
        // Only Unlimited looks for every other cap.
        if (_loaded)
            Track(ReadUncapAsync());
    }
    /// <summary>
    /// A custom value only changes the previews; nothing is read again.
    /// </summary>
    partial void OnCustomCapChanged(string value) => UpdatePreviews();
    partial void OnSelectedProgramChanged(ProgramChoice value)
    {
        // The stored driver reading now belongs to the old target, so the NVIDIA preview shows the
        // reading text until the new read lands.
        UpdatePreviews();
        // Restore is offered per profile, so recheck it for the new choice.
        UpdateRestoreState();
        if (_loaded && ShowNvidiaControls)
            Track(ReadNvidiaAsync());
        // The uncap plan depends on Target, so it is read again for the new program while
        // Unlimited is selected.
        if (_loaded && IsUnlimited)
            Track(ReadUncapAsync());
    }
}
