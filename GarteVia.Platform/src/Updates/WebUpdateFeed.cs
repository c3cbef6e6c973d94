using System.Net;
using GarteVia.Core.Updates;
using GarteVia.Platform.Resources;

namespace GarteVia.Platform.Updates;

/// <summary>The signed update file on the website (<see cref="UpdateVerifier.FeedUrl"/>), as raw bytes for the verifier.</summary>
public sealed class WebUpdateFeed : IUpdateFeed
{
    /// <returns>Null while the website has no update file yet.</returns>
    public async Task<byte[]> FetchAsync(CancellationToken cancellationToken)
    {
        using var response = await HttpDownloader.Client.GetAsync(UpdateVerifier.FeedUrl, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null!;
        response.EnsureSuccessStatusCode();
        // Anything past the envelope limit is refused by the verifier anyway, so no more than one
        // byte over it is read.
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var bytes = new MemoryStream();
        var buffer = new byte[8192];
        for (int read; bytes.Length <= UpdateVerifier.MaxEnvelopeBytes
             && (read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            bytes.Write(buffer, 0, read);
        return bytes.ToArray();
    }
}
