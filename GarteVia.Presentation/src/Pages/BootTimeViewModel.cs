using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using GarteVia.Presentation.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System.Globalization;

namespace GarteVia.Presentation.Pages;

/// <summary>Windows' own timing of each start: to the desktop, then until it had calmed down.</summary>
/// <remarks>
/// Nothing here is measured with a stopwatch. Windows keeps its own account of every start and
/// writes it to a log that <see cref="IBootTimeReader"/> reads.
/// </remarks>
public sealed partial class BootTimeViewModel : ObservableObject
{
    private readonly IBootTimeReader reader;
    private readonly TweakEngine engine;
    private readonly TimeProvider time;

    /// <summary>How many starts to read – enough for one to mean something.</summary>
    public const int Read = 30;

    /// <summary>How many of those to list.</summary>
    public const int Listed = 8;

    private Task? _loading;

    public BootTimeViewModel(IBootTimeReader reader, TweakEngine engine, TimeProvider time)
    {
        this.reader = reader;
        this.engine = engine;
        this.time = time;
    }

    public string Title => Loc.T("Start-up time");
    public string Description => Loc.T("Windows' own timing of each start, from when Windows begins loading until the desktop has settled.");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSummary),
        nameof(LastText), nameof(LastWhen), nameof(TypicalText), nameof(CompareText), nameof(HasCompare))]
    public partial BootSummary? Summary { get; private set; }

    [ObservableProperty]
    public partial string? Message { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<BootRow> Rows { get; private set; } = [];

    public bool HasSummary => Summary is not null;
    public string LastText => Summary is { } s ? BootTimes.Text(s.Last.Total) : string.Empty;
    public string LastWhen => Summary is { } s ? Loc.T($"Last start: {When(s.Last.When)}") : string.Empty;
    public string TypicalText => Summary is { } s
        ? Loc.T($"Typical {BootTimes.Text(s.Typical)} · fastest {BootTimes.Text(s.Fastest)} (last {s.Counted} starts)")
        : string.Empty;

    /// <summary>What changed, stated once; null before there is a record of it to compare with.</summary>
    public string? CompareText
    {
        get
        {
            if (Summary is not { Before: { } before, Since: { } since } summary)
            {
                return null;
            }

            return Loc.T($"Before your first change with Combo's Tweaks: {BootTimes.Text(before)} typically ({summary.BeforeCount} starts). Since: {BootTimes.Text(since)} ({summary.SinceCount} starts).");
        }
    }

    public bool HasCompare => CompareText is not null;

    public string Note => Loc.T("Windows updates, new drivers and the programs that start with Windows change it too.");

    /// <summary>Loads once; later calls return the same in-flight task. Safe without locking (single UI thread).</summary>
    public Task LoadAsync() => _loading ??= LoadCoreAsync();

    [RelayCommand]
    private Task ReloadAsync() => _loading = LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        BootReadResult boots;
        DateTimeOffset? firstChange;
        try
        {
            (boots, firstChange) = await Background.RunAsync("Reading start-up times",
                () => (reader.Read(Read), engine.FirstChangeUtc()), Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            Message = Loc.T("Windows didn't answer in time. Try again later.");
            return;
        }

        Summary = BootTimes.Summarise(boots.Boots, firstChange);
        Rows = [.. boots.Boots.OrderByDescending(b => b.When).Take(Listed).Select(b => new BootRow(When(b.When), BootTimes.Text(b.Total), Loc.T($"Desktop after {BootTimes.Text(b.ToDesktop)}, settled {BootTimes.Text(b.AfterDesktop)} later")))];
        // Without administrator rights nothing was read at all: saying “no starts recorded” would be wrong.
        Message = boots is { NeedsAdmin: true }
            ? Loc.T("Windows keeps start-up times in a log only administrators can read. Start Combo's Tweaks as an administrator to see them.")
            : boots.Boots.Count == 0 ? Loc.T("Windows hasn't recorded a start-up time yet. One appears after your next restart.") : null;
    }

    /// <summary>Today, yesterday, or the date and time – whichever the person would say.</summary>
    private string When(DateTimeOffset when)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(when, time.LocalTimeZone);
        DateTime today = TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).Date;
        string clock = local.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (local.Date == today)
        {
            return Loc.T($"Today, {clock}");
        }

        if (local.Date == today.AddDays(-1))
        {
            return Loc.T($"Yesterday, {clock}");
        }

        // Older start-ups keep their clock as well as the day.
        return local.ToString(Loc.T("M"), Loc.DateCulture) + ", " + clock;
    }
}
