using System.Text.Json;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Licences known to be stolen or refunded - the embedded list.
///
/// <para>Empty until something is revoked, which is the common case.</para>
/// </summary>
public static class RevokedLicences
{
    /// <summary>
    /// Same naming rule as pricing.json: namespace plus file name.
    /// </summary>
    private const string ResourceName = "GarteVia.Core.Licensing.revoked-licences.json";

    /// <summary>The licence IDs in the embedded list – empty until something is revoked.</summary>
    public static IReadOnlyList<string> Load()
    {
        using var json = typeof(RevokedLicences).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        return Parse(json);
    }

    internal static IReadOnlyList<string> Parse(Stream json)
    {
        // No schema check here: a missing "revoked" array throws KeyNotFoundException from
        // GetProperty.
        using var doc = JsonDocument.Parse(json);
        var ids = new List<string>();
        var strings = doc.RootElement.GetProperty("revoked");
        // A null entry becomes an empty string rather than being dropped, so the count matches the
        // file.
        ids.AddRange(strings.EnumerateArray().Select(e => e.GetString() ?? string.Empty));
        return ids.AsReadOnly();
    }
}
