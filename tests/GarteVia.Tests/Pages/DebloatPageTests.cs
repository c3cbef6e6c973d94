/*
 * Builds a GuiRig shell over fake registry values or app packages, finds a Debloat tool on its
 * tab, loads it, then checks what Free may see against what it may change. One test runs the
 * app-removal action on its own, with a token cancelled mid-run.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Debloat;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>Debloat's services, Windows apps and programs tabs. Each change there is Plus: on Free the lists show and the change is refused.</summary>
public class DebloatPageTests
{
    /// <summary>
    /// Searches the extras of every tab on every tweak page and expects exactly one tool of type T.
    /// A tool that is missing or shown twice fails the test.
    /// </summary>
    private static T Tool<T>(ShellViewModel shell) =>
        shell.Pages.OfType<TweakPageViewModel>().SelectMany(p => p.AllTabs).SelectMany(t => t.Extras).OfType<T>().Single();

    [Fact]
    public async Task The_Basic_services_preset_finds_its_services_but_Free_can_neither_apply_nor_undo_it()
    {
        var rig = new GuiRig(DebloatTweaks.ServicesBasic);
        // Seeding a Start value puts each service in the fake registry. All three are expected as
        // tickable rows, in this order.
        foreach (var service in new[] { "MapsBroker", "RetailDemo", "lfsvc" })
            rig.Machine.SetValue(ServiceStartTweak.Key(service), "Start", new RegistryValue.DWord(3));
        var services = Tool<ServicesPresetsViewModel>(rig.Shell());

        await services.LoadAsync();

        Assert.Equal(["MapsBroker", "RetailDemo", "lfsvc"], services.BasicRows.Where(r => r.CanTick).Select(r => r.Service.Name));
        Assert.True(services.ShowBasicUpgrade);
        Assert.False(services.ApplyBasicCommand.CanExecute(null));
        Assert.False(services.UndoCommand.CanExecute(null));
    }

    [Fact]
    public async Task Built_in_apps_are_listed_with_the_suggested_ones_ticked_but_Free_cannot_remove_them()
    {
        var rig = new GuiRig();
        // Two packages are installed, but only the weather app is expected in the list, under its
        // friendly name and ticked.
        var packages = new FakeAppPackages(
            new InstalledPackage("Microsoft.BingWeather", "Microsoft.BingWeather_4.0_x64__8wekyb3d8bbwe", "Microsoft.BingWeather_8wekyb3d8bbwe", false, false, false),
            new InstalledPackage("Microsoft.WindowsStore", "Microsoft.WindowsStore_22_x64__8wekyb3d8bbwe", "Microsoft.WindowsStore_8wekyb3d8bbwe", false, false, false));
        var apps = Tool<UninstallAppsViewModel>(rig.Shell(s => s with { AppPackages = packages }));

        await apps.LoadAsync();

        var weather = Assert.Single(apps.Apps);
        Assert.Equal("MSN Weather", weather.Name);
        Assert.True(weather.IsSelected);
        Assert.False(apps.RemoveCommand.CanExecute(null));
    }

    [Fact]
    public async Task Apps_removed_before_a_cancel_stay_on_the_reinstall_list()
    {
        var cancel = new CancellationTokenSource();
        var weather = new InstalledPackage("Microsoft.BingWeather", "Microsoft.BingWeather_4.0_x64__8wekyb3d8bbwe", "Microsoft.BingWeather_8wekyb3d8bbwe", false, false, false);
        var news = new InstalledPackage("Microsoft.BingNews", "Microsoft.BingNews_4.0_x64__8wekyb3d8bbwe", "Microsoft.BingNews_8wekyb3d8bbwe", false, false, false);
        // AfterRemove cancels the token once a package is removed. The run stops after the weather
        // app, and the news app stays installed.
        var packages = new FakeAppPackages(weather, news) { AfterRemove = cancel.Cancel };
        // The removed apps are kept in an in-memory store, so the reinstall list can be read back.
        var removed = new RemovedAppsStore(new MemoryAppDataStore(), new AppPaths(new FakeKnownFolders()));
        var action = new RemoveAppsAction(packages, [(BuiltInApps.Find(weather.Name)!, weather), (BuiltInApps.Find(news.Name)!, news)], removed, TimeProvider.System);

        await Assert.ThrowsAsync<OperationCanceledException>(() => action.ExecuteAsync(cancel.Token));

        // The weather app is saved for reinstall even though the run ended in a cancellation.
        Assert.Equal(weather.PackageFamilyName, Assert.Single(removed.Load()).PackageFamilyName);
        Assert.Contains(news, packages.Installed);
    }

    [Fact]
    public async Task Uninstalling_an_MSI_program_on_Free_opens_the_upgrade_at_Plus()
    {
        var rig = new GuiRig();
        var product = Guid.NewGuid();
        // The uninstall entry is keyed by the product GUID in braces and marked WindowsInstaller
        // 1. The row is expected to carry that GUID as its MSI product code.
        var key = RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product.ToString("B"), RegistryViewKind.Native64);
        rig.Machine.SetValue(key, "DisplayName", new RegistryValue.Str("Old Tool"));
        rig.Machine.SetValue(key, "WindowsInstaller", new RegistryValue.DWord(1));
        var shell = rig.Shell();
        var programs = Tool<UninstallProgramsViewModel>(shell);

        await programs.LoadAsync();
        var row = Assert.Single(programs.Programs);
        Assert.Equal(product, row.Program.MsiProductCode);
        // On Free, acting on the row opens the upgrade screen at Plus instead of uninstalling, and
        // leaves the status empty.
        await row.ActCommand.ExecuteAsync(null);

        Assert.True(shell.UpgradeScreen!.IsOpen);
        Assert.Equal(TweakTier.Plus, shell.UpgradeScreen.Wanted);
        Assert.Equal(string.Empty, programs.Status);
    }
}
