/*
 * Checks that Plans.Info returns, for each PlanFeature value, a row naming that same feature.
 */
using GarteVia.Core.Licensing;

namespace GarteVia.Tests.Licensing;

public class PlansTests
{
    [Fact]
    public void Every_plan_feature_has_its_row()
    {
        foreach (var feature in Enum.GetValues<PlanFeature>())
            Assert.Equal(feature, Plans.Info(feature).Feature);
    }
}
