/*
 * Builds a request that removes frame-rate caps and V-Sync for a chosen NVIDIA driver target and
 * for games whose settings can be found. Each section first checks that its GPU, game or settings
 * file is present. It then records a tweak id, an option string and a localized line describing
 * where the change applies. A global selection counts as every game, and it also sweeps other
 * NVIDIA profiles that set a frame cap or V-Sync. The result pairs the ApplyRequest with those
 * description lines.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Games;

public static class Uncapped
{
    public static UncapPlan Plan(IMachineReader machine, SystemInfo system, DrsTarget selected)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(selected);

        var tweaks = new List<TweakId>();
        var options = new Dictionary<TweakId, string>();
        var places = new List<string>();
        // Options are keyed by id, so a repeated id overwrites its option while tweaks and places
        // both grow.
        void add(TweakId id, string option, string place)
        {
            tweaks.Add(id); options[id] = option; places.Add(place);
        }

        // NVIDIA changes are planned only when an NVIDIA GPU is present and the driver reader
        // reports no Unavailable reason.
        if (system.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia) && machine.Nvidia.Unavailable is null)
        {
            var maxFrames = new List<DrsTarget> { selected };
            var vsync = new List<DrsTarget> { selected };
            // Only a global selection sweeps per-game profiles: any non-zero max frame rate, and
            // V-Sync values accepted by VerticalSyncCaps.
            if (selected.IsGlobal)
            {
                maxFrames.AddRange(ProfilesWith(machine, NvidiaSettingIds.MaxFrameRate, v => v != 0));
                vsync.AddRange(ProfilesWith(machine, NvidiaSettingIds.VerticalSync, NvidiaSettingIds.VerticalSyncCaps));
            }
            var goal = selected.IsGlobal ? Loc.T("Global settings") : KnownGames.NameFor(selected.Program);
            // Counts distinct other programs across both lists, ignoring case. For example, a.exe
            // capped plus a.exe and b.exe with V-Sync gives 2, shown as "and 2 game profiles".
            var others = Distinct(maxFrames.Concat(vsync)).Where(t => !t.IsGlobal && !Same(t, selected)).Select(t => t.Program.ToUpperInvariant()).Distinct().Count();
            var where = others == 0 ? Loc.T($"NVIDIA ({goal}): Max Frame Rate and V-Sync off")
                                     : Loc.T(others, $"NVIDIA ({goal} and {others} game profile): Max Frame Rate and V-Sync off", $"NVIDIA ({goal} and {others} game profiles): Max Frame Rate and V-Sync off");
            // Every max-frame target is set to 0.
            add(FrameCapTweaks.NvidiaMaxFrameRate.Id, NvidiaCapOption.ToOption(Distinct(maxFrames).Select(t => new NvidiaCapOption(0, t.Program))), where);
            // The V-Sync tweak adds no place entry because the NVIDIA line above covers both, so
            // tweaks and places can differ in length.
            tweaks.Add(FrameCapTweaks.NvidiaVsyncOff.Id);
            options[FrameCapTweaks.NvidiaVsyncOff.Id] = NvidiaVsyncOffTweak.OptionFor(Distinct(vsync));
        }

        // The settings path is resolved for the interactive user, so this is skipped when the
        // session user differs.
        if (For(selected, "FortniteClient-Win64-Shipping.exe") && !system.Session.UserMismatch)
        {
            var file = Fortnite.SettingsFile(machine.GameFiles.InteractiveUser);
            if (file is { } f && machine.GameFiles.FileExists(f))
                add(GameTweaks.FortniteSettings.Id, new FortniteChoices(FrameRateLimit: 0, VSync: false).ToOption(), Loc.T("Fortnite: frame limit Unlimited, V-Sync off"));
        }

        if (For(selected, "cs2.exe"))
        {
            // fps_max depends only on finding an autoexec file; the V-Sync change is checked
            // separately against game files.
            if (CounterStrike2.AutoexecFile(machine) is not null)
                add(FrameCapTweaks.Cs2FpsMax.Id, "0", Loc.T("Counter-Strike 2: fps_max 0 (unlimited)"));
            if (GameFileGames.Cs2.FilesOn(machine, system).Count > 0)
                add(GameFileTweaks.Cs2.Id, GameFileChoices.ToOption(new Dictionary<string, string> { ["vsync"] = "0" }), Loc.T("Counter-Strike 2: V-Sync off"));
        }

        if (For(selected, "RainbowSix.exe") && GameFileGames.Siege.FilesOn(machine, system).Count > 0)
            add(GameFileTweaks.Siege.Id, GameFileChoices.ToOption(new Dictionary<string, string> { ["fps-limit"] = "0", ["vsync"] = "0" }), Loc.T("Rainbow Six Siege: frame limit Unlimited, V-Sync off"));

        return new UncapPlan(new ApplyRequest(tweaks, Options: options), places);
    }

    /// <summary>
    /// A global selection matches every game, so all game sections run.
    /// </summary>
    private static bool For(DrsTarget selected, string exe)
        => selected.IsGlobal || string.Equals(DrsTarget.FileNameOf(selected.Program), exe, StringComparison.OrdinalIgnoreCase);

    private static bool Same(DrsTarget a, DrsTarget b) => string.Equals(a.Program, b.Program, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the first target per program, ignoring case; null programs share one key.
    /// </summary>
    private static List<DrsTarget> Distinct(IEnumerable<DrsTarget> targets) => [.. targets.DistinctBy(t => t.Program?.ToUpperInvariant())];

    /// <summary>
    /// Each matching profile becomes a target for its first program only.
    /// </summary>
    private static IEnumerable<DrsTarget> ProfilesWith(IMachineReader machine, uint settingId, Func<uint, bool> caps)
        => machine.Nvidia.UserSettings(settingId).Where(u => !u.IsGlobal && caps(u.Value) && u.Programs.Count > 0).Select(u => new DrsTarget(u.Programs[0]));
}
