using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Upgrade;

/// <summary>The inline form on the info screen's preview banner: paste the key, paste the email address it was sent to,
/// check. The licence is activated here and nowhere else.</summary>
public sealed partial class LicenceKeyEntry : ObservableObject
{
    private readonly ILicenceService _licence;

    public LicenceKeyEntry(ILicenceService licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        _licence = licence;
        licence.Changed += (_, _) => Raise();
    }

    /// <summary>Whether a key can be entered: there is no licence, it has expired, or the one in force is below the top
    /// plan.</summary>
    public bool CanEnterKey => _licence.State.Status switch
    {
        LicenceStatus.Expired or LicenceStatus.NotActivated or LicenceStatus.Invalid => true,
        LicenceStatus.Active => _licence.State.Tier < TweakTier.Premium,
        _ => false,
    };

    /// <summary>Whether the licence is in force.</summary>
    public bool HasLicence => _licence.State.IsActive;

    /// <summary>The licence key. Typed or pasted; no button puts it there for you.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial string LicenceKey { get; set; } = string.Empty;

    /// <summary>The email address the key was sent to, checked against the key.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial string LicenceEmail { get; set; } = string.Empty;

    /// <summary>What the last check said, once checked. Empty until then.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivationSuccess), nameof(ShowActivationError))]
    public partial string ActivationMessage { get; set; } = string.Empty;

    /// <summary>Whether the last check failed, so <see cref="ActivationMessage"/> shows as an error.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivationSuccess), nameof(ShowActivationError))]
    public partial bool ActivationFailed { get; set; }

    public bool ShowActivationSuccess => ActivationMessage.Length > 0 && !ActivationFailed;
    public bool ShowActivationError => ActivationMessage.Length > 0 && ActivationFailed;

    /// <summary>Raised after a key is accepted, so the host can close the whole screen this form lives in.</summary>
    public event EventHandler? Activated;

    private bool CanActivate() => CanEnterKey
        && !string.IsNullOrWhiteSpace(LicenceKey) && !string.IsNullOrWhiteSpace(LicenceEmail);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private void Activate()
    {
        LicenceVerification result = _licence.Activate(LicenceKey, LicenceEmail);
        // The flag is set before the message so both computed visibility properties settle on the
        // same pair.
        ActivationFailed = !result.IsValid;
        // A valid result whose payload names a different licence than the one now in force shows
        // the service's message instead of the thank-you line, so the text never names a plan that
        // was not applied.
        ActivationMessage = result is { IsValid: true } && (result.Payload == null || _licence.State.LicenceId == result.Payload.LicenceIdText)
            ? Loc.T($"Activated – thank you! {Loc.T(TweakTiers.Display(_licence.State.Tier))} is unlocked on this PC.")
            : result.Message;
        if (result.IsValid)
        {
            // Clearing the fields also disables the command through CanActivate until both are
            // filled again.
            LicenceKey = string.Empty;
            LicenceEmail = string.Empty;
            // Raised last, after the form is reset, since the host may close the screen in its
            // handler.
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private void Remove()
    {
        // Only the licence is dropped; no tweak is reverted here, which is what the message below
        // promises.
        _licence.Remove();
        ActivationFailed = false;
        ActivationMessage = Loc.T("The licence was removed from this PC. Nothing was undone: your changes and backups are untouched, and Undo still works.");
    }

    /// <summary>Tells the view the licence changed: the properties read from it and whether the key can be checked.</summary>
    private void Raise()
    {
        // These properties read the licence directly and have no backing fields, so they must be
        // announced by hand when it changes.
        OnPropertyChanged(nameof(CanEnterKey));
        OnPropertyChanged(nameof(HasLicence));
        // CanActivate depends on CanEnterKey, so a licence change can enable or disable the
        // command without any field being edited.
        ActivateCommand.NotifyCanExecuteChanged();
    }
}
