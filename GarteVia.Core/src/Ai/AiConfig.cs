namespace GarteVia.Core.Ai;

using System.Text.Json;

/// <summary>
/// The server the assistant talks to, taken from a resource embedded at build time rather than
/// read from the filesystem or the registry, so it cannot be changed without shipping a new build.
/// </summary>
public sealed record AiConfig(Uri ServerUrl, bool IsPlaceholder)
{
    private const string ResourceName = "GarteVia.Core.Ai.ai.json";

    /// <summary>The configuration this build ships with. Read once; the resource cannot change while running.</summary>
    public static AiConfig Current { get; } = Load();

    public static AiConfig Load()
    {
        // A missing resource fails at first use of Current, which surfaces as a type
        // initialization error.
        using var stream = typeof(AiConfig).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        return Parse(stream);
    }

    public static AiConfig Parse(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // Only schema 1 is accepted; GetInt32 throws on a non-numeric schema rather than returning
        // false.
        if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != 1)
            throw new InvalidDataException("ai.json: unsupported schema.");

        // new Uri throws on a relative or malformed address, so a bad value fails loudly here
        // instead of at request time.
        var url = new Uri(root.GetProperty("serverUrl").GetString()
            ?? throw new InvalidDataException("ai.json: serverUrl missing."));

        // Questions are only ever sent over HTTPS.
        if (url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("ai.json: the server address must start with https://.");

        // An absent flag means a real address; when present it must be a JSON boolean, or
        // GetBoolean throws.
        var placeholder = root.TryGetProperty("serverUrlIsPlaceholder", out var isPlaceholder) && isPlaceholder.GetBoolean();

        return new AiConfig(url, placeholder);
    }
}
