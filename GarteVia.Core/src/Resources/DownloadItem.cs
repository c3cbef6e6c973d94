namespace GarteVia.Core.Resources;

/// <summary>
/// Something this app can download straight from the publisher for the user.
///
/// Only <see cref="Id"/>, <see cref="Name"/>, <see cref="Description"/>,
/// <see cref="Category"/> and <see cref="Website"/> are required. <see cref="DownloadUrl"/>,
/// <see cref="FileName"/>, <see cref="Publisher"/> and <see cref="AllowedHosts"/> describe
/// the direct download; when any of them is missing, <see cref="CanDownload"/> is false
/// and <see cref="OfficialDownloads"/> opens the official website instead.
/// </summary>
/// <param name="Website">The publisher's own page for this project.</param>
/// <param name="DownloadUrl">The direct, official file; null when there is none.</param>
/// <param name="FileName">File name the download is kept under.</param>
/// <param name="Publisher">Expected signer, compared verbatim with the signature check's publisher.</param>
/// <param name="AllowedHosts">
/// Hosts this download may use. A host matches exactly or as a subdomain:
/// "github.com" matches github.com or *.github.com, never github.com.evil.example.
/// </param>
public sealed record DownloadItem(
    string Id,
    string Name,
    string Description,
    string Category,
    Uri Website,
    Uri? DownloadUrl = null,
    string? FileName = null,
    string? Publisher = null,
    IReadOnlyList<string>? AllowedHosts = null)
{
    /// <summary>
    /// Whether there's a direct download worth offering: a URL, a publisher to check the
    /// file against, a non-empty set of hosts it may come from, and a file name to keep it under.
    /// </summary>
    public bool CanDownload =>
        DownloadUrl is not null && Publisher is not null && FileName is not null &&
        AllowedHosts is { Count: > 0 };

    /// <summary>The host of the download URL, or of the website when there is none.</summary>
    public string SourceDomain => (DownloadUrl ?? Website).Host;

    /// <summary>Exact host or a subdomain of an allowed host; HTTPS required.</summary>
    public bool IsAllowed(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A missing list allows nothing, and only HTTPS is accepted, so http links to a listed
        // host are refused.
        if (uri.Scheme != Uri.UriSchemeHttps || AllowedHosts is null) return false;
        // The leading dot is what stops "evilgithub.com" from matching "github.com";
        // "api.github.com" matches through EndsWith, "github.com" through Equals.
        return AllowedHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                     || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }
}
