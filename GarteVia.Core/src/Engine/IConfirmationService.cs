namespace GarteVia.Core.Engine;

/// <summary>Asks the user before the engine does something that needs their say.</summary>
public interface IConfirmationService
{
    ValueTask<ConfirmationAnswer> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken);
}
