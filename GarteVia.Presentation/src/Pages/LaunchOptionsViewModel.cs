using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GarteVia.Core.Localization;
using GarteVia.Core.Games;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Launch options shown read-only, with a single copy button each. Nothing is ever written: a launcher's own options
/// box stays the player's to edit. One game is shown at a time rather than a page of everything, and only that
/// game's options are copyable.
/// </summary>
public sealed partial class LaunchOptionsViewModel : ObservableObject
{
    private readonly IShellActions? _shell;
    private readonly IToastService? _toasts;

    public LaunchOptionsViewModel(IShellActions? shell, IToastService? toasts)
    {
        var names = new List<string>();
        // The game names are taken in catalog order. Game names are assumed to be unique, because
        // Game looks up the first match by name.
        names.AddRange(LaunchOptions.All.Select(g => g.Game));
        Games = new ReadOnlyCollection<string>(names);
        _shell = shell;
        _toasts = toasts;
        // This throws if the catalog is empty. It starts on the first game.
        Selected = Games[0];
    }

    public IReadOnlyList<string> Games { get; }

    public string Intro => Loc.T("Launch options mostly pick a mode or set a frame cap: none of these games has one that simply makes it faster. Nothing is changed here: copy an option and paste it into the launcher yourself.");

    /// <summary>
    /// Every property derived from Game is listed here. A new one that reads Game must be added, or
    /// it keeps showing the previous game.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Where), nameof(Options), nameof(HasOptions), nameof(Myths), nameof(HasMyths), nameof(Note))]
    public partial string? Selected { get; set; }

    /// <summary>
    /// First throws if Selected is null or matches no game. The view must only set Selected to a
    /// value from Games.
    /// </summary>
    private GameLaunchOptions Game => LaunchOptions.All.First(g => g.Game == Selected);

    public string Where => Loc.T(Game.Where);

    /// <summary>
    /// New row objects are built on every read. Bindings should read this property only when
    /// Selected changes.
    /// </summary>
    public IReadOnlyList<LaunchOptionRow> Options
    {
        get
        {
            var options = new List<LaunchOptionRow>();
            options.AddRange(Game.Options.Select(o => new LaunchOptionRow(o, Copy)));
            return new ReadOnlyCollection<LaunchOptionRow>(options);
        }
    }

    public bool HasOptions => Game.Options.Count > 0;

    public IReadOnlyList<LaunchMythRow> Myths
    {
        get
        {
            var rows = new List<LaunchMythRow>();
            // Only the explanation is translated. The option text is shown exactly as it must be
            // typed.
            rows.AddRange(Game.Myths.Select(m => new LaunchMythRow(m.Option, Loc.T(m.Why))));
            return new ReadOnlyCollection<LaunchMythRow>(rows);
        }
    }

    public bool HasMyths => Game.Myths.Count > 0;

    public string? Note => Game.Note is { } note ? Loc.T(note) : null;

    // Clipboard only: never edits the launcher's launch options, and says what it put there.
    private void Copy(string option)
    {
        // A failed copy is assumed to mean the clipboard is held by another program. Either result
        // is reported only if a toast service was given.
        if (_shell?.CopyText(option) == true)
        {
            // The option text is interpolated before Loc.T is called, so this lookup key differs
            // for every option.
            _toasts?.Show(ToastKind.Success, Loc.T("Copied"), Loc.T($"\"{option}\" is on the clipboard. Paste it into the launch options box."));
        }
        else
        {
            _toasts?.Show(ToastKind.Error, Loc.T("Couldn't copy"), Loc.T("Another program is using the clipboard. Try again in a moment."));
        }
    }
}

/// <summary>One launch option with its own copy button, and what it actually changes.</summary>
public sealed partial class LaunchOptionRow(LaunchOption option, Action<string> copy)
{
    public string Option => option.Option;
    public string What => Loc.T(option.What);
    public string Effect => Loc.T(option.Effect);
    [RelayCommand]
    private void Copy() => copy(option.Option);
}

public sealed record LaunchMythRow(string Option, string Why);
