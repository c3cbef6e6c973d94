using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;

namespace GarteVia.Presentation.Services;

/// <summary>Whether extreme tweaks are shown, persisted through <see cref="SettingsStore"/> and passed
/// on to the <see cref="TweakEngine"/>.</summary>
public sealed class ExtremeTweaksSetting
{
    readonly SettingsStore _store;
    readonly TweakEngine _engine;

    /// <summary>Reads what <paramref name="store"/> holds as to whether extreme tweaks are shown, and
    /// pushes it onto <paramref name="engine"/> at once.</summary>
    public ExtremeTweaksSetting(SettingsStore store, TweakEngine engine)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        IsOn = store.Load().ShowExtremeTweaks;
        // Pushed at construction so the engine matches the stored setting before any Set call.
        engine.ExtremeTweaksEnabled = IsOn;
    }

    /// <summary>Whether extreme tweaks are currently shown.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Raised only when a <see cref="Set"/> call actually changes <see cref="IsOn"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>Turns extreme tweaks on or off, passing the change to the engine, persisting it and
    /// reporting it to <see cref="Changed"/>, unless <paramref name="on"/> matches the current value
    /// already (no change, no event).</summary>
    public void Set(bool on)
    {
        // Equal values return early: no engine update, no save and no Changed event.
        if (on == IsOn) return;
        IsOn = on;
        // The engine is updated before saving, so it already reflects the new value even if the
        // save throws.
        _engine.ExtremeTweaksEnabled = on;
        // Loading fresh before saving keeps settings changed elsewhere since construction.
        _store.Save(_store.Load() with { ShowExtremeTweaks = on });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
