using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarteVia.Core.Updates;

// Decides, for the bytes on the other end of the link, "yes, that's the
// signed manifest, and it says to download THIS installer from OUR site" -
// with no network here at all.

/// <summary>What a manifest may ask of the user - our own two addresses, and the fixed limits; see <see cref="UpdateVerifier"/>.</summary>
public static class UpdateVerifier
{
    /// <summary>Where the "is there something to download?" question lives.</summary>
    public const string FeedUrl = "https://gartevia.com/update/latest.json";

    /// <summary>Where a manifest's changelog link must point - the host of <see cref="FeedUrl"/>, and nothing else.</summary>
    public const string WebsiteHost = "gartevia.com";

    /// <summary>Where the installer itself must be fetched from - a manifest is not allowed to choose another host.</summary>
    public const string DownloadHost = "downloads.gartevia.com";

    /// <summary>The most an envelope may be; a signed manifest is a few hundred bytes.</summary>
    public const int MaxEnvelopeBytes = 64 * 1024;

    /// <summary>The most a declared installer may be - anything larger is refused rather than gambled on.</summary>
    public const long MaxDownloadBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Tells updates signed for Combo's Tweaks from signatures we might make for
    /// something else with the same key one day; it never changes.
    /// </summary>
    /// <remarks>Hand-written UTF-8 rather than derived from the C# string: the
    /// characters are the contract.</remarks>
    public static ReadOnlySpan<byte> DomainTag => "GarteVia.Update.v1\0"u8;

    /// <summary>
    /// Opens a signed envelope, checks its signature against the keys given,
    /// and then checks that its manifest asks for nothing but a reasonable
    /// download from <see cref="DownloadHost"/> and a changelog on
    /// <see cref="WebsiteHost"/>. Every refusal names the actual cause.
    /// </summary>
    /// <param name="envelope">The whole downloaded file.</param>
    /// <param name="keys">The accepted publisher keys; an envelope signed with an unknown key id is
    /// refused naming that key.</param>
    /// <param name="newestAccepted">When given, a manifest issued before it is refused, so a replayed
    /// older manifest is not accepted. Exact ties pass here.</param>
    public static UpdateCheck Verify(
        byte[] envelope, IReadOnlyList<UpdateKey> keys, DateTimeOffset? newestAccepted = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(keys);

        // The cap is checked before any parsing, so an oversized body never reaches the JSON
        // reader; a real signed manifest is a few hundred bytes against a 65,536-byte limit.
        if (envelope.Length > MaxEnvelopeBytes || envelope.Length == 0)
            return Refuse("The update file is empty or too big.");

        UpdateEnvelope? signed;
        try
        {
            signed = JsonSerializer.Deserialize<UpdateEnvelope>(envelope, UpdateManifest.Json);
        }
        catch (JsonException)
        {
            return Refuse("The update file isn't valid.");
        }

        // Each field must be present and non-empty; a JSON "null" document deserializes to null
        // and fails this pattern too, so no later step sees a missing part.
        if (signed is not { Format: 1, KeyId.Length: > 0, Manifest.Length: > 0, Signature.Length: > 0 })
            return Refuse("The update file isn't in a format this version knows.");

        // Which key signed it: only a listed key with a public key to check
        // against is used.
        var key = keys.FirstOrDefault(k =>
            string.Equals(k.Id, signed.KeyId, StringComparison.Ordinal)
            && k.PublicKeySpki.Length > 0);
        if (key is null)
            return Refuse($"It's signed with a key this version doesn't trust (\"{signed.KeyId}\").");

        // Both are decoded before anything is verified, so a malformed Base64 field is refused as
        // invalid rather than as a bad signature.
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(signed.Manifest);
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            return Refuse("The update file isn't valid.");
        }

        // A P-256 signature in IEEE P1363 form is always 32 + 32 bytes; any other length cannot
        // verify, so it is refused before the key is imported.
        if (signature.Length != 64)
            return Refuse("Its signature doesn't match: it wasn't signed by Combo's Tweaks, or it was changed.");

        // The manifest is parsed only after its signature holds, so no field of an unsigned
        // payload is ever acted on.
        if (!SignatureValid(key, payload, signature))
            return Refuse("Its signature doesn't match: it wasn't signed by Combo's Tweaks, or it was changed.");

        UpdateManifest? m;
        try
        {
            m = JsonSerializer.Deserialize<UpdateManifest>(payload, UpdateManifest.Json);
        }
        catch (JsonException)
        {
            return Refuse("The signed manifest isn't valid.");
        }
        // A signed payload of the JSON literal null parses without error but yields no manifest.
        if (m is null) return Refuse("The signed manifest is empty.");

        // Format, product, versions, date, download link, hash, size and text lengths are all
        // checked here, in that order, and the first failure is the one reported.
        if (Problem(m, newestAccepted) is { } why) return Refuse(why);

        // Only a developer-only key may offer a test version.
        if (m.AppVersion.IsPreRelease && !key.DeveloperBuildsOnly)
            return Refuse("It offers a test version, which only a developer build's test takes.");

