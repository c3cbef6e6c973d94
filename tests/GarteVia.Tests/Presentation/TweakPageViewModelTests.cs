/*
 * Checks filtering and sorting on a tweak page whose one tab holds three registry tweaks, two Safe
 * and one Moderate.
 */
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class TweakPageViewModelTests
{
    [Fact]
    public void The_risk_filter_narrows_the_cards_and_the_name_sort_orders_them()
    {
        var rig = new GuiRig(GuiRig.Tweak("Charlie", Risk.Safe), GuiRig.Tweak("Alpha", Risk.Moderate), GuiRig.Tweak("Bravo", Risk.Safe));
        var page = new TweakPageViewModel(rig.Cards, "general", "General", "monitor-cog", "intro",
            [new TweakTabViewModel("core", "Core", TweakTab.GeneralCore)]);

        // Only Charlie and Bravo are Safe, and with no sort chosen they keep catalogue order; the
        // single active filter shows in the button text.
        page.RiskFilter = page.RiskOptions.Single(o => o.Value == Risk.Safe);
        Assert.Equal(["Charlie", "Bravo"], page.Cards.Select(c => c.Name));
        Assert.Equal((1, "Filter (1)"), (page.ActiveFilterCount, page.FilterButtonText));

        page.ClearFilters();
        // Clearing the filters brings all three back, and the name sort orders them
        // alphabetically.
        page.SetSortCommand.Execute(page.SortOptions.Single(o => o.Value == CardSort.Name));
        Assert.Equal(["Alpha", "Bravo", "Charlie"], page.Cards.Select(c => c.Name));
        Assert.Equal(0, page.ActiveFilterCount);
    }
}
