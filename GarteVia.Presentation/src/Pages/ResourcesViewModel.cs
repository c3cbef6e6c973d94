/*
 * Builds the resources page: the three tabs, the shortcut and guide lists taken from the resource
 * catalog, and one download row per catalog download. The Open command runs a shortcut through the
 * shell and writes the outcome to ShortcutStatus for the page to show.
 */
using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Learn and find tools: back-to-basics, rebooting safely, how to record a
/// boot, and the handful of official downloads.
/// </summary>
public sealed partial class ResourcesViewModel : PageViewModel
{
    private readonly IShellActions _shell;

    /// <summary>
    /// The lists are built once here and never rebuilt. Every download row shares the same
    /// downloads service and shell. Tabs is set by its initializer before this body runs, so
    /// Tabs[0] already exists and the page opens on Shortcuts.
    /// </summary>
    public ResourcesViewModel(IShellActions shell, OfficialDownloads downloads)
    {
        // Catalog prose keys → display language; identity in English.
        Shortcuts = new List<ShortcutItem>(
            ResourceCatalog.Shortcuts.Select(s => ResourceTexts.Translated(s)));
        Guides    = new List<GuideItem>(
            ResourceCatalog.Guides.Select(g => ResourceTexts.Translated(g)));
        _shell    = shell;
        Downloads = new List<DownloadRowViewModel>(
            ResourceCatalog.Downloads.Select(d => new DownloadRowViewModel(d, downloads, shell)));
        SelectedTab = Tabs[0];
    }

    public override string Key => "resources";
    public override string Title => Loc.T("Resources");
    public override string Icon => "book-open";
    public override string Subtitle => Loc.T("Step-by-step guides and official downloads.");

    public IReadOnlyList<PageTab> Tabs { get; } = new[]
    {
        new PageTab("Shortcuts", "toolbox"),
        new PageTab("Downloads", "download"),
        new PageTab("Guides", "book-open"),
    };

    /// <summary>Which tab is showing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShortcuts), nameof(IsDownloads), nameof(IsGuides))]
    public partial PageTab SelectedTab { get; set; }

    /// <summary>
    /// Each flag compares SelectedTab with one entry of Tabs. In this file SelectedTab is only set
    /// from Tabs, so exactly one flag is true.
    /// </summary>
    public bool IsShortcuts => SelectedTab == Tabs[0];
    public bool IsDownloads => SelectedTab == Tabs[1];
    public bool IsGuides => SelectedTab == Tabs[2];

    /// <summary>Open a tab by name, for links that point into this page.</summary>
    public override bool SelectTab(string key)
    {
        // An unknown key returns false and leaves the current tab unchanged.
        var tab = Tabs.FirstOrDefault(t => t.Key == key);
        if (tab is null) return false;
        SelectedTab = tab;
        return true;
    }

    public IReadOnlyList<ShortcutItem> Shortcuts { get; }

    public IReadOnlyList<DownloadRowViewModel> Downloads { get; }
    public IReadOnlyList<GuideItem> Guides { get; }

    public string DownloadsIntro => Loc.T(
        "Only from each maker's own website, and kept only if Windows confirms the maker's digital signature. Nothing is ever started for you.");

    /// <summary>Result line for opening a shortcut.</summary>
    [ObservableProperty]
    public partial string ShortcutStatus { get; private set; } = string.Empty;

    [RelayCommand]
    private void Open(ShortcutItem shortcut)
    {
        if (shortcut is null) return;
        // The shortcut is looked up again in the catalog by Id. If the catalog has no entry for
        // that Id, the item passed in is used.
        var localized = ResourceCatalog.Shortcut(shortcut.Id) ?? shortcut;
        var name = Loc.T(localized.Name);
        try
        {
            // Only InvalidOperationException and Win32Exception are caught and shown, with their
            // message, in the status line. Any other exception propagates to the caller.
            _shell.OpenShortcut(localized);
            ShortcutStatus = Loc.T($"Opened {name}.");
        }
        catch (Exception ex) when (ex is System.InvalidOperationException
                                        or System.ComponentModel.Win32Exception)
        {
            ShortcutStatus = Loc.T($"{name} couldn't be opened: {ex.Message}");
        }
    }
}
