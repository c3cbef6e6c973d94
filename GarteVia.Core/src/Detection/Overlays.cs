using GarteVia.Core.Localization;

namespace GarteVia.Core.Detection;

/// <summary>
/// Recording and overlay software that costs FPS while you play, and
/// the Game Bar background recorder. None of this is something Combo's
/// Tweaks runs: we only name it and say where to stop it, so a low FPS
/// reading is not blamed on us.
/// </summary>
public static class Overlays
{
    /// <summary>
    /// The one switch that turns Game Bar's background recording off
    /// (Record what happened).
    /// </summary>
    public const string GameDvrTweak = "fps.game-dvr-off";

    // How each one shows up in the process list; matching is
    // case-insensitive.
    private static readonly Known[] List =
    [
        new(() => "Medal.tv", ["Medal"], true, () => Loc.T("Medal records clips in the background all the time, which costs some FPS. Close it while you play if you don't need clips.")),
        new(() => "Overwolf", ["Overwolf"], true, () => Loc.T("Overwolf apps draw over your game, and some record clips in the background. Close Overwolf while you play if you don't use them.")),
        new(() => Loc.T("NVIDIA overlay"), ["NVIDIA Overlay"], true, () => Loc.T("NVIDIA's in-game overlay is on. If its Instant Replay is on too, it records all the time and costs a few FPS. Press Alt+Z in a game to check.")),
        // Listed by name only, with no advice: their overlays cost little.
        new(() => "Discord", ["Discord"], false, () => ""),
        new(() => "Steam", ["steam"], false, () => ""),
        new(() => "RivaTuner", ["RTSS"], false, () => ""),
    ];

    /// <summary>
    /// Name and Advice are functions so the text is translated when checks are built, not when the
    /// class loads.
    /// </summary>
    private sealed record Known(Func<string> Name, string[] Processes, bool CostsFps, Func<string> Advice);

    /// <summary>
    /// The software that is open right now, and whether Game Bar is
    /// recording in the background. Found software gets a tip (and the
    /// DVR one links straight to the tweak); if nothing is found,
    /// a single confirmation card takes its place so the section is
    /// never empty. Recording that couldn't be read is left out,
    /// rather than claimed either way.
    /// </summary>
    public static IReadOnlyList<DetectionCheck> Checks(IReadOnlyCollection<string> running, bool? backgroundRecording)
    {
        ArgumentNullException.ThrowIfNull(running);
        // The set uses the case-insensitive comparer, so "Steam" and "steam" both match.
        var open = new HashSet<string>(running, StringComparer.OrdinalIgnoreCase);
        // A program is found if any one of its process names is running; duplicates in the input
        // collapse in the set.
        var found = List.Where(k => k.Processes.Any(open.Contains)).ToList();
        var area = Loc.T("Overlays and recorders");

        var checks = found
            .Where(k => k.CostsFps)
            .Select(k => new DetectionCheck(area, k.Name(), CheckStatus.Tip, k.Advice()))
            .ToList();
        // Only a definite true adds the card; false and null (unreadable) both add nothing, so an
        // unreadable setting is never reported either way.
        if (backgroundRecording == true)
        {
            checks.Add(new DetectionCheck(area, Loc.T("Xbox Game Bar"), CheckStatus.Tip,
                Loc.T("Game Bar records the last minutes of your game all the time (Record what happened). Turn it off in Settings › Gaming › Captures, or with the Game DVR off tweak."),
                GameDvrTweak));
        }
        // Any tip wins: programs that cost little are then not mentioned at all, and the
        // confirmation card appears only when there are no tips.
        if (checks.Count > 0) return checks;

        // Low-cost programs are named only in the confirmation card; with none open the card falls
        // back to the generic message.
        var notable = found.Where(k => !k.CostsFps).Select(k => k.Name()).ToList();
        return
        [
            new DetectionCheck(area, Loc.T("None that cost FPS"), CheckStatus.Ok,
                notable.Count == 0
                    ? Loc.T("Nothing is recording your game in the background or drawing over it.")
                    : Loc.T($"Open: {string.Join(", ", notable)}. Their in-game overlays cost little; turn them off in their settings if you never use them.")),
        ];
    }

    /// <summary>
    /// Whether Game Bar is recording in the background: historical
    /// capture is 1, and neither the per-app capture switch nor the
    /// Game DVR switch is 0. A missing switch does not stop it.
    /// </summary>
    public static bool BackgroundRecording(uint? historical, uint? appCapture, uint? gameDvr)
        => historical == 1 && appCapture != 0 && gameDvr != 0;
}
