using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Pages;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation;

/// <summary>
/// One result. Every kind of thing the palette can reach picks an action the same way, whether it is a tweak, a page,
/// a tab, a setting, or a button like Analyze or Check for updates.
/// </summary>
public sealed record PaletteItem(PaletteKind Kind, string Title, string Subtitle, string Icon,
    Func<Task> Run, IReadOnlyList<string>? Keywords = null)
{
    /// <summary>The section heading this row sits under, localized once.</summary>
    public string Group => Kind switch
    {
        PaletteKind.Tweak      => Loc.T("Tweaks"),
        PaletteKind.Page       => Loc.T("Pages"),
        PaletteKind.Tab        => Loc.T("Tabs"),
        PaletteKind.Setting    => Loc.T("Settings"),
        PaletteKind.Tool       => Loc.T("Tools"),
        _                      => Loc.T("Not included: see why"),
    };

    /// <summary>
    /// Set only on tweak rows. The palette reuses the very card the list shows rather than the tweak itself.
    /// </summary>
    public TweakCardViewModel? Card { get; init; }
}

/// <summary>
/// The quick picker behind Ctrl+K. It searches every tweak, every page, every tab, every setting, and it lets
/// something that was left out be looked at again, all from one place, so "where is…" is answered by typing it.
///
/// It deliberately reuses what already answers the same question well. Tweaks come from TweakSearch, the same
/// matcher the search page uses, so the palette and that page can never disagree about what a word finds, and a
/// result here examines the card the list already holds rather than asking the system a second time.
/// </summary>
public sealed partial class CommandPaletteViewModel : ObservableObject
{
    /// <summary>How many of each kind a search shows. Small on purpose: this is a way in, not a list to read.</summary>
    private const int MaxTweaks = 8;

    /// <summary>
    /// How many pages, tabs, settings and tools each kind may show; Search applies it per kind, so
    /// up to 20 such rows can appear together.
    /// </summary>
    private const int MaxOthers = 5;

    private readonly TweakCardStore _cards;

    /// <summary>
    /// The fixed answers, pages, tabs, and settings. Supplied rather than computed so the view name sits with its
    /// page, and so this type stays free of the views.
    /// </summary>
    private readonly Func<IReadOnlyList<PaletteItem>> _entries;

    /// <summary>Open a tweak's card.</summary>
    private readonly Func<TweakCardViewModel, Task> _openTweak;

    /// <summary>Open the record behind a Not included entry.</summary>
    private readonly Func<NeverIncludeItem, Task> _openNotIncluded;

    /// <summary>
    /// Setting this alone does not refresh HasNoResults, so Open and Close raise that change
    /// themselves.
    /// </summary>
    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    /// <summary>What was typed. Every change asks for a fresh set, so the list narrows as the words do.</summary>
    [ObservableProperty]
    public partial string Query { get; set; } = string.Empty;

    /// <summary>Everything found, in the order the groups take. Empty when nothing matches, which is its own answer.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<PaletteItem> Results { get; private set; } = Array.Empty<PaletteItem>();

    /// <summary>The row the arrow keys point at, and the one Enter acts on.</summary>
    [ObservableProperty]
    public partial PaletteItem? Selected { get; set; }

    /// <summary>The full ranked tweak hits last computed.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<SearchHit> TweakHits { get; private set; } = Array.Empty<SearchHit>();

    /// <summary>
    /// Only cards is checked for null; the three delegates are stored as given and are first called
    /// in Search or when a row runs.
    /// </summary>
    public CommandPaletteViewModel(
        TweakCardStore cards,
        Func<IReadOnlyList<PaletteItem>> entries,
        Func<TweakCardViewModel, Task> openTweak,
        Func<NeverIncludeItem, Task> openNotIncluded)
    {
        ArgumentNullException.ThrowIfNull(cards);
        _cards = cards;
        _entries = entries;
        _openTweak = openTweak;
        _openNotIncluded = openNotIncluded;
    }

    /// <summary>True while the palette is open and nothing matches.</summary>
    public bool HasNoResults => IsOpen && Results.Count == 0;

    /// <summary>
    /// The line shown when a query finds nothing. The getter is re-read by name whenever the results change, so the
    /// translation is looked up again each time.
    /// </summary>
    public string NoResultsText =>
        Loc.T($"Nothing matches \"{Query.Trim()}\". Try another word, like \"sleep\" or \"GPU\".");

    public void Open(string? query = null)
    {
        // Assigning Query already runs Search through OnQueryChanged when the text changes; the
        // explicit Search call below still runs when it does not, and after IsOpen is set.
        Query = query ?? string.Empty;
        IsOpen = true;
        Search();
    }

    [RelayCommand]
    public void Close()
    {
        IsOpen = false;
        // HasNoResults depends on IsOpen, which raises no change for it, so the view would keep a
        // stale empty-state line without this.
        OnPropertyChanged(nameof(HasNoResults));
    }

    /// <summary>Move the highlight up or down, wrapping at neither end. The view calls this on the two arrow keys.</summary>
    public void Move(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }

