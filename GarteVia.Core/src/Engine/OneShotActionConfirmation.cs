using GarteVia.Core.Actions;

namespace GarteVia.Core.Engine;

/// <summary>
/// The selection contains one-shot actions that cannot be taken back. Asked before anything runs.
/// </summary>
public sealed record OneShotActionConfirmation(IReadOnlyList<ActionPlan> Plans) : ConfirmationRequest;
