/*
 * Tests the shell view model: which mode it starts in depending on whether the terms were
 * accepted, navigation by page key and by tweak id, how start-up work runs, and how shutdown is
 * reported. Each test builds a fresh rig holding one privacy-tab registry tweak.
 */
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation;
using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Presentation;

public class ShellViewModelTests
{
    private static readonly RegistryTweak Tweak = new()
    {
        Id = TweakId.Parse("gen.test-privacy"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Test privacy",
        ShortDescription = "Test privacy",
        Details = new TweakDetails("", "", "", []),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        Values = [RegistryTweak.DWord(@"HKLM\SOFTWARE\GarteViaTest", "Value", 0)],
    };

    /// <summary>
    /// When accepted is true, the current terms version is saved before rig.Shell() runs, so the
    /// shell sees it when it is built.
    /// </summary>
    private static ShellViewModel Shell(bool eulaAccepted = true)
    {
        var rig = new GuiRig(Tweak);
        if (eulaAccepted)
            rig.Settings.Save(new AppSettings { AcceptedEulaVersion = AppSettings.CurrentEulaVersion });
        return rig.Shell();
    }

    [Theory]
    [InlineData(false, ShellMode.Onboarding)]
    [InlineData(true, ShellMode.Main)]
    public void The_shell_starts_in_onboarding_until_the_terms_are_accepted(bool accepted, ShellMode mode)
    {
        var shell = Shell(accepted);

        Assert.Equal(mode, shell.Mode);
        Assert.Equal(accepted, shell.IsMain);
    }

    [Fact]
    public async Task It_goes_to_a_page_by_key_and_to_a_tweak_by_its_id()
    {
        var shell = Shell();

        await shell.NavigateCommand.ExecuteAsync("about");
        Assert.Equal("about", shell.CurrentPage?.Key);

        // The tweak: prefix plus an id opens the page of the tweak's category, here general, and
        // opens its details panel.
        await shell.NavigateCommand.ExecuteAsync("tweak:" + Tweak.Id.Value);
        Assert.Equal("general", shell.CurrentPage?.Key);
        Assert.Equal(Tweak.Id, shell.Details?.Id);
        Assert.True(shell.IsDetailsOpen);
    }

    [Fact]
    public async Task Start_runs_each_startup_work_item_once()
    {
        var shell = Shell();
        var runs = new int[3];
        shell.StartupWork.Add(() => { runs[0]++; return Task.CompletedTask; });
        // The middle item throws, yet StartAsync still runs the third item and doesn't pass the
        // exception on, so every counter ends at 1.
        shell.StartupWork.Add(() => { runs[1]++; throw new InvalidOperationException("A failing item doesn't stop the rest."); });
        shell.StartupWork.Add(() => { runs[2]++; return Task.CompletedTask; });

        await shell.StartAsync();
        shell.Shutdown();

        Assert.Equal([1, 1, 1], runs);
    }

    [Fact]
    public void Shutdown_says_so_once_however_often_it_is_called()
    {
        var shell = Shell();
        var told = 0;
        shell.ShuttingDown += (_, _) => told++;

        // ShuttingDown fires on the first call only, and later calls raise nothing.
        shell.Shutdown();
        shell.Shutdown();

        Assert.Equal(1, told);
    }
}
