using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Engine;

public class PowerPlanStatusTests
{
    /// <summary>Balanced is active, and like some plans it has no description.</summary>
    private sealed class NoDescription : IPowerReader
    {
        public Guid GetActiveScheme() => PowerPlanTweaks.Balanced;
        public IReadOnlyList<PowerSchemeInfo> ListSchemes() => [new(PowerPlanTweaks.Balanced, "Balanced")];
        public (uint Ac, uint Dc)? ReadIndex(Guid scheme, Guid subgroup, Guid setting) => null;
        public string? ReadDescription(Guid scheme) => null;
        public bool CanRestoreDefaultScheme(Guid scheme) => true;
        public bool? ReadHibernation() => null;
    }

    [Fact]
    public async Task A_plan_card_reads_off_while_the_active_plan_has_no_description()
    {
        var rig = new GuiRig(PowerPlanTweaks.DesktopPlan);
        rig.Machine.Power = new NoDescription();

        var state = await rig.Engine.GetStateAsync(PowerPlanTweaks.DesktopPlan.Id, default);

        Assert.Equal(TweakStatusKind.NotApplied, state.Status.Kind);
    }
}
