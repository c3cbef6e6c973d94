/*
 * Checks the language choice. Fresh settings on a first run should prompt for one of the offered
 * languages, and the settings page should flag a restart only after the language has changed.
 */
using GarteVia.Core.Localization;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Presentation;

public class SettingsViewModelTests
{
    [Fact]
    public void A_first_run_is_asked_to_choose_among_the_offered_languages()
    {
        Assert.True(LanguageChoice.ShouldAsk(new GuiRig().Settings.Load(), afterUpdate: false, AppLanguages.Offered));
    }

    [Fact]
    public void Restart_is_offered_only_once_another_language_is_picked()
    {
        var page = new GuiRig().Shell().Pages.OfType<SettingsViewModel>().Single();

        Assert.Contains(AppLanguages.German, page.Languages);
        Assert.False(page.NeedsRestart);
        // German is in the offered list and differs from the starting language, so choosing it
        // turns NeedsRestart on.
        page.Language = AppLanguages.German;
        Assert.True(page.NeedsRestart);
    }
}