        // The key id travels with the result so a caller can tell which trusted key accepted it.
        return new UpdateCheck(m, null, key.Id);
    }

    /// <summary>The exact bytes the ECDSA P-256 signature covers: the domain tag, then the manifest bytes, with no separator a manifest could collide with.</summary>
    /// <remarks>The length is known before anything is copied, so the tag and
    /// the manifest are copied once into the one array
    /// <see cref="ECDsa.VerifyData(byte[], byte[], HashAlgorithmName, DSASignatureFormat)"/>
    /// needs.</remarks>
    /// <param name="manifest">Exactly the decoded manifest bytes.</param>
    public static byte[] SignedData(ReadOnlySpan<byte> manifest)
    {
        // Tag then manifest, e.g. 18 tag bytes plus a 300-byte manifest gives a 318-byte array;
        // the tag's trailing zero byte marks where it ends.
        var data = new byte[DomainTag.Length + manifest.Length];
        DomainTag.CopyTo(data);
        manifest.CopyTo(data.AsSpan(DomainTag.Length));
        return data;
    }

    /// <summary>
    /// Checks that the given bytes carry the given key's signature, made with
    /// a P-256 key over <see cref="SignedData"/>.
    /// </summary>
    public static bool SignatureValid(UpdateKey key, byte[] manifest, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(key);
        try
        {
            using var ecdsa = ECDsa.Create();
            // A key entry that is not valid Base64 or not a valid SubjectPublicKeyInfo ends in the
            // catch below, so it reads as a failed signature rather than an exception.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpki), out _);
            // The key's algorithm is read from the key, never named by the
            // envelope - a P-384 key can't quietly stand in for this one.
            return ecdsa.KeySize == 256
                && ecdsa.ExportParameters(false).Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value
                && ecdsa.VerifyData(SignedData(manifest), signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // Any key or signature the platform rejects counts as not signed, never as an error
            // the caller must handle.
            return false;
        }
    }

    /// <summary>
    /// Whether a link may be followed to fetch an installer: HTTPS, on
    /// <see cref="DownloadHost"/>, on the default port and with no user info.
    /// </summary>
    public static bool IsOurDownload(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Host comparison ignores case, since URI hosts are case-insensitive; a different port or
        // scheme on the same host is still refused.
        return url.Scheme == Uri.UriSchemeHttps
            && string.Equals(url.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)
            && url.IsDefaultPort
            && url.UserInfo.Length == 0;   // never a stale credential riding along in the URL
    }

    // --- The checks on the signed manifest itself ---------------------------

    /// <summary>
    /// What's wrong with a validly signed manifest, or null.
    /// </summary>
    /// <param name="m">The decoded manifest.</param>
    /// <param name="newestAccepted">The newest issue date this machine has accepted
    /// before, when it has one; a manifest older than it is refused.</param>
    private static string? Problem(UpdateManifest m, DateTimeOffset? newestAccepted)
    {
        if (m.Format != UpdateManifest.CurrentFormat)
            return "The manifest is in a format this version doesn't know.";

        if (!string.Equals(m.Product, UpdateManifest.ProductName, StringComparison.Ordinal))
            return "The manifest isn't for Combo's Tweaks.";

        // Both versions must parse, even though only the check results are used here.
        if (!AppVersion.TryParse(m.Version, out _) || !AppVersion.TryParse(m.MinimumSupported, out _))
            return "The manifest doesn't name a valid version.";

        // A signed but undated manifest is refused, not waved through - a
        // missing date reads as 0001-01-01.
        if (m.Issued == default)
            return "The manifest has no date.";

        // A date equal to the newest accepted passes, so re-reading the same manifest is not
        // refused.
        if (newestAccepted is { } prev && m.Issued < prev)
            return "It's older than an update file already seen, so it's ignored.";

        if (m.Download is not { } download || !Uri.TryCreate(download.Url, UriKind.Absolute, out var downloadUri)
            || !IsOurDownload(downloadUri))
            return $"The download isn't on {DownloadHost} over HTTPS.";

        // Only lowercase hex is accepted, so the stored hash has one exact spelling to compare
        // against.
        if (download.Sha256 is not { Length: 64 } || !download.Sha256.All(char.IsAsciiHexDigitLower))
            return "The download has no valid SHA-256.";

        // Zero and negative sizes are refused alongside anything over 1 GiB (1,073,741,824 bytes).
        if (download.Bytes is <= 0 or > MaxDownloadBytes)
            return "The download's size isn't valid.";

        // The changelog link is optional; only when present must it be HTTPS on the website host.
        if (m.NotesUrl is not null)
        {
            if (!Uri.TryCreate(m.NotesUrl, UriKind.Absolute, out var notes)
                || notes.Scheme != Uri.UriSchemeHttps
                || !string.Equals(notes.Host, WebsiteHost, StringComparison.OrdinalIgnoreCase))
                return $"The changelog isn't on {WebsiteHost}.";
        }

        // Each limit bounds text a manifest can put in front of the user; a null note is refused
        // rather than shown.
        if (m.Summary.Length > 300 || m.Notes.Count > 10 || m.Notes.Any(n => n is null || n.Length > 400)
            || m.MinimumSupportedReason?.Length > 300)
            return "The manifest's texts are too long.";

        return null;
    }

    private static UpdateCheck Refuse(string why) => new(null, why);
}
