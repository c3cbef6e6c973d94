using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class SettingsViewModelTests
{
    [Fact]
    public void Restart_is_offered_only_once_another_language_is_picked()
    {
        var rig = new GuiRig();
        var page = new SettingsViewModel(rig.Settings, rig.Desktop, rig.Desktop, LicenceService.ForThisBuild(rig.Store, rig.Paths, rig.Time))
        {
            Languages = [AppLanguages.English, AppLanguages.German],
        };

        Assert.False(page.NeedsRestart);
        page.Language = AppLanguages.German;
        Assert.True(page.NeedsRestart);
    }
}
