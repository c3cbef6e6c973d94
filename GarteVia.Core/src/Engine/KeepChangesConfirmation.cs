namespace GarteVia.Core.Engine;

/// <summary>
/// Asks whether the changes made by the listed tweaks should be kept, with a countdown for the prompt.
/// </summary>
public sealed record KeepChangesConfirmation(IReadOnlyList<string> TweakNames, TimeSpan Countdown) : ConfirmationRequest;
