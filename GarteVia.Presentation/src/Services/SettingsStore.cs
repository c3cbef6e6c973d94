using System.Text.Json;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Services;

/// <summary>Keeps <see cref="AppSettings"/> in the app-data store.</summary>
public sealed class SettingsStore(IAppDataStore store, AppPaths paths)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>The saved settings; the defaults when there are none yet, or when the file is unreadable
    /// (it is then set aside so the next save does not overwrite it).</summary>
    public AppSettings Load()
    {
        var bytes = store.ReadAllBytes(paths.Settings);
        if (bytes is null) return new AppSettings();
        if (Read(bytes) is { } settings) return settings;
        store.SetAside(paths.Settings);
        return new AppSettings();
    }

    /// <summary>Writes the whole settings file at once.</summary>
    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        store.WriteAllBytesAtomic(paths.Settings, JsonSerializer.SerializeToUtf8Bytes(settings, Options));
    }

    /// <summary>The crosshair settings in a settings file's bytes; null when they cannot be read.</summary>
    public static CrosshairSettings? CrosshairIn(byte[] settingsFileBytes) => Read(settingsFileBytes)?.Crosshair;

    /// <summary>The crosshair image ids the saved settings use; null when the settings file cannot be read,
    /// so no image is taken for unused on a guess.</summary>
    public IReadOnlyCollection<string>? CrosshairImagesInUse()
    {
        var bytes = store.ReadAllBytes(paths.Settings);
        if (bytes is null) return [];
        return Read(bytes) is { } settings ? CrosshairDowngrade.ImageIds(settings.Crosshair).ToHashSet(StringComparer.Ordinal) : null;
    }

    private static AppSettings? Read(byte[] bytes)
    {
        try { return JsonSerializer.Deserialize<AppSettings>(bytes, Options); }
        catch (JsonException) { return null; }
    }
}
