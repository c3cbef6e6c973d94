using GarteVia.Core.Actions;
using GarteVia.Core.Input;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>The Hardware page's tools: the mouse polling rate and TRIM &amp; Defragment.</summary>
public class HardwarePageTests
{
    /// <summary>The real clock with its waits cut short, so a five-second measurement takes a moment.</summary>
    private sealed class Hurried : TimeProvider
    {
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, dueTime > TimeSpan.Zero ? dueTime / 250 : dueTime, period);
    }

    /// <summary>A mouse moved for a second that reports every millisecond.</summary>
    private sealed class Mouse : IMouseReportProbe
    {
        public long TicksPerSecond => 1000;
        public IReadOnlyList<long> Reports { get; } = [.. Enumerable.Range(0, 1000).Select(i => (long)i)];
        public bool Stopped { get; private set; }
        public bool Start() => true;
        public void Stop() => Stopped = true;
    }

    /// <summary>One SSD, last optimised by Windows on 5 January 2026.</summary>
    private sealed class Drives : IDriveTools
    {
        public int Optimised { get; private set; }
        public IReadOnlyList<FixedDrive> ListDrives() => [new("C", "Windows", "NTFS", 1_000_000_000_000, DriveMedia.Ssd)];
        public DateTimeOffset? WindowsLastRun(FixedDrive drive) => new DateTimeOffset(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);
        public bool Optimise(FixedDrive drive, CancellationToken cancellationToken) => ++Optimised > 0;
    }

    [Fact]
    public async Task A_mouse_reporting_every_millisecond_reads_as_a_steady_1000_Hz()
    {
        var mouse = new Mouse();
        var polling = new GuiRig().Shell(s => s with { Mouse = mouse, Time = new Hurried() }).Tool<MousePollingViewModel>("hardware");

        await polling.StartCommand.ExecuteAsync(null);

        Assert.Equal(("1000 Hz", true, "Steady: your mouse is set to 1000 Hz."), (polling.Result, polling.IsGood, polling.Detail));
        Assert.True(mouse.Stopped);
    }

    [Fact]
    public async Task On_Free_a_drive_is_listed_with_its_last_optimise_but_is_not_optimised()
    {
        var drives = new Drives();
        var page = new GuiRig().Shell(s => s with { Drives = drives }).Tool<OptimiseDrivesViewModel>("hardware");

        await page.LoadAsync();
        var drive = Assert.Single(page.Drives);
        Assert.Equal((drive, "Last optimised: 5 Jan 2026 (by Windows)"), (page.SelectedDrive, drive.LastRan));
        Assert.True(page.Lock.IsLocked);
        Assert.False(page.OptimiseCommand.CanExecute(null));
        await page.OptimiseCommand.ExecuteAsync(null); // pressed anyway: the engine refuses it too

        Assert.Equal((0, "Needs Plus (this PC has Free)."), (drives.Optimised, page.Status));
    }
}
