using GarteVia.Core.Abstractions;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Monitoring;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>Home: the live usage chart, a restore point made now, Undo of the last Quick Optimise and the busy programs.</summary>
public class HomePageTests
{
    private static DashboardViewModel Home(GuiRig rig, Func<GuiServices, GuiServices>? with = null) =>
        rig.Shell(with).Pages.OfType<DashboardViewModel>().Single();

    /// <summary>A PC at 40 % CPU, with 8 of 16 GB in use, whose graphics card reports no use.</summary>
    private sealed class Usage : ISystemUsage
    {
        public UsageSample Sample() => new(40, null, 50, 8UL << 30, 16UL << 30);
    }

    /// <summary>Three programs; Chrome holds the most memory.</summary>
    private sealed class Processes : IProcessUsage
    {
        public IReadOnlyList<ProcessReading> Read() =>
        [
            new(1, "explorer", TimeSpan.Zero, 500UL << 20, 0, @"C:\Windows\explorer.exe", "Windows Explorer"),
            new(2, "chrome", TimeSpan.Zero, 2UL << 30, 0, @"C:\Program Files\Google\Chrome\chrome.exe", "Google Chrome"),
            new(3, "updater", TimeSpan.Zero, 1UL << 30, 0, @"C:\Program Files\Updater\updater.exe"),
        ];
    }

    [Fact]
    public async Task Shown_Home_reads_the_usage_live_and_charts_the_series_picked()
    {
        var rig = new GuiRig();
        var shell = rig.Shell(s => s with { Usage = new Usage() });
        var home = shell.Pages.OfType<DashboardViewModel>().Single();

        await shell.NavigateCommand.ExecuteAsync("dashboard");
        Assert.True(SpinWait.SpinUntil(() => home.ChartValueText != "–", TimeSpan.FromSeconds(5)));
        shell.Shutdown();

        Assert.Equal(("CPU 40 %", "40 %", "RAM 8.0 of 16 GB (50 %)"), (home.CpuText, home.ChartValueText, home.RamText));
        home.IsGpuSeries = true;
        Assert.Equal(("–", "Windows doesn't report graphics card use on this PC."), (home.ChartValueText, home.ChartNote));
        home.IsRamSeries = true;
        Assert.Equal(("50 %", null), (home.ChartValueText, home.ChartNote));
    }

    [Fact]
    public async Task A_restore_point_made_from_Home_is_remembered_and_said()
    {
        var rig = new GuiRig();
        var home = Home(rig);

        await home.CreateBackupCommand.ExecuteAsync(null);

        Assert.StartsWith("Restore point created at ", home.BackupsText);
        Assert.NotNull(rig.Settings.Load().RestorePointCreatedUtc);
    }

    [Fact]
    public async Task Home_undoes_what_the_last_Quick_Optimise_applied()
    {
        var rig = new GuiRig(FpsTweaks.GameModeOn);
        var gameBar = RegistryPath.Parse(@"HKCU\Software\Microsoft\GameBar");
        rig.Machine.SetValue(gameBar, "AutoGameModeEnabled", new RegistryValue.DWord(0));
        var shell = rig.Shell();
        var home = shell.Pages.OfType<DashboardViewModel>().Single();
        await shell.StartAsync();
        await shell.NavigateCommand.ExecuteAsync("quick-optimise");
        await shell.QuickOptimiseScreen!.OptimiseCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(1), rig.Machine[gameBar, "AutoGameModeEnabled"]);

        Assert.True(home.UndoQuickOptimiseCommand.CanExecute(null));
        await home.UndoQuickOptimiseCommand.ExecuteAsync(null);
        shell.Shutdown();

        Assert.Equal(new RegistryValue.DWord(0), rig.Machine[gameBar, "AutoGameModeEnabled"]);
        Assert.False(home.QuickShowsUndo);
    }

    [Fact]
    public async Task Busy_programs_are_ranked_and_only_a_window_outside_Windows_is_asked_to_close()
    {
        var rig = new GuiRig();
        var apps = new FakeRunningApps(new RunningApp(1, "explorer", "File Explorer", @"C:\Windows\explorer.exe"),
            new RunningApp(2, "chrome", "Google Chrome", @"C:\Program Files\Google\Chrome\chrome.exe"));
        var busy = Home(rig, s => s with { ProcessUsage = new Processes(), RunningApps = apps }).Busy!;
        busy.Interval = TimeSpan.FromMilliseconds(1);
        busy.Sort = BusySort.Memory;

        busy.ShowCommand.Execute(null);
        Assert.True(SpinWait.SpinUntil(() => busy.HasRows, TimeSpan.FromSeconds(5)));
        busy.Stop();

        Assert.Equal([("Google Chrome", true), ("updater", false), ("Windows Explorer", false)], busy.Rows.Select(r => (r.Name, r.CanClose)));
        await busy.Rows[0].CloseCommand.ExecuteAsync(null);
        Assert.Equal(["explorer"], apps.Running.Select(a => a.Name));
    }
}
