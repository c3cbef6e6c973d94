using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Christmas home look's state, and its clock.
///
/// <para><see cref="Tick"/> turns the stored preference, the licence and the calendar into what
/// the panel shows. <see cref="Start"/> runs it every second while the home page is on screen and
/// the window is in front, and every twenty seconds otherwise, until the cancel token fires.</para>
/// </summary>
public sealed partial class ChristmasViewModel : ObservableObject
{
    private readonly ChristmasLookSetting _look;
    private readonly ILicenceService _licence;
    private readonly Pricing _pricing;
    private readonly TimeProvider _time;
    private readonly IShellActions? _shell;
    private readonly SeasonGreetingMemory? _memory;

    private SeasonDay _lastDay;
    private bool _started;

    // The key of the last greeting handled, so a day is offered once per run.
    private string? _greeted;

    public ChristmasViewModel(
        ChristmasLookSetting look,
        ILicenceService licence,
        Pricing pricing,
        TimeProvider time,
        IShellActions? shell = null,
        SeasonGreetingMemory? memory = null)
    {
        ArgumentNullException.ThrowIfNull(look);
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(pricing);
        ArgumentNullException.ThrowIfNull(time);

        _look = look;
        _licence = licence;
        _pricing = pricing;
        _time = time;
        _shell = shell;
        _memory = memory;

        // A change to the look or the licence updates the card at once.
        look.Changed += (_, _) => Tick();
        // These handlers are attached before the first tick, so a change made during construction
        // is not missed.
        licence.Changed += (_, _) => Tick();

        // This first tick fills every property before the page binds, so the card never starts out
        // blank.
        Tick();
    }

    // ---------------------------------------------------------------------
    // Who it is for, and who sees it
    // ---------------------------------------------------------------------

    // Set after construction: the name used in the greetings, or null.
    public Func<string?> FirstName { get; set; } = () => null;

    /// <summary>
    /// Whether the greeting may be shown now. Set by the shell.
    /// </summary>
    public Func<bool>? CanGreet { get; set; }

    /// <summary>
    /// Whether the home page is the page on screen. The clock ticks fast only while it is.
    /// </summary>
    public bool HomeInView { get; set; }

    /// <summary>
    /// Whether the window is in front; the clock speeds up while it is. Null reads as true.
    /// </summary>
    public Func<bool>? InFront { get; set; }

    /// <summary>
    /// The look setting the page binds to. Changes run <see cref="Tick"/> through the setting's event.
    /// </summary>
    public ChristmasLookSetting Look => _look;

    // ---------------------------------------------------------------------
    // What the card says
    // ---------------------------------------------------------------------

    /// <summary>Whether the calendar is in the season.</summary>
    [ObservableProperty]
    public partial bool IsSeason { get; private set; }

    /// <summary>Whether the advent card shows: <see cref="IsSeason"/> and its preference.</summary>
    [ObservableProperty]
    public partial bool ShowLook { get; private set; }

    /// <summary>The line above the countdown: "Christmas in", "New Year in", or the day's greeting.</summary>
    [ObservableProperty]
    public partial string Headline { get; private set; } = string.Empty;

    /// <summary>The countdown itself. Empty on the day.</summary>
    [ObservableProperty]
    public partial string HeadlineValue { get; private set; } = string.Empty;

    /// <summary>The New Year countdown under the headline. Empty when there is none.</summary>
    [ObservableProperty]
    public partial string SecondLine { get; private set; } = string.Empty;

    /// <summary>Whether today is a greeting day.</summary>
    [ObservableProperty]
    public partial bool IsGreetingDay { get; private set; }

    /// <summary>The icon name for the card's corner: a tree up to Christmas Day, a party popper after.</summary>
    [ObservableProperty]
    public partial string Icon { get; private set; } = "tree-pine";

    // ---------------------------------------------------------------------
    // The home page greeting under the name
    // ---------------------------------------------------------------------

    /// <summary>The home page greeting for today, or null when the look is not shown.</summary>
    public string? HomeGreeting =>
        ShowLook
            ? ChristmasSeason.HomeGreeting(ChristmasSeason.LocalNow(_time), FirstName())
            : null;

    // ---------------------------------------------------------------------
    // The sale: Premium at a sale price, with a code at checkout
    // ---------------------------------------------------------------------

    /// <summary>Whether the sale panel shows for this licence and time.</summary>
    [ObservableProperty]
    public partial bool ShowSale { get; private set; }

    /// <summary>The panel's title, naming what it is buying.</summary>
    public string SaleTitle => Loc.T($"Christmas sale: Premium {25}% off");

    /// <summary>The code. On its own line in its own face, and the thing the button copies.</summary>
    public string Code => "XMAS25";

