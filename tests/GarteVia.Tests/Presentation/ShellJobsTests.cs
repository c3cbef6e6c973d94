/*
 * Exercises the jobs the shell runs outside its pages, each over a GuiRig whose registry, files,
 * clocks and dialogs are fakes. Most tests build the shell from the rig, sometimes replacing the
 * licence, dialogs or clocks through a with-expression on GuiServices. They then assert on the
 * fake registry or fake files, so each check is on what actually changed and not on view state.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

/// <summary>What the shell runs beside the pages: Quick Optimise, the changed-back banner, the end of a plan, the weekly
/// clean and the Christmas sale.</summary>
public class ShellJobsTests
{
    /// <summary>
    /// Registry tweaks from GuiRig.Tweak write 0, so for them Off is the applied state and On is
    /// the state before applying or after undoing.
    /// </summary>
    private static readonly RegistryValue On = new RegistryValue.DWord(1), Off = new RegistryValue.DWord(0);

    [Fact]
    public async Task Quick_Optimise_applies_the_ticked_picks_and_Undo_all_puts_them_back()
    {
        var rig = new GuiRig(FpsTweaks.GameModeOn, FpsTweaks.GameDvrOff);
        var (gameBar, dvr) = (RegistryPath.Parse(@"HKCU\Software\Microsoft\GameBar"), RegistryPath.Parse(@"HKCU\System\GameConfigStore"));
        // Game mode starts off and game DVR starts on, so each pick has something to change.
        rig.Machine.SetValue(gameBar, "AutoGameModeEnabled", Off);
        rig.Machine.SetValue(dvr, "GameDVR_Enabled", On);
        var shell = rig.Shell();

        await shell.NavigateCommand.ExecuteAsync("quick-optimise");
        var quick = shell.QuickOptimiseScreen!;
        var rows = quick.Left.Concat(quick.Right).SelectMany(g => g.Rows).ToList();
        Assert.True(rows.Single(r => r.Pick.Key == "game-mode").IsOn);
        Assert.False(rows.Single(r => r.Pick.Key == "game-dvr").IsOn); // a personal preference starts unticked

        await quick.OptimiseCommand.ExecuteAsync(null);
        // Only game mode was ticked, so only its value moves to 1; DVR stays On, and the done
        // title counts one change.
        Assert.Equal((On, On), (rig.Machine[gameBar, "AutoGameModeEnabled"], rig.Machine[dvr, "GameDVR_Enabled"]));
        Assert.Equal("Done: 1 change", quick.DoneTitle);

        await quick.UndoAllCommand.ExecuteAsync(null);
        // Undo all restores game mode's earlier Off.
        Assert.Equal(Off, rig.Machine[gameBar, "AutoGameModeEnabled"]);
    }

    [Fact]
    public async Task A_tweak_set_back_outside_the_app_gets_a_banner_that_applies_it_again()
    {
        var tweak = GuiRig.Tweak("Value", Risk.Safe);
        var rig = new GuiRig(tweak);
        // Applying through the engine first records the tweak, so a later value of 1 reads as a
        // change made outside the app.
        await rig.Engine.ExecuteAsync(await rig.Engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default),
            ExecuteOptions.Default, null, default);
        rig.Machine.SetValue(GuiRig.Key, "Value", On); // Windows set it back
        var shell = rig.Shell();

        // Start-up work finds the tweak that changed back and raises the changed-back banner;
        // running its action applies the tweak again and writes 0.
        await shell.StartAsync();
        var banner = shell.Banners.Single(b => b.Key == "changed-back");
        await banner.Action!.ExecuteAsync(null);
        shell.Shutdown();

        Assert.Equal(Off, rig.Machine[GuiRig.Key, "Value"]);
    }

    [Fact]
    public async Task An_ended_plans_tweaks_are_kept_through_the_grace_days_then_undone()
    {
        // Applied while the key covered it: the same tweak as Safe (Free) then, and as Moderate (Plus) now.
        var tweak = GuiRig.Tweak("Value", Risk.Safe);
        var then = new GuiRig(tweak);
        then.Machine.SetValue(GuiRig.Key, "Value", On);
        await then.Engine.ExecuteAsync(await then.Engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default),
            ExecuteOptions.Default, null, default);
        // Reopening keeps the same machine and data but replaces the catalogue, so the applied
        // tweak now needs Plus.
        var rig = then.Reopen(GuiRig.Tweak("Value", Risk.Moderate));
        var clock = FakeClock.At(new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero));
        var dialogs = new FakeDialogs(new DialogOutcome(DialogButton.Close));
        // The licence becomes one whose Plus plan has ended, the clock sits just after the end
        // date, and every dialog answers Close.
        var planEnd = rig.Shell(s => s with { Licence = new EndedLicence(TweakTier.Plus, new(2026, 3, 1)), Dialogs = dialogs, Time = clock }).PlanEnd!;

        // Just past the end still falls within the grace days, so the check keeps the tweak and
        // the value stays at the applied 0.
        Assert.True(await planEnd.CheckAsync()); // closed within the grace days: kept
        Assert.Equal(Off, rig.Machine[GuiRig.Key, "Value"]);

        // Advancing by the whole grace period moves the clock beyond it, so the next check undoes
        // the Plus-only tweak and the value returns to 1.
        clock.Advance(TimeSpan.FromDays(PlanEnd.GraceDays));
        Assert.True(await planEnd.CheckAsync());
        Assert.Equal(On, rig.Machine[GuiRig.Key, "Value"]);
        Assert.Null(dialogs.Shown[1].SecondaryText);
    }

    [Fact]
    public async Task The_weekly_clean_runs_the_Free_bucket_only_and_once_a_week()
    {
        var rig = new GuiRig();
        // The clock moves 400 days ahead, and OldFile dates each file three days before whatever
        // the fake time is when it is added.
        rig.Time.Advance(TimeSpan.FromDays(400));
        rig.Settings.Save(rig.Settings.Load() with { AutoClean = true });
        var files = new FakeFiles();
        void OldFile(string path) => files.Add(path, 100, rig.Time.GetUtcNow().AddDays(-3));
        OldFile(@"C:\Windows\Temp\old.log");
        OldFile(@"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache\piece.bin");
        // As GuiComposition builds it, without its wait after start-up; no game runs.
        var weekly = new WeeklyClean(rig.Cards, rig.Settings,
            CleanerTargets.Create(files, files, new FakeKnownFolders(), new RegistryServicingState(rig.Machine), rig.Time), rig.Time, null!)
        { After = TimeSpan.Zero };

        // The first run is due and empties only the Free bucket: the temp log is removed and the
        // cache piece is kept. The Where keeps only paths that contain a dot, which here are the
        // file names.
        Assert.True(await weekly.RunIfDueAsync());
        Assert.Equal([@"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache\piece.bin"],
            files.Paths.Select(p => p.Value).Where(p => p.Contains('.')));

        OldFile(@"C:\Windows\Temp\next.log");
        // A run straight after isn't due even though there is a fresh old file; once
        // WeeklyClean.Every has passed, the next run goes ahead.
        Assert.False(await weekly.RunIfDueAsync());
        rig.Time.Advance(WeeklyClean.Every);
        Assert.True(await weekly.RunIfDueAsync());
    }

    [Fact]
    public void On_Free_the_Christmas_sale_shows_while_it_runs_and_copies_its_code()
    {
        var rig = new GuiRig();
        // The sale clock starts one day after Starts and is passed as SeasonTime only, while the
        // other services keep system time.
        var clock = FakeClock.At(ChristmasSale.Starts.AddDays(1));
        var sale = rig.Shell(s => s with { SeasonTime = clock }).Christmas!;

        Assert.True(sale.ShowSale);
        sale.CopyCodeCommand.Execute(null);
        Assert.Equal(ChristmasSale.Code, rig.Desktop.Copied);

        // Adding the sale's length to Starts plus one day leaves the clock one day past Ends, and
        // Tick re-reads the time and hides the sale.
        clock.Advance(ChristmasSale.Ends - ChristmasSale.Starts);
        sale.Tick();
        Assert.False(sale.ShowSale);
    }
}
