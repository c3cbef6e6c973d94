namespace GarteVia.Core.Engine;

/// <summary>
/// The listed tweaks are about to be reverted to make room for the selection.
/// </summary>
public sealed record UndoTweaksConfirmation(string Source, IReadOnlyList<string> TweakNames) : ConfirmationRequest;
