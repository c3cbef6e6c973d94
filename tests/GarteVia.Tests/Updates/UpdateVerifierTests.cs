/*
 * Tests update verification and the update offer policy. A helper wraps a fixed manifest and a
 * given signature in a JSON envelope. The verifier must refuse it when the key id isn't trusted
 * and also when the key is known but the signature doesn't verify. The policy offers only a newer
 * version and flags the offer when the running version is below the manifest's minimum supported
 * one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarteVia.Core.Updates;

namespace GarteVia.Tests.Updates;

public class UpdateVerifierTests
{
    /// <summary>
    /// The manifest and signature travel base64-encoded inside UTF-8 JSON, and keyId names the key
    /// the verifier looks up.
    /// </summary>
    private static byte[] Envelope(string keyId, byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        format = 1,
        keyId,
        manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"format":1,"product":"GarteVia","version":"9.0.0"}""")),
        signature = Convert.ToBase64String(signature),
    });

    [Fact]
    public void An_unknown_key_or_an_unsigned_manifest_is_refused()
    {
        using var someone = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A freshly generated P-256 key exported as SubjectPublicKeyInfo is a real, parseable key,
        // so the second refusal comes from the signature check rather than the key lookup.
        var theirs = new UpdateKey("theirs", Convert.ToBase64String(someone.ExportSubjectPublicKeyInfo()));

        // A source build trusts no key at all.
        var unknown = UpdateVerifier.Verify(Envelope("release-1", new byte[64]), TrustedUpdateKeys.All);
        var unsigned = UpdateVerifier.Verify(Envelope("theirs", new byte[64]), [theirs]);

        Assert.Empty(TrustedUpdateKeys.All);
        // The refusal quotes the unknown key id.
        Assert.Contains("\"release-1\"", unknown.Refusal);
        Assert.Contains("signature doesn't match", unsigned.Refusal);
        Assert.False(unknown.Accepted || unsigned.Accepted);
    }

    [Fact]
    public void A_newer_release_is_offered_and_flagged_when_this_version_is_too_old_for_it()
    {
        var manifest = new UpdateManifest { Version = "2.0.0", MinimumSupported = "1.9.5" };

        // 1.9.0 is below the minimum of 1.9.5, so its offer is flagged. 1.9.5 equals the minimum
        // and is not flagged. 2.0.0 already is the release, so nothing is offered.
        Assert.True(UpdatePolicy.OfferFor(manifest, AppVersion.Parse("1.9.0"))!.Unsupported);
        Assert.False(UpdatePolicy.OfferFor(manifest, AppVersion.Parse("1.9.5"))!.Unsupported);
        Assert.Null(UpdatePolicy.OfferFor(manifest, AppVersion.Parse("2.0.0")));
    }
}
