using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// A dropdown entry: a display <see cref="Label"/> plus the nullable value it
/// selects (<see langword="null"/> meaning "no filter").
/// </summary>
public sealed record FilterOption<T>(string Label, T? Value) where T : struct
{
    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>A titled grid of tweak cards sharing one view.</summary>
public sealed class CardSection : ObservableObject
{
    /// <summary>Creates a section hosting one tab's tweaks.</summary>
    /// <param name="title">The header; <see langword="null"/> renders the cards flat.</param>
    /// <param name="cardTab">The raw <see cref="TweakTab"/> these cards come from.</param>
    /// <param name="subtitle">An optional secondary line under the header.</param>
    public CardSection(string? title, TweakTab cardTab, string? subtitle = null)
    {
        Title = title;
        Subtitle = subtitle;
        CardTab = cardTab;
        // Starts empty so every card shows until a caller sets Hidden through the init accessor;
        // Hidden is read-only after construction.
        Hidden = new HashSet<TweakId>();
        // The collection instance never changes, so bindings stay attached while cards are added
        // or removed in place.
        Cards = [];
    }

    /// <summary>The section header; <see langword="null"/> renders the cards flat.</summary>
    public string? Title { get; }

    /// <summary>An optional secondary line under <see cref="Title"/>, or <see langword="null"/>.</summary>
    public string? Subtitle { get; }

    /// <summary>Whether this section renders a titled card group.</summary>
    public bool HasTitle => Title != null;

    /// <summary>The raw tab these cards come from.</summary>
    public TweakTab CardTab { get; }

    /// <summary>Ids the view filters out of this section.</summary>
    public IReadOnlySet<TweakId> Hidden { get; init; }

    /// <summary>The view models bound to the cards.</summary>
    public ObservableCollection<TweakCardViewModel> Cards { get; }
}

/// <summary>A tab's non-card tool section.</summary>
/// <param name="Title">The section title; <see langword="null"/> renders the content without a header.</param>
/// <param name="Content">The content to show.</param>
/// <param name="Subtitle">An optional secondary line under <paramref name="Title"/>.</param>
public sealed record ToolSection(string? Title, object Content, string? Subtitle = null);

/// <summary>
/// The view model behind a navigation tab: a titled, icon-keyed group of card
/// <see cref="Sections"/> — by default its raw tweak category — plus curated
/// extras, tool sections below the cards, a toolbar and tips.
/// </summary>
public sealed partial class TweakTabViewModel : ObservableObject
{
    /// <param name="key">A stable key for the tab.</param>
    /// <param name="title">The tab's header text.</param>
    /// <param name="cardTab">The raw tab shown as this tab's default card group; ignored when <paramref name="sections"/> is given.</param>
    /// <param name="intro">An optional line of text above the tab.</param>
    /// <param name="extras">Curated tool cards shown above the cards.</param>
    /// <param name="tips">Extra sentences for the tab's Tips banner.</param>
    /// <param name="hidesCards">Whether the tab renders its own tweak UI, so its count is omitted from the header.</param>
    /// <param name="icon">The icon shown beside the title; defaults to the icon for <paramref name="cardTab"/>.</param>
    /// <param name="sections">This tab's card sections.</param>
    /// <param name="below">Non-card tool sections rendered under the card sections.</param>
    /// <param name="toolbar">Actions row above the sections.</param>
    public TweakTabViewModel(
        string key,
        string title,
        TweakTab cardTab,
        string? intro = null,
        IReadOnlyList<object>? extras = null,
        IReadOnlyList<string>? tips = null,
        bool hidesCards = false,
        string? icon = null,
        IReadOnlyList<CardSection>? sections = null,
        IReadOnlyList<ToolSection>? below = null,
        IReadOnlyList<object>? toolbar = null)
    {
        // An explicit icon wins; otherwise the icon follows cardTab even when explicit sections
        // host other raw tabs.
        Icon = icon ?? TweakIcons.For(cardTab);
        HidesCards = hidesCards;
        Key = key;
        Title = title;
        CardTab = cardTab;
        Intro = intro;
        // Without explicit sections, a tab gets one titled section that reuses its title and intro
        // as header and subtitle, so both appear twice. A tab whose cardTab is None gets no card
        // sections, which leaves CardTabs empty.
        Sections = sections ?? (cardTab != TweakTab.None ? [new CardSection(title, cardTab, intro)] : []);
        // Null lists become empty ones, so the view and HasTools can read Count without null
        // checks.
        Extras = extras ?? [];
        Below = below ?? [];
        Toolbar = toolbar ?? [];
        Tips = tips ?? [];
    }

    /// <summary>The icon drawn beside this tab's title.</summary>
    public string Icon { get; }

    /// <summary>Whether this tab renders its own tweak UI, so its header omits the count.</summary>
    public bool HidesCards { get; }

    /// <summary>Stable key for the tab.</summary>
    public string Key { get; }

    /// <summary>The tab's header text.</summary>
    public string Title { get; }

    /// <summary>The tab's default raw group — <see cref="TweakTab.None"/> for a title-only tool tab.</summary>
    public TweakTab CardTab { get; }

    /// <summary>An optional line of text above the tab, or <see langword="null"/>.</summary>
    public string? Intro { get; }

    /// <summary>This tab's card sections, in display order.</summary>
    public IReadOnlyList<CardSection> Sections { get; }

    /// <summary>Every raw tweak group this tab hosts.</summary>
    public IEnumerable<TweakTab> CardTabs => Sections.Select(s => s.CardTab);

    /// <summary>Curated tool cards shown above the cards.</summary>
    public IReadOnlyList<object> Extras { get; }

    /// <summary>Non-card tool sections rendered under the card sections.</summary>
    public IReadOnlyList<ToolSection> Below { get; }

    /// <summary>An actions row above the sections, rendered when non-empty.</summary>
    public IReadOnlyList<object> Toolbar { get; }

    /// <summary>Extra sentences for the tab's Tips banner.</summary>
    public IReadOnlyList<string> Tips { get; }

    /// <summary>Whether this tab has any extras, tool sections below the cards or tips.</summary>
    public bool HasTools => Extras.Count > 0 || Below.Count > 0 || Tips.Count > 0;

    /// <summary>The tab header's total item count.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
    public partial int Count { get; set; }

    /// <summary>The tab header text — <see cref="Title"/> plus the item count.</summary>
    public string Header => CardTab != TweakTab.None && !HidesCards && Count != 0
        ? $"{Title} ({Count})"
        : Title;
}
