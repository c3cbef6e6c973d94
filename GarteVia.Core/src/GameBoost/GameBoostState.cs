using System.Text.Json;

using GarteVia.Core.Abstractions;

namespace GarteVia.Core.GameBoost;

/// <summary>What Game Boost changed and shut, so the same button can put it all back.</summary>
/// <param name="StartedUtc">When it was switched on.</param>
/// <param name="Tweaks">The tweaks that were switched, as their ids.</param>
/// <param name="ClosedApps">The full paths of the apps that were closed, so they can be opened again.</param>
/// <param name="TimerHeld">Whether the timer setting was taken.</param>
/// <param name="AutoGame">Set when the boost was switched on on its own for a game that had started.</param>
public sealed record GameBoostState(
    DateTimeOffset StartedUtc,
    IReadOnlyList<string> Tweaks,
    IReadOnlyList<string> ClosedApps,
    bool TimerHeld,
    string? AutoGame = null);

/// <summary>What Game Boost is set to do, remembered between runs.</summary>
public sealed record GameBoostSettings
{
    /// <summary>Switch the power plan.</summary>
    public bool PowerPlan { get; init; }

    /// <summary>Switch notifications off.</summary>
    public bool Notifications { get; init; }

    /// <summary>
    /// Whether to take the timer setting while the boost runs.
    /// </summary>
    public bool Timer { get; init; }

    /// <summary>Pause Windows Update.</summary>
    public bool PauseUpdates { get; init; }

    /// <summary>Open the closed apps again when Game Boost turns off.</summary>
    public bool ReopenApps { get; init; } = true;

    /// <summary>Apps to close.</summary>
    public IReadOnlyList<string> ClosePrograms { get; init; } = [];

    /// <summary>Switch Game Boost on by itself.</summary>
    public bool AutoStart { get; init; }

    /// <summary>
    /// The game whose start switches the boost on when AutoStart is set.
    /// </summary>
    public string? AutoGame { get; init; }
}

/// <summary>Where a started boost is remembered between runs.</summary>
public sealed class GameBoostStore
{
    // Camel-cased property names.
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IAppDataStore _store;
    private readonly AppPaths _paths;

    public GameBoostStore(IAppDataStore store, AppPaths paths)
    {
        _store = store;
        _paths = paths;
    }

    public GameBoostState? Load()
    {
        try
        {
            var bytes = _store.ReadAllBytes(_paths.GameBoostState);
            // A missing file means no boost is running.
            return bytes is null ? null : JsonSerializer.Deserialize<GameBoostState>(bytes, Options);
        }
        catch (JsonException)
        {
            // A corrupt file then reads as no boost running, so the saved changes can't be
            // restored from it.
            return null; // unreadable state is the same as no state.
        }
    }

    /// <summary>
    /// Written atomically so a crash mid-write can't leave half a state that Load would then
    /// discard.
    /// </summary>
    public void Save(GameBoostState state) =>
        _store.WriteAllBytesAtomic(_paths.GameBoostState, JsonSerializer.SerializeToUtf8Bytes(state, Options));

    public void Clear() => _store.Delete(_paths.GameBoostState);

    public GameBoostSettings LoadSettings()
    {
        try
        {
            var bytes = _store.ReadAllBytes(_paths.GameBoostSettings);
            // Deserialize can return null for a literal "null" file, so it falls back to defaults
            // too.
            return bytes is null ? new() : JsonSerializer.Deserialize<GameBoostSettings>(bytes, Options) ?? new();
        }
        catch (JsonException)
        {
            // Bad settings fall back to defaults, where ReopenApps is true and nothing is closed.
            return new();
        }
    }

    public void SaveSettings(GameBoostSettings settings) =>
        _store.WriteAllBytesAtomic(_paths.GameBoostSettings, JsonSerializer.SerializeToUtf8Bytes(settings, Options));
}