        // -1 means no row is highlighted, so a first press of Down (+1) lands on row 0, and Up
        // (-1) clamps to row 0 too.
        var at = Selected is null ? -1 : IndexOf(Selected);
        // Clamping rather than wrapping: with 3 rows, at row 2 and delta +1 gives 3, clamped back
        // to 2.
        Selected = Results[Math.Clamp(at + delta, 0, Results.Count - 1)];
    }

    private int IndexOf(PaletteItem item)
    {
        for (var i = 0; i < Results.Count; i++)
        {
            // Reference equality, because records compare by value and two distinct rows with
            // equal fields would otherwise match the first one.
            if (ReferenceEquals(Results[i], item))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Run a result, closing the palette first.
    /// </summary>
    [RelayCommand]
    public async Task RunAsync(PaletteItem? item)
    {
        // A null argument means Enter was pressed rather than a row clicked, so the highlighted
        // row is used.
        item ??= Selected;
        if (item is null)
        {
            return;
        }

        // Closing before awaiting means the palette is gone while the action runs, and a slow or
        // failing action leaves it closed.
        Close();
        await item.Run();
    }

    /// <summary>
    /// Rebuild the result set from the current query. Among pages, tabs, settings, and tools, a prefix on a name
    /// ranks first, a name containing the query next, a keyword after, then the longer descriptions.
    /// </summary>
    private void Search()
    {
        // The folded form is what Rank compares, while TweakSearch.Find below receives the raw
        // Query and does its own matching.
        var query = TweakSearch.Fold(Query);
        var entries = _entries();

        if (query.Length == 0)
        {
            // Nothing typed: the palette is just a way to reach the pages, so show those.
            TweakHits = Array.Empty<SearchHit>();
            Results = [.. entries.Where(e => e.Kind == PaletteKind.Page)];
            return;
        }

        // Only cards the store currently shows are searched, so hidden tweaks never appear as rows
        // here.
        var hits = TweakSearch.Find(Query, _cards.Cards.Where(_cards.IsShown));
        TweakHits = hits;

        // Hits without a card are skipped here; those carrying a NotIncluded record are picked up
        // below instead.
        var tweaks = hits
            .Where(h => h.Card is not null)
            .Take(MaxTweaks)
            .Select(h => new PaletteItem(PaletteKind.Tweak, h.Card!.Name, h.Card.Where, h.Card.Icon,
                () => _openTweak(h.Card!)) { Card = h.Card })
            .ToList();

        // A tweak listed here carries a check icon and an Ignore button the moment it is on screen, so it must not go
        // unknown until someone happens to open it.
        _cards.EnsureCheckedAsync(tweaks.Select(t => t.Card!.Id));

        // The fixed kind order sets the group order in Results; each kind is ranked and capped on
        // its own, so a strong page never crowds out tabs.
        var others = new[] { PaletteKind.Page, PaletteKind.Tab, PaletteKind.Setting, PaletteKind.Tool }
            .SelectMany(kind => entries
                .Where(e => e.Kind == kind)
                .Select(e => (Item: e, Rank: Rank(query, e)))
                .Where(x => x.Rank < 4)
                .OrderBy(x => x.Rank)
                .Take(MaxOthers)
                .Select(x => x.Item));

        // Up to three excluded items, taken from the same ranked hits in their order.
        var excluded = hits
            .Where(h => h.NotIncluded is not null)
            .Take(3)
            .Select(h => new PaletteItem(PaletteKind.NotIncluded, Loc.T(h.NotIncluded!.Item),
                Loc.T(h.NotIncluded.Reason), "ban", () => _openNotIncluded(h.NotIncluded!)));

        // Assigning Results fires OnResultsChanged, which moves the highlight to the first row.
        Results = [.. tweaks, .. others, .. excluded];
    }

    /// <summary>
    /// Lower is better. 4 means "not a match", which drops the entry, so only genuine hits are shown.
    /// </summary>
    private static int Rank(string foldedQuery, PaletteItem item)
    {
        var title = TweakSearch.Fold(item.Title);
        if (title.StartsWith(foldedQuery, StringComparison.Ordinal))
        {
            return 0;
        }

        if (title.Contains(foldedQuery, StringComparison.Ordinal))
        {
            return 1;
        }

        // Keywords may be null, and the == true treats that as no keyword match.
        if (item.Keywords?.Any(k => TweakSearch.Fold(k).Contains(foldedQuery, StringComparison.Ordinal)) == true)
        {
            return 2;
        }

        // Falling through every test returns 4, which Search filters out with Rank < 4.
        return TweakSearch.Fold(item.Subtitle).Contains(foldedQuery, StringComparison.Ordinal) ? 3 : 4;
    }

    partial void OnQueryChanged(string value) => Search();

    partial void OnResultsChanged(IReadOnlyList<PaletteItem> value)
    {
        // Each new result set resets the highlight to the first row, or to null when empty, so
        // Selected never points at a row from an older set.
        Selected = value.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoResults));
        // NoResultsText reads Query, so it is refreshed together with each result set.
        OnPropertyChanged(nameof(NoResultsText));
    }
}
