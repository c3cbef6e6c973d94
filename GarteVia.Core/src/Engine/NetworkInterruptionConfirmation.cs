namespace GarteVia.Core.Engine;

/// <summary>
/// The selected tweaks may interrupt the network connection.
/// </summary>
public sealed record NetworkInterruptionConfirmation(IReadOnlyList<string> TweakNames, bool CanApplyNow) : ConfirmationRequest;
