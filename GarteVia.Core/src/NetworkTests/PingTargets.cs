using System.Net;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

/// <summary>Something to ping: a name people recognise, shown with its host.</summary>
public sealed record PingTarget(string Name, string Host, bool IsCustom = false)
{
    /// <summary>
    /// When the name and host are the same, the host is shown only once.
    /// </summary>
    public override string ToString() => Name == Host ? Host : $"{Name} ({Host})";
}

public static class PingTargets
{
    /// <summary>Shown before picking a target.</summary>
    public const string Note =
        "Most game servers don't answer pings, so this measures your connection quality: your router shows your own network, " +
        "the public servers show your internet provider.";

    public static IReadOnlyList<PingTarget> Defaults(string? gateway)
    {
        var list = new List<PingTarget>();
        // Without a known gateway there is no router entry, and the list starts with the public
        // servers.
        if (gateway is not null) list.Add(new(Loc.T("Your router"), gateway));
        list.Add(new("Cloudflare", "1.1.1.1"));
        list.Add(new("Google", "8.8.8.8"));
        list.Add(new("Quad9", "9.9.9.9"));
        return list;
    }

    /// <summary>An address, or a name: letters, digits, dots and hyphens, with at least one dot and no empty parts.</summary>
    public static bool IsValidCustomHost(string host)
    {
        // Surrounding whitespace is ignored for validation; callers must trim before using the
        // value.
        var trimmed = host.Trim();
        // The 253-character limit is the longest DNS name in text form. Underscores and non-ASCII
        // letters are rejected. A single-label name like "localhost" fails because a dot is
        // required.
        return trimmed is { Length: > 0 and <= 253 }
            && (IPAddress.TryParse(trimmed, out _)
                || trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
                && trimmed.Contains('.', StringComparison.Ordinal)
                && !trimmed.StartsWith('.') && !trimmed.EndsWith('.')
                && !trimmed.Contains("..", StringComparison.Ordinal));
    }
}
