namespace GarteVia.Core.Engine;

/// <summary>
/// Something the user must answer before the engine goes on.
/// </summary>
public abstract record ConfirmationRequest;
