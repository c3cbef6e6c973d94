using System.Security.Cryptography;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Payload is null for Malformed, NotRecognised and DeveloperBuild, and set for every later result,
/// including some failures.
/// </summary>
public sealed record LicenceVerification(LicenceCheck Result, LicencePayload? Payload, string Message)
{
    /// <summary>Whether the key unlocks anything at all.</summary>
    public bool IsValid => Result == LicenceCheck.Valid;
}

/// <summary>
/// Tells, fully offline, whether a key is one of ours and genuinely unlocks the plan it names.
///
/// The five steps, in order:
/// <list type="number">
/// <item>Decode the text; give up if it isn't a complete key.</item>
/// <item>Look the signing generation up in the public keys we shipped; give up if this build has
/// never heard of that generation.</item>
/// <item>Check the signature with that public key.</item>
/// <item>Check the email: the key stores a hash of it. A recheck of a stored key skips this step.</item>
/// <item>Check the key hasn't been cancelled, hasn't expired, and is for this version.</item>
/// </list>
/// </summary>
public sealed class LicenceVerifier
{
    private IReadOnlyList<TrustedKey> _trusted;
    private IReadOnlyCollection<string> _revokedIds;
    private TimeProvider _time;
    private int _appMajorVersion;

    public LicenceVerifier(IReadOnlyList<TrustedKey> trusted, IReadOnlyCollection<string> revokedIds,
        TimeProvider time, int appMajorVersion)
    {
        _trusted = trusted; _revokedIds = revokedIds; _time = time; _appMajorVersion = appMajorVersion;
    }

    /// <summary>Verifies <paramref name="keyText"/> with <paramref name="email"/> (the form's box, not null).</summary>
    public LicenceVerification Verify(string keyText, string email)
        => Check(keyText, email, checkEmail: true);

    /// <summary>
    /// Re-checks a key that's already on disk against this build's lists, without asking for an email:
    /// did it expire, was it cancelled, does it cover this version? Nothing is written anywhere.
    /// </summary>
    public LicenceVerification Recheck(string keyText) => Check(keyText, null, checkEmail: false);

    private LicenceVerification Check(string keyText, string? email, bool checkEmail)
    {
        // Matches LicenceService's developer-build rule, so the verifier can't accept keys when no
        // trusted keys are present.
        if (_trusted.Count == 0)
        {
            return new LicenceVerification(LicenceCheck.DeveloperBuild, null, Loc.T("This is a developer build: licence keys can't be activated in it."));
        }

        var raw = LicenceFormat.FromText(keyText);
        var payload = raw is null ? null : LicenceFormat.DecodePayload(raw);
        if (raw is null || payload is null)
        {
            return new LicenceVerification(LicenceCheck.Malformed, null,
                Loc.T("That doesn't look like a complete Combo's Tweaks licence key. Copy the whole key, starting with CT1-."));
        }
        // The generation from the key selects the public key; a generation this build doesn't
        // carry gives NotRecognised, the same as a bad signature.
        var trusted = _trusted.FirstOrDefault(k => k.Generation == payload.Generation);
        if (trusted is null || !SignatureValid(trusted, raw))
        {
            return new LicenceVerification(LicenceCheck.NotRecognised, null,
                Loc.T("This licence key wasn't recognised. Check you copied it exactly, or contact support."));
        }
        // Signature comes before email so that a forged key can't probe which email hashes match.
        if (checkEmail)
        {
            // Compared as a byte sequence with the hash held in the payload.
            if (email is null || !LicenceFormat.EmailHash(email).AsSpan().SequenceEqual(payload.LicenseeHash))
            {
                return new LicenceVerification(LicenceCheck.DifferentEmail, payload,
                    Loc.T("This key was issued to a different email address. Use the email you bought with."));
            }
        }
        // Revocation ids are matched regardless of case.
        if (_revokedIds.Contains(payload.LicenceIdText, StringComparer.OrdinalIgnoreCase))
        {
            return new LicenceVerification(LicenceCheck.Revoked, payload,
                Loc.T("This licence key has been cancelled. Contact support if you think this is a mistake."));
        }
        // Expiry is compared as a UTC date, so a key that ends on a given day stays valid through
        // the whole of that UTC day.
        if (payload.Expires is { } expires && DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime) > expires)
        {
            return new LicenceVerification(LicenceCheck.Expired, payload,
                Loc.T($"This licence key expired on {expires:yyyy-MM-dd}."));
        }
        // A MaxMajorVersion of 0 means every version is covered.
        if (payload.MaxMajorVersion != 0 && _appMajorVersion > payload.MaxMajorVersion)
        {
            return new LicenceVerification(LicenceCheck.VersionNotCovered, payload,
                Loc.T($"This licence key covers versions up to {payload.MaxMajorVersion}.x."));
        }
        return new LicenceVerification(LicenceCheck.Valid, payload,
            Loc.T($"{payload.Tier} · licence {payload.LicenceIdText}"));
    }

    private static bool SignatureValid(TrustedKey key, byte[] raw)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpki), out _);
            // Only P-256-sized keys are accepted; the signature is the raw r‖s concatenation taken
            // from byte 22 to the end of the key.
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(LicenceFormat.SignedData(raw), raw.AsSpan(22), HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // A malformed base64 public key or signature counts as an invalid signature rather
            // than an exception.
            return false;
        }
    }
}
