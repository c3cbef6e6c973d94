using GarteVia.Core.Cleaning;
using GarteVia.Core.SystemModel;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class CleanerViewModelTests
{
    [Fact]
    public async Task A_clean_on_Free_offers_Windows_temp_only_and_remembers_the_run()
    {
        var rig = new GuiRig();
        rig.Time.Advance(TimeSpan.FromDays(400));
        var files = new FakeFiles();
        files.Add(@"C:\Windows\Temp\old.log", 100, rig.Time.GetUtcNow().AddDays(-3));
        var targets = CleanerTargets.Create(files, files, new FakeKnownFolders(), new RegistryServicingState(rig.Machine), rig.Time);
        var page = new CleanerViewModel(rig.Engine, rig.Cards, targets, rig.Settings, rig.Time);

        await page.ScanCommand.ExecuteAsync(null);
        var windowsTemp = page.Rows.Single(r => r.Target.Id == "clean.windows-temp");
        // Free cleans Windows' own Temp folder only; the rest stays locked.
        Assert.All(page.Rows.Where(r => r != windowsTemp), r => Assert.True(r.IsLocked));
        windowsTemp.IsSelected = true;
        await page.CleanCommand.ExecuteAsync(null);

        Assert.Equal(rig.Time.GetUtcNow(), page.LastRunUtc);
        Assert.Equal(rig.Time.GetUtcNow(), rig.Settings.Load().CleanerLastRunUtc);
        Assert.False(windowsTemp.IsSelected);
    }
}
