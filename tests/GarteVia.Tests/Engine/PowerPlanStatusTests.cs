using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Engine;

public class PowerPlanStatusTests
{
    [Fact]
    public async Task A_plan_card_reads_off_while_the_active_plan_has_no_description()
    {
        // The rig's machine has High performance active, and like some plans it has no description.
        var rig = new GuiRig(PowerPlanTweaks.DesktopPlan);

        var state = await rig.Engine.GetStateAsync(PowerPlanTweaks.DesktopPlan.Id, default);

        Assert.Equal(TweakStatusKind.NotApplied, state.Status.Kind);
    }
}
