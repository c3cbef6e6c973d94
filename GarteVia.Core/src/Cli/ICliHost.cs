using GarteVia.Core.Engine;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;

namespace GarteVia.Core.Cli;

/// <summary>
/// Everything <see cref="CliApplication"/> needs from the host it runs in: a place to write, and a place to put
/// a support bundle (the host says where — it knows Downloads/Desktop, the core doesn't).
/// </summary>
public interface ICliHost
{
    TextWriter Out { get; }
    TextWriter Error { get; }

    /// <summary>
    /// Write <paramref name="content"/> to <paramref name="fileName"/> in the user's Desktop or, failing
    /// that, Downloads folder, creating <paramref name="directory"/> inside it; create-new only, never a
    /// silent overwrite. Returns the absolute path written.
    /// </summary>
    string WriteUserFile(string directory, string fileName, string content);

    /// <summary>
    /// Ask the player for a short typed answer — one line, nothing stored.
    /// Null when there is no one to ask, or the
    /// player declined or ran out of time.
    /// </summary>
    string? Prompt(string question, TimeSpan? timeout = null) => null;

    /// <summary>Whether typed prompts can work at all (a console that isn't redirected).</summary>
    bool IsInteractive => false;
}

/// <summary>
/// Resolves the inventory (user presets + the Game Mode prefs file) and hands out sessions backed by the
/// real store, on every platform. Owned by the CLI host and the GUI.
/// </summary>
public interface ICliEngineFactory
{
    /// <summary>
    /// With readOnly set, the engine is asked for sessions that only read; ignoreOsGate defaults to
    /// false so the OS check applies unless a caller opts out.
    /// </summary>
    TweakEngine Create(IConfirmationService confirmations, bool readOnly, bool ignoreOsGate = false);
    SystemInfo System();
    bool EulaAccepted { get; }

    /// <summary>
    /// The default members return null so a host that lacks a feature need not implement it;
    /// callers must treat null as "not available here".
    /// </summary>
    CustomProfile? FindCustomProfile(string nameOrId) => null;
    IReadOnlyList<DriveFact>? Drives() => null;

    /// <summary>Where Quick Optimise's per-run restore information is kept (for the CLI's <c>run restore</c>).</summary>
    QuickOptimiseHistoryStore? QuickOptimiseHistory => null;

    /// <summary>
    /// The timer-resolution reading/override, or null where there is no privileged native authority (Linux) or
    /// it could not be loaded — the tweak then simply cannot run here.
    /// </summary>
    ITimerResolution? Timer => null;

    /// <summary>The deep-sleep probe, or null off Windows / when power-CFG cannot be loaded.</summary>
    ISleepProbe? SleepProbe => null;
}
