using System.Net;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;

namespace GarteVia.Platform.Resources;

/// <summary>
/// Streams a public file to disk, following each redirect by hand so that every address it is
/// sent to passes the same allow-list as the first.
/// </summary>
public sealed class HttpDownloader : IHttpDownloader
{
    private const int MaxRedirects = 5;

    /// <summary>One client for the app's few requests; it never follows a redirect on its own.</summary>
    internal static readonly HttpClient Client = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        DefaultRequestHeaders = { { "User-Agent", "GarteVia/" + GarteVia.Core.ProductInfo.Version } },
    };

    public async Task<Uri> DownloadAsync(Uri url, Func<Uri, bool> allow, WinPath destination, long maxBytes,
        IProgress<long> progress, CancellationToken cancellationToken)
    {
        var address = url;
        for (var hop = 0; ; hop++)
        {
            if (!allow(address)) throw new InvalidOperationException($"{address.Host} isn't an address this download may come from.");
            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new IOException(e.Message, e);
            }
            using (response)
            {
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } next)
                {
                    if (hop == MaxRedirects) throw new InvalidOperationException("The download was redirected too many times.");
                    address = new Uri(address, next);
                    continue;
                }
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                if (response.Content.Headers.ContentLength > maxBytes)
                    throw new InvalidOperationException("The file is bigger than any download this may fetch.");

                Directory.CreateDirectory(Path.GetDirectoryName(destination.Value)!);
                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(destination.Value, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                long total = 0;
                for (int read; (read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
                {
                    total += read;
                    // The size is checked as it arrives too: a missing or wrong length header
                    // must not let a bigger file through.
                    if (total > maxBytes) throw new InvalidOperationException("The file is bigger than any download this may fetch.");
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(total);
                }
                return address;
            }
        }
    }
}
