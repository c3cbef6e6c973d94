using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Actions;

/// <summary>
/// What clearing the Windows Update cache works against: the service control, the facts
/// about the update service and its cache, and the folder the downloads live in.
/// </summary>
public sealed record UpdateCacheEnvironment(
    IServiceControl Services,
    IUpdateCacheFacts Facts,
    WinPath DownloadFolder);
