namespace GarteVia.Core.NetworkTests;

/// <summary>
/// The thing that fills the connection. Behind an interface so a test can
/// count bytes without a real multi-hundred-MB transfer.
/// </summary>
public interface ILoadGenerator
{
    /// <summary>Which endpoint set is in use.</summary>
    string Endpoint { get; }

    /// <summary>Downloads as fast as the link allows until cancelled.</summary>
    Task DownloadUntilCancelledAsync(ByteCounter counted, CancellationToken cancellationToken);

    /// <summary>Uploads as fast as the link allows until cancelled.</summary>
    Task UploadUntilCancelledAsync(ByteCounter counted, CancellationToken cancellationToken);
}
