using GarteVia.Core.Apps;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One row of Startup Apps: an app that starts with Windows, with a command that switches it
/// on or off through the page's own handler.
/// </summary>
public sealed partial class StartupRowViewModel : ObservableObject
{
    /// <summary>
    /// The page supplies the handler, so this row never changes the item itself; it only hands
    /// itself back to the page.
    /// </summary>
    private readonly Func<StartupRowViewModel, Task> _toggle;

    public StartupRowViewModel(StartupItem item, Func<StartupRowViewModel, Task> toggle)
    {
        _toggle = toggle;
        Item = item;
    }

    public StartupItem Item { get; }
    public string Name => Item.Name;
    public string Details => Item.Publisher is { } pub ? $"{pub} · {Item.SourceText}" : Item.SourceText;
    public string IconPath => ProgramPaths.FromCommandLine(Item.Command);
    public bool Caution => Item.Caution;
    public bool AllUsers => Item.Scope == StartupScope.AllUsers;
    public bool IsOn => Item.State == StartupState.Enabled;
    /// <summary>
    /// An item whose state is Unknown can't be toggled, which matches "left alone" in StateText.
    /// </summary>
    public bool CanToggle => Item.State != StartupState.Unknown;
    public string StateText => Item.State switch
    {
        StartupState.Enabled => Loc.T("Starts with Windows"),
        StartupState.Disabled => Loc.T("Off"),
        _ => Loc.T("Unknown (left alone)"),
    };

    [RelayCommand]
    private Task ToggleAsync() => _toggle(this);
}
