using System;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The dedicated way back from potato graphics. Turning the card off restores exactly what it found, so a player
/// who created a profile by hand never has NVIDIA's settings silently removed. Reset to NVIDIA's defaults is the
/// separate, heavier option: it drops the overrides JalmeLia added and deleted its own profile.
/// </summary>
public sealed partial class PotatoBackToNormalViewModel : ObservableObject, IUsesTweaks
{
    private readonly TweakCardStore _cards;
    private readonly TweakCardViewModel? _potato;
    private readonly TweakCardViewModel? _reset;

    public PotatoBackToNormalViewModel(TweakCardStore cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        _cards = cards;
        _potato = cards.Find(GpuTweaks.FortnitePotatoGraphics.Id);
        _reset = cards.Find(FixTweaks.FortniteNvidiaDefaults.Id);
        // Either card may be missing from the store. OfType drops the nulls, so only cards that
        // were found are watched.
        foreach (var card in new[] { _potato, _reset }.OfType<TweakCardViewModel>())
        {
            card.PropertyChanged += (_, e) =>
            {
                // These four properties are the only card properties that any of the derived
                // values below read. A new dependency must be added here, or the page goes stale.
                if (e.PropertyName is nameof(TweakCardViewModel.HasUndo)
                    or nameof(TweakCardViewModel.IsChecking)
                    or nameof(TweakCardViewModel.StatusKind)
                    or nameof(TweakCardViewModel.CanToggle))
                {
                    Changed();
                }
            };
        }
    }

    /// <summary>
    /// This must list the same two ids that the constructor looks up.
    /// </summary>
    public System.Collections.Generic.IEnumerable<TweakId> TweaksUsed => [GpuTweaks.FortnitePotatoGraphics.Id, FixTweaks.FortniteNvidiaDefaults.Id];

    /// <summary>Whether potato graphics is currently on, which is what "back to normal" undoes.</summary>
    public bool IsOn => _potato?.HasUndo == true;

    /// <summary>Whether the NVIDIA reset is currently on.</summary>
    public bool IsReset => _reset?.HasUndo == true;

    /// <summary>
    /// Reset is offered when the profile has drifted outside the app, and never while potato graphics is on,
    /// which has its own undo.
    /// </summary>
    public bool CanReset => !IsOn
        && _reset is { HasUndo: false, IsChecking: false, CanToggle: true }
        && _reset.StatusKind is
            TweakStatusKind.NotApplied or TweakStatusKind.Partial;

    /// <summary>Whether there is anything to tell the player, which decides how the card sits.</summary>
    public bool NeedsAttention => IsOn || CanReset;

    public string Title => Loc.T("Put back what you had before");

    public string StateText => IsOn
        ? Loc.T("Potato graphics on")
        : IsReset ? Loc.T("NVIDIA's defaults") : CanReset ? Loc.T("Changed outside JalmeLia") : Loc.T("Normal");

    public string Text => IsOn
        ? Loc.T("Back to normal puts each of Fortnite's NVIDIA settings back exactly as it was before you turned potato graphics on. Restart Fortnite afterwards.")
        : IsReset
            ? Loc.T("Fortnite uses NVIDIA's own values for these settings again. Undo the reset puts back the values that were there before.")
            : CanReset
                ? Loc.T("Some of these settings in Fortnite's NVIDIA profile were changed outside JalmeLia, for example in NVIDIA Profile Inspector. Reset to NVIDIA's defaults removes them, so NVIDIA's own values apply again. A backup is saved first, and you can undo it here.")
                : Loc.T("Fortnite's NVIDIA settings for potato graphics are normal: nothing to put back.");

    public string FortniteNote => Loc.T("Your settings inside Fortnite, such as DirectX 12 and Nanite, aren't changed by JalmeLia: change them in Fortnite if you want.");

    /// <summary>The second button changes meaning for as long as an undo of the reset is waiting.</summary>
    public string ResetButtonText => IsReset ? Loc.T("Undo the reset") : Loc.T("Reset to NVIDIA's defaults");

    public string ResetButtonIcon => IsReset ? "undo-2" : "rotate-ccw";

    /// <summary>
    /// Every derived property is raised together, because each one can depend on all four card
    /// properties. Both commands are re-queried because their CanExecute reads the same state.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsReset));
        OnPropertyChanged(nameof(CanReset));
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ResetButtonText));
        OnPropertyChanged(nameof(ResetButtonIcon));
        BackToNormalCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The undo is checked again at run time. The card may have changed between the CanExecute
    /// query and the click.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsOn))]
    private Task BackToNormalAsync()
    {
        var card = _potato;
        return card?.HasUndo == true ? _cards.ToggleAsync(card) : Task.CompletedTask;
    }

    /// <summary>
    /// The reset button does two jobs. While the reset is on, it undoes it. Otherwise it runs only
    /// when CanReset allows.
    /// </summary>
    private bool CanRunReset => IsReset || CanReset;

    /// <summary>
    /// CanRunReset is rechecked here so that a stale enabled button does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunReset))]
    private Task ResetAsync() => _reset is { } card && CanRunReset ? _cards.ToggleAsync(card) : Task.CompletedTask;
}
