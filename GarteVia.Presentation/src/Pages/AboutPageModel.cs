using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// A tray menu row. <see langword="record"/> with the row parameters — <c>Text</c>,
/// <c>Checked</c>, <c>Enabled</c>, <c>Run</c> and <c>Items</c>.
/// </summary>
public sealed record CrosshairTrayItem(
    string Text,
    bool Checked = false,
    bool Enabled = true,
    Action? Run = null,
    IReadOnlyList<CrosshairTrayItem>? Items = null)
{
    /// <summary>A <see cref="Separator"/> — a thin line between groups of rows.</summary>
    public static CrosshairTrayItem Separator { get; } = new CrosshairTrayItem(string.Empty);

    /// <summary>Whether this item renders as a <see cref="Separator"/>.</summary>
    public bool IsSeparator => ReferenceEquals(this, Separator);
}

/// <summary>
/// A tile on the Home page; <see langword="record"/>. <see cref="LinkText"/>/<see cref="LinkIcon"/>/
/// <see cref="LinkToolTip"/> derive the jump link — a deep-link into Windows' own Settings when
/// <paramref name="ShortcutId"/> is set (external-link icon), else an in-app page link
/// (<paramref name="PageKey"/>/<paramref name="PageText"/>; arrow icon).
/// </summary>
public sealed record InfoTile(
    string Label,
    string Value,
    string Icon,
    string? Detail = null,
    string? ShortcutId = null,
    string? PageKey = null,
    string? PageText = null)
{
    /// <summary>The deep-link row's footer text — the shortcut's localized name.</summary>
    public string? LinkText
    {
        // Computed on every read, so a change of UI language shows up the next time the property
        // is read without rebuilding the tile.
        get
        {
            // Without a shortcut the footer falls back to the in-app page's text, which is null
            // when no page link was given either.
            if (ShortcutId is null)
            {
                // An unset ShortcutId takes this branch even when PageText is also null, so a tile
                // with neither link yields null here.
                return PageText;
            }
            // The name from ResourceCatalog.Shortcut is passed through Loc.T before display; if
            // the id finds no shortcut or the shortcut has no name, the footer text is null rather
            // than the raw id.
            return Core.Resources.ResourceCatalog.Shortcut(ShortcutId)?.Name is { } name
                ? Core.Localization.Loc.T(name)
                : null;
        }
    }

    /// <summary>The jump-link icon — external (a Settings deep-link) or a plain arrow (in-app page).</summary>
    public string? LinkIcon => ShortcutId is not null ? "external-link" : "arrow-right";

    /// <summary>The tooltip on the jump-link row, or <see langword="null"/> when neither jump applies.</summary>
    public string? LinkToolTip
        => ShortcutId is not null
            ? Core.Localization.Loc.T($"Opens {LinkText} in Windows' Settings")
            : (PageText is not null
                ? Core.Localization.Loc.T($"Opens {PageText}")
                : null);
}

/// <summary>A "What's new" release highlight on the Home page; <see langword="record"/>.</summary>
public sealed record WhatsNewCard(string Title, string Text, string Art);

/// <summary>
/// One Home page quick-start step — <see cref="IsDone"/>, a <see cref="ObservableObject"/> so
/// checking a step off raises a change notification.
/// </summary>
/// <param name="id">Stable id of the step.</param>
/// <param name="text">The step's prompt.</param>
/// <param name="subtitle">Extra detail beneath the prompt.</param>
/// <param name="pageKey">The key of the page the step belongs to.</param>
public sealed partial class QuickstartItem(string id, string text, string subtitle, string pageKey) : ObservableObject
{
    /// <summary>Stable id of the step.</summary>
    public string Id { get; } = id;

    /// <summary>The step's prompt.</summary>
    public string Text { get; } = text;

    /// <summary>Extra detail beneath the prompt.</summary>
    public string Subtitle { get; } = subtitle;

    /// <summary>The key of the page the step belongs to.</summary>
    public string PageKey { get; } = pageKey;

    /// <summary>Whether the step is done.</summary>
    [ObservableProperty]
    public partial bool IsDone { get; set; }
}
