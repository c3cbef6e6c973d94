using GarteVia.Core.Resources;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

public class ResourcesPageTests
{
    private static (DownloadRowViewModel Steam, GuiRig Rig) SteamRow(FakeDownloads downloads)
    {
        var rig = new GuiRig();
        var page = rig.Shell(s => s with { Downloads = new OfficialDownloads(downloads, downloads, downloads) })
            .Pages.OfType<ResourcesViewModel>().Single();
        return (page.Downloads.Single(d => d.Item.Id == "steam"), rig);
    }

    [Fact]
    public void A_shortcut_opens_the_catalogs_own_program_and_says_so()
    {
        var rig = new GuiRig();
        var page = rig.Shell().Pages.OfType<ResourcesViewModel>().Single();

        page.OpenCommand.Execute(page.Shortcuts.Single(s => s.Id == "devmgmt"));

        Assert.Equal(["devmgmt.msc"], rig.Desktop.Opened);
        Assert.Equal("Opened Device Manager.", page.ShortcutStatus);
    }

    [Fact]
    public async Task A_download_signed_by_the_promised_maker_is_kept_and_not_started()
    {
        var downloads = new FakeDownloads(new SignatureCheck(true, "Valve Corp."));
        var (steam, rig) = SteamRow(downloads);

        await steam.StartCommand.ExecuteAsync(null);

        Assert.Equal(@"C:\Users\player\Downloads\SteamSetup.exe", steam.File?.Value);
        Assert.Contains(steam.File!.Value, downloads.Files);
        Assert.StartsWith(@"Saved to C:\Users\player\Downloads\SteamSetup.exe. Signed by Valve Corp. (checked).", steam.Status);
        Assert.Empty(rig.Desktop.Opened);
    }

    [Theory]
    [InlineData(false, "Valve Corp.", "its digital signature isn't valid")]
    [InlineData(true, "Someone Else Ltd", "signed by \"Someone Else Ltd\", not \"Valve Corp.\"")]
    public async Task A_download_not_signed_by_the_promised_maker_is_deleted_and_the_makers_site_opened(
        bool trusted, string signer, string why)
    {
        var downloads = new FakeDownloads(new SignatureCheck(trusted, signer));
        var (steam, rig) = SteamRow(downloads);

        await steam.StartCommand.ExecuteAsync(null);

        Assert.Null(steam.File);
        Assert.Empty(downloads.Files);
        Assert.Contains(why, steam.Status);
        Assert.Equal([steam.Item.Website.ToString()], rig.Desktop.Opened);
    }
}
