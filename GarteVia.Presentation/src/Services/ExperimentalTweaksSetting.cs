using GarteVia.Core.Abstractions;

namespace GarteVia.Presentation.Services;

/// <summary>Whether experimental tweaks are shown, persisted through <see cref="SettingsStore"/>.</summary>
public sealed class ExperimentalTweaksSetting
{
    readonly SettingsStore _store;

    /// <summary>Reads what <paramref name="store"/> holds as to whether experimental tweaks are
    /// shown.</summary>
    public ExperimentalTweaksSetting(SettingsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Loaded once here; later changes to the store made elsewhere are not seen until a new
        // instance is built.
        IsOn = store.Load().ShowExperimentalTweaks;
    }

    /// <summary>Whether experimental tweaks are currently shown.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Raised only when a <see cref="Set"/> call actually changes <see cref="IsOn"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>Turns showing experimental tweaks on or off, persisting the change, unless
    /// <paramref name="on"/> matches the current value already (no written change, no event).</summary>
    public void Set(bool on)
    {
        // Skipping equal values avoids a needless load and save and keeps Changed from firing
        // without a change.
        if (on == IsOn) return;
        IsOn = on;
        // Reloads before saving so other settings written since construction are kept rather than
        // overwritten by an old copy.
        _store.Save(_store.Load() with { ShowExperimentalTweaks = on });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
