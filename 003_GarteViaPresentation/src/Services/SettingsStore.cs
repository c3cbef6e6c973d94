using GarteVia.Core.Abstractions;

namespace GarteVia.Presentation.Services;

/// <summary>Keeps <see cref="AppSettings"/> in the app-data store.</summary>
public sealed class SettingsStore(IAppDataStore store, AppPaths paths)
{
}
