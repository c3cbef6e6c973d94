using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Updates;

/// <summary>Downloads the installer to this machine and insists the bytes that arrived are the ones in the manifest.</summary>
public interface IUpdateDownloader
{
    /// <summary>
    /// A hash mismatch is treated as a failure and the file must not be run.
    /// </summary>
    Task DownloadAsync(UpdateManifest manifest, WinPath to, IProgress<long> progress, CancellationToken cancellationToken);
}
