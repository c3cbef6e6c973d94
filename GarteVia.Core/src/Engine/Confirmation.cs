using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Engine;

/// <summary>Shows the resolved plan one last time before anything runs.</summary>
public sealed record PlanPreviewConfirmation(ChangePlan Plan) : ConfirmationRequest;

/// <summary>One Moderate tweak.</summary>
public sealed record ModerateConfirmation(PlannedTweak Tweak) : ConfirmationRequest;

/// <summary>One High-Risk tweak.</summary>
public sealed record HighRiskConfirmation(PlannedTweak Tweak) : ConfirmationRequest;

/// <summary>One Extreme tweak. The UI must require <see cref="Phrase"/> to be typed.</summary>
public sealed record ExtremeConfirmation(PlannedTweak Tweak) : ConfirmationRequest
{
    /// <summary>The phrase that must be typed to confirm.</summary>
    public const string Phrase = "I UNDERSTAND";

    /// <summary>Whether typed text matches <see cref="Phrase"/> (case-insensitively, trimmed).</summary>
    public static bool IsPhrase(string typed) =>
        string.Equals(typed?.Trim(), Phrase, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Work finished, and something needs a restart.</summary>
public sealed record RestartConfirmation(
    IReadOnlyList<string> BootChanges,
    BitLockerVolume BitLocker,
    bool CanPause,
    string PauseUnavailableReason) : ConfirmationRequest;
