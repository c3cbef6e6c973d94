namespace GarteVia.Core.Measure;

/// <summary>Frame times from a capture. <paramref name="Error"/> set and <paramref name="FrameMs"/>
/// empty means the capture produced no frame data.</summary>
public sealed record FrameCapture(IReadOnlyList<double> FrameMs, string? Error = null);

/// <summary>The pinned PresentMon release: its file, the SHA-256 and size it is expected to have,
/// and the hosts it may be downloaded from.</summary>
public static class PresentMonRelease
{
    public static readonly string Version = "2.6.0";
    public const string FileName = "PresentMon-2.6.0-x64.exe";
    public static readonly Uri Url =
        new("https://github.com/GameTechDev/PresentMon/releases/download/v2.6.0/PresentMon-2.6.0-x64.exe");
    /// <summary>
    /// The SHA-256 and size the downloaded file is expected to match.
    /// </summary>
    public const string Sha256 = "b2a706bc6ad475749e3b7e3409263aa1e6906d45bdcf993f6dbc0f660188f1af";
    public const long Bytes = 980_320;

    /// <summary>
    /// Subdomains of these hosts count as well, which covers download redirects onto
    /// githubusercontent.com.
    /// </summary>
    public static readonly IReadOnlyList<string> Hosts = ["github.com", "githubusercontent.com"];
    public static readonly Uri Project = new("https://github.com/GameTechDev/PresentMon");

    public static bool IsAllowed(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Only https is accepted; the host has to equal a listed name or end with "." plus one, so
        // notgithub.com is turned away.
        return uri.Scheme == Uri.UriSchemeHttps
            && Hosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }
}
