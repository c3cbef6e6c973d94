namespace GarteVia.Core.Engine;

/// <summary>
/// Asked before a revert overwrites changes made since the apply.
/// </summary>
public sealed record RevertConflictConfirmation(IReadOnlyList<DriftItem> Items) : ConfirmationRequest;
