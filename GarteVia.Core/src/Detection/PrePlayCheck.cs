using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;

namespace GarteVia.Core.Detection;

/// <summary>Watch-outs for a session, from one snapshot of the machine: Power, Power plan,
/// Game Mode, Network, Frame cap, Background programs busy, Monitored overlays.</summary>
public static class PrePlayCheck
{
    /// <summary>A background program holding at least this CPU share shows as a tip.</summary>
    public const double BusyPercent = 15;

    public static IReadOnlyList<DetectionCheck> Run(PrePlayFacts f)
    {
        ArgumentNullException.ThrowIfNull(f);

        var checks = new List<DetectionCheck>();
        // Only laptop-like machines get a power row, so desktops never show battery state.
        if (f.System.IsLaptopLike)
        {
            checks.Add(f.System.Power.OnBattery
                ? new DetectionCheck(Loc.T("Power"), Loc.T("On battery"), CheckStatus.Warning,
                    Loc.T("Most laptops slow down on battery to save power. Plug in before you play."))
                : new DetectionCheck(Loc.T("Power"), Loc.T("Plugged in"), CheckStatus.Good,
                    Loc.T("Plugged in: the laptop can run at full speed.")));
        }

        checks.Add(SmartDetection.PowerPlan(f.System));
        checks.Add(SmartDetection.GameMode(f.GameModeOn));
        checks.Add(SmartDetection.Network(f.System));
        checks.Add(FrameCap(f.Caps, f.System.PrimaryRefreshRateHz));
        checks.Add(Background(f.Busiest));

        // The overlay checks only run when the running programs are known.
        if (f.Running is { } runningOverlays)
        {
            checks.AddRange(Overlays.Checks(runningOverlays, f.BackgroundRecording));
        }

        // Order of rows follows the order they are added: power, plan, Game Mode, network, frame
        // cap, background, then overlays.
        return checks;
    }

    /// <summary>The frame cap as the player should see it: a cap is the answer, V-Sync is advice against it,
    /// and a cap above the monitor's own refresh is itself a tip.</summary>
    private static DetectionCheck FrameCap(IReadOnlyList<ActiveCap> caps, int? refreshHz)
    {
        // V-Sync is checked first so a V-Sync cap is reported even when a plain cap comes earlier
        // in the list.
        if (caps.FirstOrDefault(c => c.IsCapping && c.IsVsync) is { } vsync)
        {
            return new DetectionCheck(Loc.T("Frame cap"), $"{vsync.Value} · {vsync.Where}", CheckStatus.Tip,
                Loc.T("V-Sync holds FPS at your refresh rate. That's fine with G-SYNC; for the lowest input delay, FPS Limiter › Unlimited › Remove every cap turns it off."),
                PageKey: "fps-limiter");
        }

        // With no V-Sync cap, the first capping entry stands for all of them; later caps are not
        // shown.
        if (caps.FirstOrDefault(c => c.IsCapping) is not { } cap)
        {
            return new DetectionCheck(Loc.T("Frame cap"), Loc.T("None found"), CheckStatus.Tip,
                Loc.T("A cap a few FPS below your monitor's refresh rate keeps frame times even. FPS Limiter sets one."),
                PageKey: "fps-limiter");
        }

        // Falls back to Good whenever the cap or the refresh rate has no number, since neither can
        // be compared; a cap exactly equal to the refresh counts as Good too, and only a cap
        // strictly above it becomes a tip.
        return !cap.Fps.HasValue || !refreshHz.HasValue || cap.Fps.Value <= refreshHz.Value
            ? new DetectionCheck(Loc.T("Frame cap"), $"{cap.Value} · {cap.Where}", CheckStatus.Good,
                Loc.T("A steady cap keeps frame times even. Check it's a few FPS below your monitor's refresh rate."))
            : new DetectionCheck(Loc.T("Frame cap"), $"{cap.Value} · {cap.Where}", CheckStatus.Tip,
                AboveRefresh(refreshHz.Value), PageKey: "fps-limiter");
    }

    /// <summary>
    /// The suggested figure comes from Games.FrameCap.SyncSafe on the same refresh rate quoted in
    /// the sentence.
    /// </summary>
    private static string AboveRefresh(int hz) => Loc.T(
        $"It's above your monitor's {hz} Hz, so you never see the extra frames. A cap a few FPS below it ({Games.FrameCap.SyncSafe(hz)} FPS) gives the most even frame times; FPS Limiter sets one.");

    /// <summary>A busy background program is worth a mention; an idle machine is worth saying so.</summary>
    private static DetectionCheck Background(BusyProgram? busiest) =>
        busiest is { CpuPercent: >= BusyPercent } it
            ? new DetectionCheck(Loc.T("Background programs"),
                $"{it.DisplayName} · {it.CpuPercent.ToString("0", System.Globalization.CultureInfo.CurrentCulture)} %",
                CheckStatus.Tip,
                Loc.T("It's using a lot of your processor right now. Close it before you play if you don't need it."), PageKey: "dashboard")
            : new DetectionCheck(Loc.T("Background programs"), Loc.T("Nothing busy"), CheckStatus.Good,
                Loc.T("No other program is using much of your processor right now."));
}
