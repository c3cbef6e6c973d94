using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Tests.Licensing;

public class PlansTests
{
    [Fact]
    public void Every_plan_feature_has_its_row()
    {
        foreach (var feature in Enum.GetValues<PlanFeature>())
            Assert.Equal(feature, Plans.Info(feature).Feature);
    }

    [Fact]
    public void The_prices_load_from_the_embedded_file()
    {
        var pricing = Pricing.Current;

        Assert.Equal("Free", pricing.Format(pricing.Price(TweakTier.Free)));
        Assert.True(pricing.UpgradePrice(TweakTier.Plus, TweakTier.Premium) > 0m);
    }
}
