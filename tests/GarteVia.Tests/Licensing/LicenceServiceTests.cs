using GarteVia.Core.Abstractions;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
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
        Assert.Empty(store.Files);
    }
}
