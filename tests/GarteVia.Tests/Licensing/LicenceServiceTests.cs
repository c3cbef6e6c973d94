/*
 * Checks the licence service when there is no usable licence. A build from source reports itself
 * as a developer build, refuses activation, runs as Free and writes nothing. A saved licence file
 * that fails its check is reported Invalid, and key entry stays open.
 */
using System.Security.Cryptography;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Upgrade;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Licensing;

public class LicenceServiceTests
{
    [Fact]
    public void A_source_build_runs_as_Free_and_refuses_activation()
    {
        var store = new MemoryAppDataStore();
        var licence = LicenceService.ForThisBuild(store, new AppPaths(new FakeKnownFolders()), TimeProvider.System);

        Assert.Equal(LicenceCheck.DeveloperBuild, licence.Activate("CT1-NOT-A-KEY", "buyer@example.com").Result);
        Assert.Equal(LicenceStatus.DeveloperBuild, licence.State.Status);
        Assert.Equal(TweakTier.Free, licence.Tier);
        // The store is still empty, so the refused activation saved no licence file.
        Assert.Empty(store.Files);
    }

    [Fact]
    public void A_saved_licence_that_no_longer_holds_leaves_the_key_box_open()
    {
        var store = new MemoryAppDataStore();
        var paths = new AppPaths(new FakeKnownFolders());
        store.WriteAllBytesAtomic(paths.Licence, "not a licence"u8);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The service trusts only a freshly generated P-256 public key, and the saved file holds
        // plain text, so loading it cannot succeed.
        var licence = new LicenceService(store, paths, [new TrustedKey(1, Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()))],
            [], TimeProvider.System, 1);

        Assert.Equal(LicenceStatus.Invalid, licence.State.Status);
        Assert.True(new LicenceKeyEntry(licence).CanEnterKey);
    }
}