    /// <summary>The stock and the deadline.</summary>
    public string SaleLine
    {
        get
        {
            // The end is shown in the user's local zone. DateTime keeps the wall-clock time after
            // the offset is dropped.
            var ends = TimeZoneInfo.ConvertTime(ChristmasSale.Ends, _time.LocalTimeZone).DateTime;
            var culture = CultureInfo.CurrentCulture;
            // This gives the day and short month name, then the culture's short time, joined by a
            // comma.
            var when = ends.ToString("d MMM", culture) + ", " + ends.ToString("t", culture);
            return Loc.T($"First {20} buyers · ends {when}");
        }
    }

    /// <summary>The price a year, before the code, struck through. The shop price, never a literal.</summary>
    public string OldPrice => _pricing.Format(_pricing.Price(TweakTier.Premium));

    /// <summary>The price a year, with the code: what the checkout charges.</summary>
    public string SalePrice => _pricing.Format(ChristmasSale.Price(_pricing));

    /// <summary>How to use it, for anyone who does not trust the button.</summary>
    public string SaleHowTo => Loc.T(
        "At checkout, choose Add promotion code and enter XMAS25.");

    /// <summary>What the last copy said.</summary>
    [ObservableProperty]
    public partial string? SaleMessage { get; private set; }

    // ---------------------------------------------------------------------
    // The greeting that opens with the window
    // ---------------------------------------------------------------------

    /// <summary>Whether the greeting panel shows. "Close" puts it away.</summary>
    [ObservableProperty]
    public partial bool ShowGreeting { get; private set; }

    /// <summary>Whether the greeting is the New Year's.</summary>
    [ObservableProperty]
    public partial bool GreetingIsNewYear { get; private set; }

    /// <summary>The greeting's title for the day.</summary>
    [ObservableProperty]
    public partial string? GreetingTitle { get; private set; }

    /// <summary>The line under it, naming who is wished.</summary>
    [ObservableProperty]
    public partial string GreetingLine { get; private set; } = string.Empty;

    // ---------------------------------------------------------------------

    /// <summary>
    /// What the card says, read from the preference, the licence and the calendar.
    /// </summary>
    public void Tick()
    {
        var local = ChristmasSeason.LocalNow(_time);

        IsSeason = ChristmasSeason.IsOn(local);
        var wasShown = ShowLook;
        // The card needs both the calendar and the user's preference. Turning the preference off
        // hides it even in season.
        ShowLook = IsSeason && _look.IsOn;

        // The sale reads the UTC clock and the licence tier only. It can show while the look is
        // off or out of season.
        ShowSale = ChristmasSale.Shows(_licence.Tier, _time.GetUtcNow());

        // HomeGreeting is computed rather than stored, so its change is raised by hand, first when
        // the look turns on or off.
        if (wasShown != ShowLook)
        {
            OnPropertyChanged(nameof(HomeGreeting));
        }

        // A new day changes the home greeting.
        var today = ChristmasSeason.Today(local);
        // The greeting's wording depends on the day, so it is raised again the first time a tick
        // lands on a new day, even if the look stayed on.
        if (today != _lastDay)
        {
            _lastDay = today;
            OnPropertyChanged(nameof(HomeGreeting));
        }

        IsGreetingDay = today is not SeasonDay.None;
        // Any January day, or a day after the 25th, counts as after Christmas. So the 25th still
        // shows the tree and the 26th shows the popper.
        Icon = local.Month == 1 || local.Day > 25 ? "party-popper" : "tree-pine";

        var list = ChristmasSeason.Countdowns(_time);
        var first = list.FirstOrDefault();

        switch (today)
        {
            case SeasonDay.Christmas:
                Headline = ChristmasSeason.GreetingTitle(today, local);
                HeadlineValue = string.Empty;
                break;
            case SeasonDay.NewYear:
                Headline = ChristmasSeason.GreetingTitle(today, local);
                HeadlineValue = string.Empty;
                break;
            default:
                // With no countdowns left, the headline reads "New Year in" and the value stays
                // empty.
                Headline = first?.Day == SeasonDay.Christmas ? Loc.T("Christmas in") : Loc.T("New Year in");
                HeadlineValue = first is null ? string.Empty : ChristmasSeason.Left(first.Left);
                break;
        }

        // On Christmas Day, or while more than one countdown runs, also show the New Year one.
        var next = list.FirstOrDefault(c => c.Day == SeasonDay.NewYear);
        // Before Christmas Day this shows only while both countdowns run. On Christmas Day the
        // headline is the greeting, so the New Year countdown moves here.
        SecondLine = next is not null && (today == SeasonDay.Christmas || list.Count > 1)
            ? Loc.T($"New Year in {ChristmasSeason.Left(next.Left)}")
            : string.Empty;

        TryGreet(local, today);
    }

