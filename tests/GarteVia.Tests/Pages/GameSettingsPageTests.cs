using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

public class GameSettingsPageTests
{
    [Fact]
    public async Task The_Siege_form_reads_the_file_and_fills_in_this_PC_but_Free_cannot_save_it()
    {
        var rig = new GuiRig();
        var file = WinPath.Parse(@"C:\Users\player\Documents\My Games\Rainbow Six - Siege\acc1\GameSettings.ini");
        var ini = Encoding.UTF8.GetBytes("[DISPLAY_SETTINGS]\r\nFPSLimit=0\r\nVSync=1\r\nWindowMode=2\r\n");
        // The settings file is placed straight into the fake file store.
        rig.Machine.Files.Files[file] = ini;
        var siege = rig.Shell().Pages.OfType<GameSettingsViewModel>().Single().Forms.Single(f => f.Name == "Rainbow Six Siege");

        await siege.LoadAsync();
        // Recommended fills in the choices for this PC.
        siege.RecommendedCommand.Execute(null);

        Assert.Equal("Found the Rainbow Six Siege settings.", siege.FileStatus);
        // The fourth row has no key in the file, so it reads null.
        Assert.Equal(["Unlimited", "Every frame", "Borderless", null], siege.Rows.Select(r => r.Current));
        // Only the choices Recommended changed are kept.
        Assert.Equal(new Dictionary<string, string> { ["fps-limit"] = "144", ["vsync"] = "0" }, siege.Choices);
        Assert.False(siege.SaveCommand.CanExecute(null));
        // The same array instance, so nothing was written back.
        Assert.Same(ini, rig.Machine.Files.Files[file]);
    }

    [Fact]
    public void A_launch_option_is_copied_as_it_must_be_typed()
    {
        var rig = new GuiRig();
        var launch = rig.Shell().Pages.OfType<GameSettingsViewModel>().Single().Launch!;

        launch.Selected = "Counter-Strike 2";
        launch.Options.Single(o => o.Option == "-vulkan").CopyCommand.Execute(null);

        // The option must be copied exactly as it has to be typed.
        Assert.Equal("-vulkan", rig.Desktop.Copied);
    }
}
