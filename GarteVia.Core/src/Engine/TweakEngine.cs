/*
 * Records returned by the engine: run results with per-tweak outcomes, per-tweak status, and a
 * report of interrupted work.
 */
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed record EngineRunResult(
    EngineRunStatus Status,
    IReadOnlyList<TweakOutcome> Outcomes,
    bool RestartNeeded,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Carries no outcomes and no restart; the message becomes the only warning.
    /// </summary>
    public static EngineRunResult Refused(EngineRunStatus status, string message) =>
        new(status, Array.Empty<TweakOutcome>(), false, new[] { message });
}

public sealed record TweakStatusResult(
    TweakId Id,
    TweakStatus Status,
    string? Advisory = null,
    bool HasUndo = false,
    string? Note = null,
    ManualSetting? Manual = null);

public sealed record InterruptedItem(string Id, string Name, string Description);

public sealed record RecoveryReport(IReadOnlyList<InterruptedItem> Items, int UnreadableBackups)
{
    /// <summary>
    /// Only interrupted items make recovery needed; unreadable backups alone do not.
    /// </summary>
    public bool IsNeeded => Items.Count > 0;
}
