namespace GarteVia.Core.Engine;

/// <summary>The choice a confirmation was answered with.</summary>
public enum ConfirmationChoice
{
    Confirm,
    Cancel,
    ApplyAtNextRestart,
    PauseAndRestart,
    ContinueWithout,
    EnableProtectionAndCreate,
}
