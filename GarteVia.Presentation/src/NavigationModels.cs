/*
 * Sidebar navigation models: NavItem wraps a page view model, mirroring its title and icon and
 * forwarding badge changes, while NavSection groups items and flips its expanded state through a
 * generated command, then notifies an optional callback.
 */
using System;
using System.Collections.Generic;
using GarteVia.Presentation.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation;

/// <summary>
/// A top-level sidebar entry bound to a single page.
/// </summary>
public sealed partial class NavItem : ObservableObject
{
    private readonly string? _badge;

    public NavItem(PageViewModel page, bool isAccent = false, string? badge = null)
    {
        Page = page;
        IsAccent = isAccent;
        _badge = badge;

        // Re-raises the page's Badge change as this item's own, since Badge is computed and has no
        // setter to notify.
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PageViewModel.Badge))
            {
                OnPropertyChanged(nameof(Badge));
            }
        };
    }

    public PageViewModel Page { get; }

    public string Title => Page.Title;

    public string Icon => Page.Icon;

    public bool IsAccent { get; }

    /// <summary>
    /// A badge passed to the constructor takes precedence; the page's badge is used only when that
    /// one was null.
    /// </summary>
    public string? Badge => _badge ?? Page.Badge;

    [ObservableProperty]
    public partial bool IsCurrent { get; set; }
}

/// <summary>
/// A collapsible sidebar group containing nav items.
/// </summary>
public sealed partial class NavSection : ObservableObject
{
    private readonly Action<NavSection>? _onToggled;

    public NavSection(string key, string title, IReadOnlyList<NavItem> items, bool expanded = true, Action<NavSection>? onToggled = null)
    {
        Key = key;
        Title = title;
        Items = items;
        IsExpanded = expanded;
        _onToggled = onToggled;
    }

    public string Key { get; }

    public string Title { get; }

    public IReadOnlyList<NavItem> Items { get; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [RelayCommand]
    private void Toggle()
    {
        IsExpanded = !IsExpanded;
        // The callback runs after the flip, so it sees the new IsExpanded value.
        _onToggled?.Invoke(this);
    }

    public override string ToString() => Title;
}
