using GarteVia.Core.Abstractions;
using GarteVia.Core.Updates;
using GarteVia.Platform.Resources;

namespace GarteVia.Platform.Updates;

/// <summary>Fetches the installer a verified manifest names, from the download host only, and keeps it only if it is byte for byte the signed one.</summary>
public sealed class WebUpdateDownloader(HttpDownloader http) : IUpdateDownloader
{
    public async Task DownloadAsync(UpdateManifest manifest, WinPath to, IProgress<long> progress, CancellationToken cancellationToken)
    {
        await http.DownloadAsync(new Uri(manifest.Download.Url), UpdateVerifier.IsOurDownload, to, manifest.Download.Bytes,
            progress, cancellationToken).ConfigureAwait(false);
        UpdateFiles.KeepIfSigned(to, manifest);
    }
}
