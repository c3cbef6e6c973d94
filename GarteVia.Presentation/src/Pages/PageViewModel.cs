using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// A page of the window. The shell shows one page at a time; a page raises
/// <see cref="NavigateRequested"/> with the key of the page it wants, and the shell switches.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>The key the shell knows this page by.</summary>
    public abstract string Key { get; }

    /// <summary>The page's title.</summary>
    public abstract string Title { get; }

    /// <summary>Path data for the page's sidebar icon; <c>null</c> hides the icon on that page.</summary>
    public abstract string? Icon { get; }

    /// <summary>Whether the page is reached from a footer link rather than a sidebar tab of its own.</summary>
    public virtual bool IsFooter => false;

    /// <summary>Whether this page has a sidebar tab of its own.</summary>
    public virtual bool ShowInSidebar => true;

    /// <summary>A small count shown after the title in the sidebar; <c>null</c> shows none.</summary>
    public virtual string? Badge => null;

    /// <summary>The top bar title. The same as <see cref="Title"/> unless a page overrides it.</summary>
    public virtual string HeaderTitle => Title;

    /// <summary>A short subtitle under the top bar title; <c>null</c> by default.</summary>
    public virtual string? Subtitle => null;

    /// <summary>Selects a tab of the page's dialog by key: <c>true</c> if the page had a tab with that key, <c>false</c> otherwise,
    /// which is the default.</summary>
    public virtual bool SelectTab(string key) => false;

    /// <summary>The tweaks this page hosts; none by default.</summary>
    public virtual IReadOnlyList<TweakId> TweaksInView => [];

    /// <summary>Called once the page has been shown. Pages that keep their own load start it here; default no-op.</summary>
    public virtual Task OnShownAsync() => Task.CompletedTask;

    /// <summary>Called when the page has been hidden; default no-op.</summary>
    public virtual void OnHidden() { }

    /// <summary>Raised when this page wants another page shown.</summary>
    public event EventHandler<string>? NavigateRequested;

    /// <summary>Asks the shell to switch to another page.</summary>
    protected void RequestNavigate(string target) => NavigateRequested?.Invoke(this, target);
}
