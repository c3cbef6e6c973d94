using System.Security.Cryptography;
using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Licensing;

public class LicenceServiceTests
{
    private const string Email = "buyer@example.com";

    // A signing key made for the test run only; no build trusts it.
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private static readonly TrustedKey[] Trusted = [new(1, Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()))];

    private static string Key(ECDsa signer, DateOnly? expires) => LicenceIssuer.Key(
        LicenceIssuer.Payload(1, TweakTier.Plus, 42, LicenceFormat.Epoch, expires, 0, Email), signer);

    [Fact]
    public void A_source_build_runs_as_Free_and_refuses_activation()
    {
        var store = new MemoryAppDataStore();
        var licence = LicenceService.ForThisBuild(store, new AppPaths(new FakeKnownFolders()), TimeProvider.System);

        Assert.Equal(LicenceCheck.DeveloperBuild, licence.Activate(Key(Signer, null), Email).Result);
        Assert.Equal(LicenceStatus.DeveloperBuild, licence.State.Status);
        Assert.Equal(TweakTier.Free, licence.Tier);
        Assert.Empty(store.Files);
    }

    [Fact]
    public void Activate_refuses_a_malformed_key_and_one_no_trusted_key_signed()
    {
        var store = new MemoryAppDataStore();
        var licence = new LicenceService(store, new AppPaths(new FakeKnownFolders()), Trusted, [], TimeProvider.System, 1);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal(LicenceCheck.Malformed, licence.Activate("CT1-NOT-A-KEY", Email).Result);
        Assert.Equal(LicenceCheck.NotRecognised, licence.Activate(Key(stranger, null), Email).Result);
        Assert.Equal(TweakTier.Free, licence.Tier);
        Assert.Empty(store.Files);
    }

    [Fact]
    public void An_ended_key_reads_as_Expired_with_the_tier_it_had()
    {
        var store = new MemoryAppDataStore();
        var paths = new AppPaths(new FakeKnownFolders());
        store.WriteAllBytesAtomic(paths.Licence, Encoding.UTF8.GetBytes(
            $$"""{"schema":1,"key":"{{Key(Signer, LicenceFormat.Epoch.AddDays(1))}}","emailMasked":"b***@example.com"}"""));

        var licence = new LicenceService(store, paths, Trusted, [], TimeProvider.System, 1);

        // What PlanEnd waits for: Expired, the tier that ended, and when it ended.
        Assert.Equal(LicenceStatus.Expired, licence.State.Status);
        Assert.Equal(TweakTier.Plus, licence.State.EndedTier);
        Assert.NotNull(licence.State.EndsAt);
        Assert.Equal(TweakTier.Free, licence.Tier);
    }
}
