using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;
using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Fakes;

/// <summary>A download that serves the given bytes to the file asked for, and result pictures that are copied, never saved.</summary>
public sealed class FakeMeasureTools(byte[] served) : IHttpDownloader, IResultPictures
{
    /// <summary>The last picture put on the clipboard.</summary>
    public ResultPicture? Copied { get; private set; }

    public Task<Uri> DownloadAsync(Uri url, Func<Uri, bool> allow, WinPath destination, long maxBytes, IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        File.WriteAllBytes(destination.Value, served);
        return Task.FromResult(url);
    }

    public Task<string?> SaveAsync(ResultPicture picture, string suggestedName) => Task.FromResult<string?>(null);

    public bool Copy(ResultPicture picture)
    {
        Copied = picture;
        return true;
    }
}