    // ---------------------------------------------------------------------
    // The greeting, and not for the same day twice
    // ---------------------------------------------------------------------

    /// <summary>
    /// Shows the greeting if this is a day to see one, the shell allows it, and it has not been
    /// played for this day before.
    /// </summary>
    private void TryGreet(DateTime local, SeasonDay day)
    {
        // Only greet where the memory can record it, so a day is not greeted on every run.
        if (!ShowLook || day == SeasonDay.None || ShowGreeting || _memory is not { CanRemember: true })
        {
            return;
        }

        var key = ChristmasSeason.GreetingKey(day, local);
        // A null CanGreet counts as not allowed, because null is not true. Nothing is shown until
        // the shell sets it.
        if (key == _greeted || CanGreet?.Invoke() != true)
        {
            return;
        }

        // Remember before showing: a crash on the next line still counts as played.
        if (_memory.Played(key) || !_memory.Remember(key))
        {
            // A key already played, or one the memory could not store, is marked as handled. Later
            // ticks then skip it without asking the memory again every second.
            _greeted = key;
            return;
        }

        // The key is recorded before the panel opens. A tick while the panel is up returns early
        // on ShowGreeting anyway.
        _greeted = key;
        GreetingIsNewYear = day == SeasonDay.NewYear;
        GreetingTitle = ChristmasSeason.GreetingTitle(day, local);
        // FirstName is read now, so a name set after construction still reaches the greeting.
        GreetingLine = ChristmasSeason.GreetingLine(day, FirstName());
        ShowGreeting = true;
    }

    // ---------------------------------------------------------------------
    // Start, and the buttons the card shows
    // ---------------------------------------------------------------------

    /// <summary>
    /// Starts the clock once; later calls do nothing.
    /// </summary>
    public void Start(CancellationToken stop)
    {
        if (_started)
        {
            return;
        }

        // The flag is set before the loop begins, so a second Start cannot start a second clock.
        _started = true;
        // The task is discarded. RunAsync catches its own faults so none go unobserved.
        _ = RunAsync(stop);
    }

    /// <summary>
    /// Once a second while the home page is on screen and the window in front, twenty seconds
    /// otherwise. On <see cref="TimeProvider"/>, so a test that runs the calendar steps this clock
    /// with it.
    /// </summary>
    /// <remarks>
    /// Still <see cref="Tick"/> every time: the greeting day and the sale's close are read from
    /// the clock, and a page left open would otherwise keep showing yesterday.
    /// </remarks>
    private async Task RunAsync(CancellationToken stop)
    {
        try
        {
            // Cancellation is checked before each wait, so a token that has already fired never
            // ticks.
            while (!stop.IsCancellationRequested)
            {
                // Fast only while the home page is on screen, the look is shown and the window is in front.
                var fast = HomeInView && ShowLook && (InFront is null || InFront());
                // The speed is chosen before the wait. A page that comes into view can take up to
                // twenty seconds to switch to the one-second pace. Cancelling the token ends the
                // wait with OperationCanceledException.
                await Task.Delay(fast ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(20), _time, stop);
                Tick();
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Nobody awaits this task; log and stop rather than leave the fault unobserved.
            PerformanceLog.Write($"Christmas look: the clock stopped ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    /// <summary>Puts the code on the clipboard. The card never pastes for the buyer.</summary>
    [RelayCommand]
    private void CopyCode()
    {
        // With no shell, or a failed copy, the message tells the buyer to type the code instead.
        SaleMessage = _shell?.CopyText("XMAS25") == true
            ? Loc.T("Copied XMAS25. Paste it at checkout.")
            : Loc.T("The code is XMAS25: type it at checkout.");
    }

    /// <summary>
    /// Opens the Premium purchase page, unless its address is still a placeholder.
    /// </summary>
    [RelayCommand]
    private void GetPremium()
    {
        // With a placeholder address the button does nothing, so no unfinished link is opened.
        if (!_pricing.BuyUrlIsPlaceholder)
        {
            // Free is passed as the tier being upgraded from, whatever the licence holds.
            _shell?.OpenWebsite(_pricing.BuyUrl(TweakTier.Premium, TweakTier.Free));
        }
    }

    /// <summary>
    /// Puts the greeting away. It is already remembered, so it does not come back for the same day.
    /// </summary>
    [RelayCommand]
    private void CloseGreeting()
    {
        // The memory is not touched here. The day was already recorded when the greeting opened.
        ShowGreeting = false;
    }
}
