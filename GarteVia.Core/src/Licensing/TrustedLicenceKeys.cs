using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Every public key a generation of licences has been signed with: pinned, embedded, and empty in a source build.
/// <para>To <b>revoke</b> is to remove a key from the file and ship – every licence it signed stops verifying.</para>
/// <para>The fingerprint is <b>always computed</b>, here, from the SPKI it ships against – never a second copy
/// that could describe a key other than the one being shipped.</para>
/// </summary>
public static class TrustedLicenceKeys
{
    /// <summary>
    /// Embedded name follows the namespace and folder; rename both together.
    /// </summary>
    private const string ResourceName = "GarteVia.Core.Licensing.trusted-licence-keys.json";

    /// <summary>Read from the embedded file, every time (one small read).</summary>
    /// <exception cref="InvalidDataException">A key the list cannot honestly ship.</exception>
    public static IReadOnlyList<TrustedKey> Load()
    {
        using var json = typeof(TrustedLicenceKeys).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        return Parse(json);
    }

    /// <summary>True until the first release key is pinned – the developer build.</summary>
    public static bool IsDeveloperBuild => Load().Count == 0;

    /// <summary>Reads a trust list.</summary>
    public static IReadOnlyList<TrustedKey> Parse(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // A file this reads is one it understands, not merely parseable JSON
        if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != 1)
            throw new InvalidDataException("trusted-licence-keys.json: unsupported schema.");

        var keys = new List<TrustedKey>();
        // A missing "keys" or "generation" throws KeyNotFoundException, not InvalidDataException.
        foreach (var entry in root.GetProperty("keys").EnumerateArray())
            keys.Add(new TrustedKey(
                Generation: (byte)entry.GetProperty("generation").GetInt32(),
                PublicKeySpki: entry.GetProperty("publicKeySpki").GetString()
                               ?? throw new InvalidDataException("publicKeySpki missing.")));
        return keys;
    }
}

/// <summary>One pinned signing key, by generation, with its 16-hex fingerprint computed from the key itself.</summary>
public sealed record TrustedKey(byte Generation, string PublicKeySpki)
{
    /// <summary>
    /// Recomputed on every read from the stored key, never cached.
    /// </summary>
    public string Fingerprint => FingerprintOf(Convert.FromBase64String(PublicKeySpki));

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the key's <b>DER</b>, as 16 uppercase hex in 4 groups of 4 – the one
    /// shape that names a key.
    /// </summary>
    public static string FingerprintOf(byte[] spki)
    {
        // ToHexString of 8 bytes gives 16 uppercase hex characters, e.g. "0123456789ABCDEF".
        var bytes = Convert.ToHexString(SHA256.HashData(spki), 0, 8);
        // That example becomes "0123-4567-89AB-CDEF".
        return $"{bytes[..4]}-{bytes[4..8]}-{bytes[8..12]}-{bytes[12..]}";
    }
}
