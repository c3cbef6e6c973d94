using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.Cards;

/// <summary>
/// Drives a single dismissible banner that tells the player when their graphics driver is out of
/// date. Everything is local: nothing is fetched or downloaded, so this stays nothing more
/// than a pointer to the recommended driver.
/// </summary>
/// <remarks>
/// <para>
/// The dismissal is remembered against a (GPU + installed driver) key rather than a plain flag, so
/// the banner returns once the installed driver changes.
/// </para>
/// </remarks>
public sealed class DriverNotice
{
    private readonly SettingsStore _settings;

    /// <summary>Identifies this <em>particular</em> notice; null when there is nothing to say.</summary>
    private readonly string? _key;

    public string Title { get; } = string.Empty;
    public string Message { get; } = string.Empty;

    public DriverNotice(ISystemSnapshot system, SettingsStore settings, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(time);

        _settings = settings;

        // Today's date, not the snapshot's (which is fixed for the run), so a driver that came out after
        // the app launched is still judged against the current day.
        var today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);

        // Only the first Warning advice is taken; with none, Recommendation stays null and the
        // notice never shows.
        Recommendation = DriverAdvice.For(system.Current, today)
            .FirstOrDefault(r => r.Status == HardwareTipKind.Warning);

        if (Recommendation is { } r)
        {
            // Keying on GPU and installed driver means a stored dismissal stops matching once
            // either changes, so the notice returns.
            _key = $"{r.Gpu}@{r.Installed}";
            Title = Loc.T("Your graphics driver is likely out of date");
            Message = $"{r.StatusText} {Loc.T($"Recommended for your {r.Gpu}: {r.Recommended}. Nothing is downloaded for you.")}";
        }
    }

    /// <summary>The recommendation this notice is about, or null when there is nothing to say.</summary>
    public DriverRecommendation? Recommendation { get; }

    /// <summary>
    /// Read from the store on every call, so a dismissal saved elsewhere takes effect without
    /// rebuilding this object.
    /// </summary>
    public bool IsVisible => _key is not null && _settings.Load().DriverNoticeDismissed != _key;

    public void Dismiss()
    {
        // With nothing to say there is no key, so nothing is saved and any earlier dismissal is
        // kept.
        if (_key is null) return;
        // Writes a copy of the loaded settings with only the dismissed key replaced, keeping every
        // other setting as loaded.
        _settings.Save(_settings.Load() with { DriverNoticeDismissed = _key });
    }
}
