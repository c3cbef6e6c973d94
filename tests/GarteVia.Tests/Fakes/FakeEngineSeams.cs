using GarteVia.Core.Engine;

namespace GarteVia.Tests.Fakes;

/// <summary>The engine's other Windows-facing seams: a lock nobody else holds, a user who says yes,
/// and System Restore that makes every point it is asked for.</summary>
public sealed class FakeEngineSeams : IEngineLock, IConfirmationService, IRestorePointService, IBootTimeProvider
{
    private long _newest;

    public List<ConfirmationRequest> Asked { get; } = [];

    public IDisposable? TryAcquire() => new MemoryStream();

    public ValueTask<ConfirmationAnswer> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken)
    {
        Asked.Add(request);
        return ValueTask.FromResult(new ConfirmationAnswer(ConfirmationChoice.Confirm));
    }

    public RestorePointAvailability GetAvailability() => RestorePointAvailability.Available;

    public long? NewestSequenceNumber() => _newest;

    public DateTimeOffset? NewestCreatedUtc() => null;

    public bool TryEnableProtection() => true;

    public void Create(string description) => _newest++;

    public DateTimeOffset? LastBootUtc => DateTimeOffset.MinValue;
}
