namespace GarteVia.Core.Machine;

/// <summary>A power plan name that matches nothing on this machine.</summary>
public sealed class PowerSchemeNotFoundException(string message) : InvalidOperationException(message);
