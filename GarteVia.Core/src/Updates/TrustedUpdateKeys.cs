using System.Text.Json;

namespace GarteVia.Core.Updates;

/// <summary>
/// The public keys this build will believe when one says "a new version is out".
/// </summary>
/// <remarks>
/// The keys live in <c>trusted-update-keys.json</c>, embedded in this binary. Keys marked
/// <see cref="UpdateKey.DeveloperBuildsOnly"/> are only accepted while the running build is itself
/// a pre-release.
/// </remarks>
public static class TrustedUpdateKeys
{
    private const string ResourceName = "GarteVia.Core.Updates.trusted-update-keys.json";

    /// <summary>Every key compiled into this build.</summary>
    public static IReadOnlyList<UpdateKey> All => Embedded.Value;

    /// <summary>The keys that may sign an update for a build running <paramref name="running"/>.</summary>
    public static IReadOnlyList<UpdateKey> For(AppVersion running) =>
        [.. All.Where(k => k.PublicKeySpki.Length > 0 && (!k.DeveloperBuildsOnly || running.IsPreRelease))];

    /// <summary>
    /// Parses <c>schema: 1</c> <c>{ schema, keys: [{ id, publicKeySpki, developerBuildsOnly? }] }</c>.
    /// </summary>
    public static IReadOnlyList<UpdateKey> Parse(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-1 schema is rejected before any key is read. A non-numeric schema
        // throws from GetInt32 instead.
        if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != 1)
            throw new InvalidDataException("trusted-update-keys.json: unsupported schema.");

        // A missing "id" or "publicKeySpki" property throws KeyNotFoundException. A JSON null
        // value throws InvalidDataException.
        return [.. root.GetProperty("keys").EnumerateArray().Select(k => new UpdateKey(
            Id: k.GetProperty("id").GetString() ?? throw new InvalidDataException("id missing."),
            PublicKeySpki: k.GetProperty("publicKeySpki").GetString() ?? throw new InvalidDataException("publicKeySpki missing."),
            DeveloperBuildsOnly: k.TryGetProperty("developerBuildsOnly", out var d) && d.GetBoolean()))];
    }

    // Read once, lazily: the resource is fixed at build time.
    private static readonly Lazy<IReadOnlyList<UpdateKey>> Embedded = new(() =>
    {
        // The resource name is the default namespace plus the folder path, so moving or renaming
        // the file breaks this lookup.
        using var stream = typeof(TrustedUpdateKeys).Assembly.GetManifestResourceStream(ResourceName)
                          ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        // A parse failure is thrown from the Lazy on every later access to All.
        return Parse(stream);
    });
}
