using System.Text;
using GarteVia.Core;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>Settings and the Support page beside it in the window's footer.</summary>
public class SettingsPageTests
{
    [Fact]
    public async Task The_tweak_toggles_are_saved_once_extreme_ones_are_confirmed()
    {
        var rig = new GuiRig();
        var confirmed = new DialogOutcome(DialogButton.Primary, Acknowledged: true, UiConfirmationService.HighRiskWait);
        var page = rig.Shell(s => s with { Dialogs = new FakeDialogs(confirmed) }).Pages.OfType<SettingsViewModel>().Single();

        await page.ToggleExtremeCommand.ExecuteAsync(null);
        page.ToggleExperimentalCommand.Execute(null);
        page.AutoReapply = false;

        var saved = rig.Settings.Load();
        Assert.True(saved.ShowExtremeTweaks);
        Assert.True(rig.Engine.ExtremeTweaksEnabled);
        Assert.True(saved.ShowExperimentalTweaks);
        Assert.False(saved.AutoReapply);
    }

    [Fact]
    public async Task The_debug_report_is_saved_without_the_users_name_folder_or_addresses()
    {
        var rig = new GuiRig();
        rig.Store.Files[rig.Paths.Logs.Append("app.log")] =
            Encoding.UTF8.GetBytes(@"Read C:\Users\player\AppData\Local\game.ini for player from 203.0.113.7" + "\n");
        var page = rig.Shell().Pages.OfType<SettingsViewModel>().Single();

        await page.ExportDebugLogsCommand.ExecuteAsync(null);

        var report = rig.Desktop.Saved!.Value.Content;
        Assert.Contains(@"Read C:\Users\(user)\AppData\Local\game.ini for (user) from (address)", report);
        Assert.DoesNotContain("player", report, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("203.0.113.7", report);
        Assert.StartsWith("Saved.", page.ExportMessage);
    }

    [Fact]
    public void Supports_links_mail_support_and_open_Settings()
    {
        var rig = new GuiRig();
        var shell = rig.Shell();
        var about = shell.Pages.OfType<AboutViewModel>().Single();

        about.EmailCommand.Execute(null);
        about.SuggestIdeaCommand.Execute(null);
        about.OpenDiscordCommand.Execute(null);
        // No invite is set, so there is no Discord to open.
        Assert.False(about.HasDiscord);
        Assert.Equal(2, rig.Desktop.Opened.Count);
        Assert.Equal("mailto:" + ProductInfo.SupportEmail, rig.Desktop.Opened[0]);
        Assert.StartsWith($"mailto:{ProductInfo.SupportEmail}?subject=Idea for ", rig.Desktop.Opened[1]);
        Assert.EndsWith(ProductInfo.Version, rig.Desktop.Opened[1]);

        about.OpenSettingsCommand.Execute(null);
        Assert.IsType<SettingsViewModel>(shell.CurrentPage);
    }
}
