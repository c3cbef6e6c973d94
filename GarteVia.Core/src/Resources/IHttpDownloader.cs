using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Resources;


/// <summary>Downloads a public http(s) file, checking every redirect, so a wrong host cannot silently redirect the app.</summary>
public interface IHttpDownloader
{
    /// <returns>The address the file was finally served from, so tests can check it.</returns>
    Task<Uri> DownloadAsync(Uri url, Func<Uri, bool> allow, WinPath destination, long maxBytes, IProgress<long> progress, CancellationToken cancellationToken);
}
