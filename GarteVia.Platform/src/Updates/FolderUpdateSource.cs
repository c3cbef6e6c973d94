using GarteVia.Core.Abstractions;
using GarteVia.Core.Updates;

namespace GarteVia.Platform.Updates;

/// <summary>
/// The developer feed: the update file and the installers it names, from a local folder instead
/// of the website, so an update run can be tried end to end. Files go by the name the web
/// address ends in.
/// </summary>
public sealed class FolderUpdateSource(string folder) : IUpdateFeed, IUpdateDownloader
{
    /// <returns>Null while the folder has no update file.</returns>
    public async Task<byte[]> FetchAsync(CancellationToken cancellationToken)
    {
        var feed = FileFor(UpdateVerifier.FeedUrl);
        return File.Exists(feed) ? await File.ReadAllBytesAsync(feed, cancellationToken).ConfigureAwait(false) : null!;
    }

    public async Task DownloadAsync(UpdateManifest manifest, WinPath to, IProgress<long> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to.Value)!);
        await using (var source = File.OpenRead(FileFor(manifest.Download.Url)))
        await using (var target = new FileStream(to.Value, FileMode.Create, FileAccess.Write))
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            progress?.Report(target.Length);
        }
        UpdateFiles.KeepIfSigned(to, manifest);
    }

    /// <summary>"https://downloads.gartevia.com/1.9.0/GarteVia.exe" is "GarteVia.exe" in the folder.</summary>
    internal string FileFor(string url) => Path.Combine(folder, Path.GetFileName(new Uri(url).AbsolutePath));
}
