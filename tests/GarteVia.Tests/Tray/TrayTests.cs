/*
 * Tests the tray start path from three sides. Command-line arguments pick tray mode and an
 * optional timer hold value. The Settings page's Start with Windows toggle writes and removes the
 * per-user Run entry on the fake machine. The season greeting, built fresh at each tray start over
 * a shared memory store, shows on the first start of a greeting day but not on the next.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Licensing;
using GarteVia.Core.Startup;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Tray;

public class TrayTests
{
    [Theory]
    [InlineData("--tray --hold 0.75", 0.75)]
    [InlineData("--tray --hold 2", 0.5)] // out of range: the least value is held
    [InlineData("--tray", null)]
    public void The_tray_holds_the_timer_at_the_value_after_hold(string commandLine, double? held)
    {
        var args = commandLine.Split(' ');

        // As Program reads its arguments.
        Assert.True(TrayHoldCommand.IsTrayMode(args));
        // HoldFrom is asked only when HoldsTimer reports a hold, so a bare --tray gives the
        // expected null.
        Assert.Equal(held, TrayHoldCommand.HoldsTimer(args) ? TrayHoldCommand.HoldFrom(args) : null);
    }

    [Fact]
    public async Task Start_with_Windows_writes_the_tray_Run_value_and_a_second_press_removes_it()
    {
        var rig = new GuiRig(AppSettingsTweaks.StartWithWindows);
        // The exe path is fixed, so the expected Run value below, the quoted path followed by
        // --tray, is known exactly.
        var settings = rig.Shell(s => s with { ExePath = () => @"C:\Tools\GarteVia.exe" }).Pages.OfType<SettingsViewModel>().Single();

        await settings.ToggleStartWithWindowsCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.Str(@"""C:\Tools\GarteVia.exe"" --tray"), rig.Machine[StartupApps.UserRun, "GarteVia"]);
        Assert.True(settings.StartWithWindows);

        // Running the same command again toggles it off: the value is deleted and the flag falls
        // back to false.
        await settings.ToggleStartWithWindowsCommand.ExecuteAsync(null);
        Assert.Null(rig.Machine[StartupApps.UserRun, "GarteVia"]);
        Assert.False(settings.StartWithWindows);
    }

    [Fact]
    public void The_season_greeting_shows_once_on_each_greeting_day()
    {
        var rig = new GuiRig();
        var clock = FakeClock.At(new(2026, 12, 25, 12, 0, 0, TimeSpan.Zero));
        var memory = new SeasonGreetingMemory(rig.Store, WinPath.Parse(@"C:\Users\player\AppData\Local\GarteVia\season-greeting"));
        // As the tray's SeasonGreeter builds it at each start, with the screen free.
        ChristmasViewModel TrayStarts()
        {
            // Each call builds a new view model over the same clock and memory, so only the memory
            // records that the greeting was already shown.
            var season = new ChristmasViewModel(new ChristmasLookSetting(rig.Settings), rig.Licence, Pricing.Current, clock, null, memory)
            { CanGreet = () => true };
            season.Tick();
            return season;
        }

        Assert.Equal("Merry Christmas!", TrayStarts().GreetingTitle);
        // This is a second start on the same day, so the stored memory keeps the greeting hidden.
        Assert.False(TrayStarts().ShowGreeting);

        // Seven days after noon on 25 December is 1 January 2027, a different greeting day with
        // its own title.
        clock.Advance(TimeSpan.FromDays(7));
        Assert.Equal("Happy New Year 2027!", TrayStarts().GreetingTitle);
    }
}
