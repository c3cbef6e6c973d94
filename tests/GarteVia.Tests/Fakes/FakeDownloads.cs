using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;

namespace GarteVia.Tests.Fakes;

/// <summary>The official downloads' Windows side: a Downloads folder in memory, a server that hands over every file
/// it is asked for, and Windows' signature check answering <paramref name="signature"/> for every file.</summary>
public sealed class FakeDownloads(SignatureCheck signature) : IHttpDownloader, ISignatureVerifier, IDownloadFolder
{
    public HashSet<WinPath> Files { get; } = [];

    public WinPath? Folder => WinPath.Parse(@"C:\Users\player\Downloads");

    public bool Exists(WinPath file) => Files.Contains(file);

    public void Delete(WinPath file) => Files.Remove(file);

    public Task<Uri> DownloadAsync(Uri url, Func<Uri, bool> allow, WinPath destination, long maxBytes, IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        Files.Add(destination);
        return Task.FromResult(url);
    }

    public SignatureCheck Verify(WinPath file) => signature;
}
