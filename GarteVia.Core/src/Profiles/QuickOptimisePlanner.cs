/*
 * Builds the quick optimise plan from a machine report, the tweak catalog, the user's plan tier
 * and optional per-tweak states. Plan walks the groups in a fixed order (power, gaming, input,
 * network, storage, privacy, cleaner Windows) and asks a private Picker for each row. Picker
 * resolves ids against the catalog, drops ineligible or unavailable tweaks, and claims each tweak
 * for the first row that takes it, so call order decides ownership. StatesFrom turns a dry-run
 * ChangePlan into a map with the same shape as the input's States, and Pc builds the facts row
 * from the same SystemInfo.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Builds quick optimise's list: the picks that suit this machine, grouped, each with its
/// reason. The picks are filtered against the catalog we were handed, tweak by tweak, so a
/// tweak missing from it is missing from the list too.
/// </summary>
public static class QuickOptimisePlanner
{
    public const string ProfileId = "quick-optimise";

    /// <summary>
    /// Ids for the cleaner-windows switch row. The list is scanned again at the end of Plan for
    /// tweaks that must be set by hand; Add rejects those, so each id ends up either on the switch
    /// row or on its own manual row.
    /// </summary>
    public static IReadOnlyList<string> CleanerWindowsIds { get; } = new[]
    {
        "gen.tips-off",
        "gen.widgets-off",
        "gen.ads-suggestions-off",
        "gen.suggested-app-installs-off",
        "gen.device-metadata-off",
        "gen.feedback-prompts-off",
    };

    // 8 GB or less, compared against MemoryInfo.TotalGb.
    public const double LowMemoryGb = 8.5;

    /// <summary>"net.background-downloads-limit"'s "50". Integer percent.</summary>
    public const string BackgroundDownloadPercent = "50";

    /// <summary>
    /// Each candidate row is only a request: Picker.Add returns without a row when no listed tweak
    /// survives its filters, so conditions here only narrow the list further.
    /// </summary>
    public static QuickOptimisePlan Plan(QuickOptimiseInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var s = input.System;
        var notes = new List<string>();
        var picker = new Picker(input);

        // Power. The X3D branch doesn't plan a power plan at all.
        if (s.Cpu.IsDualCcdX3D)
            notes.Add(Loc.T("Ryzen X3D with two CCDs: your power plan stays as it is, so games keep to the cache cores."));
        else if (!s.IsLaptopLike)
            picker.Add("power-plan", QuickGroup.Power, "zap",
                Loc.T("Ultimate Performance plan"),
                Loc.T("Because this is a desktop: the processor stays quick when a game needs it."),
                ["fps.ultimate-performance"], true);
        else
            picker.Add("power-plan", QuickGroup.Power, "battery-charging",
                Loc.T("Combo's Laptop plan"),
                Loc.T("Because this is a laptop: quick on the charger, cooler and quieter on battery."),
                ["gen.combos-laptop-plan"], true);

        // The laptop note is added whatever the CPU branch chose, so a laptop with a dual-CCD X3D
        // chip gets both notes.
        if (s.IsLaptopLike)
            notes.Add(Loc.T("Laptop: picks that keep the battery in mind."));

        // Gaming.
        picker.Add("game-mode", QuickGroup.Gaming, "gamepad-2",
            Loc.T("Game Mode on"),
            Loc.T("Games get priority over background work."),
            ["fps.game-mode-on"], true);

        // Placed here so the frame cap row, when there is one, sits between Game Mode and GPU
        // scheduling.
        AddFrameCap(picker, s);
        // Added on every machine; whether the card supports it is left to the tweak's IsApplicable
        // check inside Add.
        picker.Add("gpu-scheduling", QuickGroup.Gaming, "circuit-board",
            Loc.T("Hardware GPU scheduling"),
            Loc.T("Because your graphics card supports it."),
            ["fps.hags-on"], true);

        // Any adapter counts here, physical or not, unlike the frame cap which only looks at
        // physical cards.
        if (s.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia))
            picker.Add("nvidia-refresh-rate", QuickGroup.Gaming, "monitor",
                Loc.T("NVIDIA: highest refresh rate"),
                Loc.T("Because you have an NVIDIA graphics card: fullscreen games run at your monitor's highest refresh rate."),
                ["hw.nvidia-highest-refresh-rate"], true);

        if (!s.IsLaptopLike)
            picker.Add("power-throttling", QuickGroup.Gaming, "cpu",
                Loc.T("Power throttling off"),
                Loc.T("Because this is a desktop: background programs aren't slowed down."),
                ["fps.power-throttling-off"], true);

        // Passed as on by default, but Add turns that off when any listed tweak carries the
        // PersonalPreference flag.
        picker.Add("background-apps", QuickGroup.Gaming, "app-window",
            Loc.T("Background apps off"),
            Loc.T("Windows apps stop running in the background. Off unless you tick it: some stop sending notifications."),
            ["fps.background-apps-off"], true);

        // TotalBytes > 0 keeps an unreported memory size out, since its TotalGb would pass the
        // low-memory test. A TotalGb of 7.9 qualifies; 16 does not.
        if (s.Memory.TotalGb <= LowMemoryGb && s.Memory.TotalBytes > 0)
        {
            // Rounds away from zero in the current culture, so 7.5 reads as "8".
            var gb = Gb(s.Memory);
            var reason = Loc.T($"Because this PC has {gb} GB of memory: closed browsers stop running, leaving more for your game.");
            picker.Add("browsers", QuickGroup.Gaming, "globe",
                Loc.T("Browsers in the background off"),
                reason,
                ["gen.edge-background-off", "app.chrome-optimise", "app.brave-optimise"],
                true, several: true);
        }

        picker.Add("game-dvr", QuickGroup.Gaming, "circle-dot",
            Loc.T("Game DVR off"),
            Loc.T("Stops Game Bar recording in the background. Off unless you tick it: you may use it."),
            ["fps.game-dvr-off"], true);

        // Input.
        picker.Add("mouse-acceleration", QuickGroup.Input, "mouse",
            Loc.T("Mouse acceleration off"),
            Loc.T("For consistent aim. Off unless you tick it: it changes how your mouse feels."),
            ["input.mouse-acceleration-off"], true);
        picker.Add("accessibility-shortcuts", QuickGroup.Input, "keyboard",
            Loc.T("Accessibility shortcuts off"),
            Loc.T("So pressing Shift five times in a game doesn't bring up Sticky Keys."),
            ["input.accessibility-shortcuts-off"], true);

        // Network.
        if (!s.IsLaptopLike && s.Network?.PrimaryEthernet is not null)
            picker.Add("ethernet-power", QuickGroup.Network, "ethernet-port",
                Loc.T("Ethernet power saving off"),
                Loc.T("Because you're on a network cable. Your internet drops for a few seconds while it's set."),
                ["net.adapter-power-saving-off", "net.energy-efficient-ethernet-off"], true, several: true);
        // Independent of the Ethernet check, so a desktop with both adapters gets both rows.
        if (!s.IsLaptopLike && s.Network?.PrimaryWifi is not null)
            picker.Add("wifi-power", QuickGroup.Network, "wifi",
                Loc.T("Wi-Fi power saving off"),
                Loc.T("Because you're on Wi-Fi. Your internet drops for a few seconds while it's set."),
                ["net.wifi-power-saving-off", "net.wifi-roaming-lowest"], true, several: true);

        // The 50% background-downloads limit and Delivery Optimization off share one pick.
        picker.Add("background-downloads", QuickGroup.Network, "download",
            Loc.T("Limit background downloads"),
            Loc.T("So Windows Update doesn't fill your connection while you play: half of it at most."),
            ["net.background-downloads-limit", "inet.delivery-optimization-off"],
            true, several: true,
            options: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["net.background-downloads-limit"] = BackgroundDownloadPercent,
            });

        // Storage: one pick for every hard drive.
        IReadOnlyList<DriveFact> hardDrives = input.Drives?.Where(d => d.IsHardDrive).ToList() ?? [];
        // Hard drives found, even if every letter is blank, give a normal row; the reason text
        // handles an empty letter list.
        if (hardDrives.Count > 0)
        {
            // Blank letters are dropped, and duplicates compared without case, so "c" and "C"
            // count once; sorting makes the sentence read C, D, E.
            var letters = hardDrives.Select(d => d.Letter)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When no drive is a hard drive but the list was read, neither branch runs and no
            // storage row appears.
            picker.Add("hard-drives", QuickGroup.Storage, "hard-drive",
                Loc.T("Hard drives never spin down"),
                HardDriveReason(letters),
                ["hw.disk-idle-off"], true);
        }
        else if (input.DrivesUnknown && input.Drives is null)
        {
            // Only when the drives couldn't be read at all; unknown makes every tweak on this row
            // report CouldNotCheck, so it is never offered as a change or shown as already set.
            picker.Add("hard-drives", QuickGroup.Storage, "hard-drive",
                Loc.T("Hard drives never spin down"),
                Loc.T("Your drives couldn't be read, so this is left as it is."),
                ["hw.disk-idle-off"], true, unknown: true);
        }

        // Privacy: every tweak in the catalog whose benefit is less tracking.
        picker.Add("privacy", QuickGroup.Privacy, "eye-off",
            Loc.T("Less tracking"),
            Loc.T("Windows and your apps send less about how you use them."),
            input.Tweaks.Where(t => t.Benefit == TweakBenefit.LessTracking).Select(t => t.Id.Value).ToList(),
            true, several: true);

        // Runs after privacy, so any cleaner id that also has the LessTracking benefit already
        // belongs to the privacy row and is skipped here.
        picker.Add("cleaner-windows", QuickGroup.CleanerWindows, "sparkles",
            Loc.T("Cleaner Windows"),
            Loc.T("Fewer tips, ads and suggested apps."),
            CleanerWindowsIds, true, several: true);

        // The cleaner-windows tweaks that are set by hand here get a row each.
        var cleanerTweaks = CleanerWindowsIds.Select(id => input.Tweaks.FirstOrDefault(x => x.Id.Value == id)).OfType<ITweak>();
        // These are the cleaner tweaks whose Manual is non-null, exactly the ones Add refused;
        // AddManual doesn't consult the claimed set.
        foreach (var manual in cleanerTweaks.Where(t => !RetiredTweaks.IsExperimental(t) && !RetiredTweaks.IsRetired(t) && t.IsApplicable(s).IsApplicable).Select(t => t.Manual(s)).OfType<ManualSetting>())
            picker.AddManual(QuickGroup.CleanerWindows, "layout-grid", manual);

        // Pc reads the same SystemInfo, so the facts row matches the machine the picks were made
        // for.
        return new QuickOptimisePlan(Pc(input), notes, picker.Picks);
    }

    /// <summary>What a dry run decided, per tweak.</summary>
    public static IReadOnlyDictionary<TweakId, QuickTweakState> StatesFrom(ChangePlan dryRun)
    {
        // Planned tweaks are recorded first and skips second, so when an id appears in both, the
        // skip wins.
        ArgumentNullException.ThrowIfNull(dryRun);
        var map = new Dictionary<TweakId, QuickTweakState>();
        foreach (var p in dryRun.Tweaks)
            map[p.Id] = QuickTweakState.WouldChange;
        foreach (var s in dryRun.Skipped)
        {
            // Skipped entries carry string ids; any that fail to parse are left out of the map and
            // read as Unknown later.
            if (!TweakId.TryParse(s.Id, out var id))
                continue;
            // Every skip reason other than AlreadySet is reported as Unavailable, which makes Add
            // drop that tweak entirely.
            map[id] = s.Reason == SkipReason.AlreadySet ? QuickTweakState.AlreadySet : QuickTweakState.Unavailable;
        }
        return map;
    }

    // The frame cap pick, only offered above 60 Hz.
    private static void AddFrameCap(Picker picker, SystemInfo s)
    {
        // No refresh reading, or 60 Hz or less, gives no frame cap row. At 144 Hz the cap comes
        // from FrameCap.SyncSafe(144).
        if (MainRefreshHz(s) is not { } hz || hz <= 60)
            return;
        var cap = FrameCap.SyncSafe(hz);
        var name = Loc.T($"Frame cap {cap.ToString(System.Globalization.CultureInfo.InvariantCulture)} FPS");
        var reason = Loc.T("Smoother with G-Sync/FreeSync.");
        // Only physical adapters decide the vendor branch below.
        var gpus = s.Gpus.Where(g => g.IsPhysical).ToList();

        // NVIDIA's own cap tweak, unticked.
        if (gpus.Any(g => g.Vendor == GpuVendor.Nvidia))
        {
            // NVIDIA takes precedence: a machine with both NVIDIA and AMD cards gets the tweak,
            // not steps. The row starts unticked.
            var id = FrameCapTweaks.NvidiaMaxFrameRate.Id;
            // The cap is passed as an explicit option, so Add doesn't fall back to the tweak's
            // default choice.
            var chosen = new NvidiaCapOption(cap, null).ToOption();
            picker.Add("frame-cap", QuickGroup.Gaming, "gauge",
                name, reason, [id.Value],
                false, options: new Dictionary<string, string>(StringComparer.Ordinal) { [id.Value] = chosen });
            return;
        }
        // AMD and Intel cards get steps to follow instead of a tweak.
        if (gpus.Any(g => g.Vendor == GpuVendor.Amd))
        {
            // Steps rows are gated on the FPS limiter's plan tier rather than on any tweak's tier.
            picker.AddSteps("frame-cap", QuickGroup.Gaming, "gauge",
                name, Loc.T($"{reason} AMD cards set it in AMD Software: Steps shows how."),
                DriverSteps.Amd(cap));
            return;
        }
        // A physical card of any other vendor, or none, leaves no frame cap row.
        if (gpus.Any(g => g.Vendor == GpuVendor.Intel))
            picker.AddSteps("frame-cap", QuickGroup.Gaming, "gauge",
                name, Loc.T($"{reason} Intel graphics set it in Intel Graphics Software or in the game: Steps shows how."),
                DriverSteps.Intel(cap));
    }

    /// <summary>The main monitor's refresh rate (or the first monitor's), or the machine's own
    /// reading when no monitor reports one.</summary>
    public static double? MainRefreshHz(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // The main monitor is preferred, else the first listed; if that one reports zero, other
        // monitors are not tried.
        var monitor = system.Monitors.FirstOrDefault(m => m.IsMain) ?? system.Monitors.FirstOrDefault();
        if (monitor is { RefreshHz: > 0 } real)
            return real.RefreshHz;
        // Otherwise PrimaryRefreshRateHz is returned as it stands, null when it is null.
        return system.PrimaryRefreshRateHz is { } fallback ? fallback : null;
    }

    // "Because drives C, D and E are hard drives".
    private static string HardDriveReason(IReadOnlyList<string> letters) => letters.Count switch
    {
        0 => Loc.T("Because this PC has a hard drive: games on it open without a spin-up wait."),
        1 => Loc.T($"Because drive {letters[0]} is a hard drive: games on it open without a spin-up wait."),
        _ => Loc.T($"Because drives {string.Join(", ", letters.Take(letters.Count - 1))} and {letters[^1]} are hard drives: games on them open without a spin-up wait."),
    };

    /// <summary>
    /// Used both in the low-memory reason and in the facts row, so both show the same whole number.
    /// </summary>
    private static string Gb(MemoryInfo memory)
        => Math.Round(memory.TotalGb, MidpointRounding.AwayFromZero)
            .ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    // The facts row, read from the same machine report the picks were made on. The graphics
    // line prefers a physical, discrete card.
    private static IReadOnlyList<QuickPcFact> Pc(QuickOptimiseInput input)
    {
        var s = input.System;
        // With no DeviceName mapping given, names are shown as reported.
        var device = input.DeviceName ?? (n => n);

        // Ordering by IsDiscrete puts a physical discrete card before a physical integrated one;
        // with no physical card, the first adapter of any kind is used.
        var gpu = s.Gpus.Where(g => g.IsPhysical).OrderByDescending(g => g.IsDiscrete).FirstOrDefault()
                  ?? s.Gpus.FirstOrDefault();
        var refresh = MainRefreshHz(s);

        // A missing network report or active adapter falls to the default arm and reads "Not
        // connected".
        var connection = s.Network?.Active?.Kind switch
        {
            AdapterKind.Ethernet => new QuickPcFact("ethernet-port", Loc.T("Connection"), "Ethernet"),
            AdapterKind.WiFi => new QuickPcFact("wifi", Loc.T("Connection"), "Wi-Fi"),
            AdapterKind.Other => new QuickPcFact("network", Loc.T("Connection"), Loc.T("Other")),
            _ => new QuickPcFact("network", Loc.T("Connection"), Loc.T("Not connected")),
        };

        var unknown = Loc.T("Unknown");
        return
        [
            new QuickPcFact("cpu", Loc.T("Processor"), device(s.Cpu.Name)),
            new QuickPcFact("gpu", Loc.T("Graphics"), gpu is null ? unknown : device(gpu.Name)),
            new QuickPcFact("memory-stick", Loc.T("Memory"), s.Memory.TotalBytes == 0 ? unknown : Loc.T($"{Gb(s.Memory)} GB")),
            new QuickPcFact("monitor", Loc.T("Main monitor"),
                refresh is { } hz ? Loc.T($"{Math.Round(hz, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture)} Hz") : unknown),
            connection,
        ];
    }

    // One row per pick; a tweak goes on one row at most.
    private sealed class Picker
    {
        /// <summary>
        /// The input supplies the catalog, plan tier, states and manual-done keys that every row is
        /// judged against.
        /// </summary>
        private readonly QuickOptimiseInput _input;
        /// <summary>
        /// If the catalog holds the same id twice, the first entry is used.
        /// </summary>
        private readonly Dictionary<string, ITweak> _byId;
        /// <summary>
        /// Ids already claimed by an earlier row, shared across every call to Add.
        /// </summary>
        private readonly HashSet<string> _used = new(StringComparer.Ordinal);
        public Picker(QuickOptimiseInput input)
        {
            _input = input;
            _byId = input.Tweaks.GroupBy(t => t.Id.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        }

        public List<QuickPick> Picks { get; } = [];

        /// <summary>A row with steps to follow instead of a tweak to apply, gated at the frame
        /// limiter's tier.</summary>
        public void AddSteps(string key, QuickGroup group, string icon, string name, string reason, IReadOnlyList<string> steps)
        {
            // needed stays null when the user's plan already covers that tier; otherwise the row
            // names the tier required.
            var tier = Plans.TierOf(PlanFeature.FpsLimiter);
            TweakTier? needed = tier <= _input.Plan ? null : tier;
            Picks.Add(new QuickPick(key, group, icon, name, reason,
                [], false, needed, 0, false, false, false,
                QuickPickKind.Steps, null, steps, null));
        }

        /// <summary>A row for a setting changed by hand; it applies nothing itself.</summary>
        public void AddManual(QuickGroup group, string icon, ManualSetting manual)
        {
            // A missing ManualDone set counts as not done, so the row shows the instruction text
            // rather than the done text.
            var done = _input.ManualDone?.Contains(manual.Key) ?? false;
            Picks.Add(new QuickPick(manual.Key, group, icon, manual.Name,
                done ? manual.DoneText : manual.Text,
                [], false, null, 0,
                done, false, false, QuickPickKind.Settings, null, null, manual));
        }

        /// <summary>
        /// The key identifies the row. ids lists candidate catalog ids, and options supplies a
        /// chosen value per id for tweaks that take a choice.
        /// </summary>
        public void Add(string key, QuickGroup group, string icon, string name, string reason, IReadOnlyList<string> ids, bool onByDefault = true, bool several = false, IReadOnlyDictionary<string, string>? options = null, bool unknown = false)
        {
            // Checked only affects how surviving tweaks are classed; the filter below uses the
            // real State, so an unknown row still drops tweaks reported Unavailable.
            QuickTweakState Checked(ITweak t) => unknown ? QuickTweakState.CouldNotCheck : State(t);

            // A tweak with a choice needs an option, either given or from DefaultOption; a
            // single-select choice without a given option is dropped.
            var tweaks = ids
                .Where(id => !_used.Contains(id))
                .Select(id => _byId.GetValueOrDefault(id))
                .OfType<ITweak>()
                .Select(t => (Tweak: t, Option: options?.GetValueOrDefault(t.Id.Value) ?? DefaultOption(t)))
                .Where(p => p.Tweak.Choice == null || p.Option is not null)
                .Where(p => Eligible(p.Tweak))
                .Where(p => State(p.Tweak) != QuickTweakState.Unavailable)
                .ToList();
            // An empty result adds no row and claims nothing, leaving those ids free for later
            // rows.
            if (tweaks.Count == 0)
                return;
            // Only tweaks that passed every filter are claimed; rejected ids stay available to
            // later rows.
            _used.UnionWith(tweaks.Select(p => p.Tweak.Id.Value));

            // Tier is checked with the chosen option, since an option can raise a tweak's tier.
            var covered = tweaks.Where(p => p.Tweak.TierFor(p.Option) <= _input.Plan).ToList();
            var aboveTier = tweaks.Except(covered).ToList();
            // Unknown and WouldChange both count as unset, so with no states given every covered
            // tweak is offered.
            var unset = covered.Where(p => Checked(p.Tweak) is not (QuickTweakState.AlreadySet or QuickTweakState.CouldNotCheck)).ToList();
            // Set only when nothing is left to apply and at least one covered tweak couldn't be
            // checked; that case swaps in the couldn't-check reason unless the row was already
            // marked unknown.
            var couldNotCheck = unset.Count == 0 && covered.Any(p => Checked(p.Tweak) == QuickTweakState.CouldNotCheck);

            // With nothing left to apply, the row points at the lowest tier among the tweaks the
            // plan doesn't cover.
            TweakTier? needed = unset.Count != 0 || couldNotCheck || aboveTier.Count <= 0
                ? null
                : aboveTier.Min(p => p.Tweak.TierFor(p.Option));
            // Read per tweak from the catalog: a personal preference never starts ticked.
            var personal = tweaks.Any(p => p.Tweak.Flags.HasFlag(TweakFlags.PersonalPreference));
            // Only offered tweaks carry their options; the dictionary is left off the row when
            // empty.
            var chosen = unset.Where(p => p.Option is not null).ToDictionary(p => p.Tweak.Id, p => p.Option!);
            // The row shows as already done only when nothing is unset, no higher tier is needed
            // and nothing went unchecked. For example, one covered tweak already set plus two
            // above the plan gives needed as the lower of their two tiers and a count of 2.
            Picks.Add(new QuickPick(key, group, icon, name,
                couldNotCheck && !unknown ? Loc.T("This couldn't be checked on your PC, so it's left as it is.") : reason,
                [.. unset.Select(p => p.Tweak.Id)],
                onByDefault && !personal,
                needed,
                needed is null ? 0 : aboveTier.Count,
                unset.Count == 0 && needed is null && !couldNotCheck,
                several,
                couldNotCheck,
                QuickPickKind.Switch,
                chosen.Count > 0 ? chosen : null,
                null,
                null));
        }

        // A multi-select choice's default: every value that doesn't start unticked.
        private static string? DefaultOption(ITweak t)
            => t.Choice is { MultiSelect: true } c
                ? TweakChoice.Join(c.Values.Where(v => !v.StartsUnticked).Select(v => v.Value))
                : null;

        /// <summary>
        /// Tweaks needing a manual step are excluded here; Plan adds those through AddManual
        /// instead.
        /// </summary>
        private bool Eligible(ITweak t)
            => !RetiredTweaks.IsExperimental(t)
               && !RetiredTweaks.IsRetired(t)
               && t.Category != TweakCategory.HighRisk
               && t.Risk == Risk.Safe
               && t.EffectiveRisk(_input.System) == Risk.Safe
               && t.IsApplicable(_input.System).IsApplicable
               && t.Manual(_input.System) is null;

        /// <summary>
        /// With no states supplied, every tweak reads Unknown, which counts as unset in Add.
        /// </summary>
        private QuickTweakState State(ITweak t)
            => _input.States is not null && _input.States.TryGetValue(t.Id, out var s) ? s : QuickTweakState.Unknown;
    }
}
