/*
 * Checks that the game settings page, taken from the shell's pages, still opens on a machine that
 * has a user profile but no game settings file, and that it reports the missing file with the
 * localised message.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Platform.Files;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class GameSettingsViewModelTests
{
    [Fact]
    public async Task On_a_PC_without_Fortnite_the_page_opens_and_says_its_file_is_missing()
    {
        var home = WinPath.Parse(@"C:\Users\player");
        var rig = new GuiRig();
        // The fake user profile has local, roaming and temp folders under the home path, but no
        // file is ever added there, so the lookup for the game's settings file finds nothing.
        rig.Machine.GameFiles = new GameFiles(new FakeKnownFolders
        {
            InteractiveUser = new(home, home.Append(@"AppData\Local"), home.Append(@"AppData\Roaming"), home.Append(@"AppData\Local\Temp")),
        });
        var page = rig.Shell().Pages.OfType<GameSettingsViewModel>().Single();

        await page.OnShownAsync();

        Assert.Equal(Loc.T("Fortnite's settings file wasn't found. Launch Fortnite once, close it, then come back."), page.FileStatus);
    }
}
