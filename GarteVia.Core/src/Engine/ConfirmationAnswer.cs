namespace GarteVia.Core.Engine;

/// <summary>
/// The caller's answer to a confirmation request.
/// </summary>
public sealed record ConfirmationAnswer(
    ConfirmationChoice Choice,
    bool Acknowledged = false,
    TimeSpan ShownFor = default,
    string? Typed = null)
{
    /// <summary>
    /// Declines whatever was asked.
    /// </summary>
    public static ConfirmationAnswer Cancel { get; } = new(ConfirmationChoice.Cancel);
}
