/*
 * Checks that the tweak catalog is complete and consistent. The --list-tweaks CLI command must
 * print one text line and one markdown table row per tweak, each carrying its tier. Catalog ids
 * must be unique, and every id named by the plans, the built-in profiles and Quick Optimise must
 * be in the catalog. Quick Optimise is then resolved for a gaming desktop, and the expected picks
 * must all survive.
 */
using GarteVia.Core.Cli;
using GarteVia.Core.Licensing;
using GarteVia.Core.Machine;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Tweaks;

public class TweakCatalogTests
{
    [Fact]
    public void List_tweaks_gives_every_catalog_tweak_with_its_plan_as_text_and_markdown()
    {
        // Two separate hosts keep the text and markdown output apart, and each run must return
        // exit code 0.
        var (txt, md) = (new FakeCliHost(), new FakeCliHost());

        Assert.Equal(0, new CliApplication().Run(CliParser.Parse(["--list-tweaks"]), txt));
        Assert.Equal(0, new CliApplication().Run(CliParser.Parse(["--list-tweaks", "--format", "md"]), md));

        // Empty lines are removed so the count is exactly one line per tweak. Each line starts
        // with the id and a space and holds the tier's display name between spaces.
        var lines = txt.Out.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(TweakCatalog.All.Count, lines.Length);
        foreach (var tweak in TweakCatalog.All)
        {
            Assert.Contains(lines, l => l.StartsWith(tweak.Id.Value + " ", StringComparison.Ordinal) && l.Contains($" {tweak.Tier.Display()} ", StringComparison.Ordinal));
            Assert.Contains($"| `{tweak.Id.Value}` | {tweak.Tier.Display()} |", md.Out.ToString(), StringComparison.Ordinal);
        }
    }

    [Fact]
    public void Every_id_the_plans_profiles_and_quick_optimise_name_is_in_the_catalog()
    {
        var ids = TweakCatalog.All.Select(t => t.Id.Value).ToList();
        // Comparing the count with the distinct count fails on any duplicate id.
        Assert.Equal(ids.Count, ids.Distinct().Count());
        // The plans' tables hold every id the built-in profiles and Quick Optimise's picks name.
        Assert.Empty(Plans.Tweaks.Keys.Concat(Plans.FreeTweakIds).Concat(QuickOptimisePlanner.CleanerWindowsIds).Except(ids));

        // A pick whose tweaks aren't in the catalog is dropped, so each one this desktop should get is there.
        var desktop = SystemInfoBuilder.Build(GamingDesktop.Facts with { GpuScheduling = [new GpuSchedulingCaps(1, false, true, false, false)] });
        var quick = ProfileResolver.Resolve(QuickOptimisePlanner.ProfileId, desktop, TweakCatalog.All, TweakTier.Free, [new DriveFact("D:", true)]).Quick!;
        // Assert.Superset requires the resolved pick keys to contain every listed key, so a
        // dropped pick fails the test.
        Assert.Superset(new HashSet<string>
            { "power-plan", "game-mode", "gpu-scheduling", "nvidia-refresh-rate", "power-throttling", "background-apps", "game-dvr",
              "mouse-acceleration", "accessibility-shortcuts", "background-downloads", "hard-drives" },
            quick.Picks.Select(p => p.Key).ToHashSet());
    }
}
