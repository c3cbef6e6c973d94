namespace GarteVia.Core.Measure;

/// <summary>
/// Records frame timings for one program over a set time.
/// </summary>
public interface IFrameCapture
{
    /// <summary>
    /// When false, GetReadyAsync must finish before CaptureAsync is called.
    /// </summary>
    bool IsReady { get; }
    /// <summary>Downloads the bundled tools if they are not already there.</summary>
    Task<string> GetReadyAsync(IProgress<long> progress, CancellationToken cancellationToken);
    /// <summary>
    /// Setting stopEarly ends the capture early, while cancellationToken drops it altogether.
    /// </summary>
    Task<FrameCapture> CaptureAsync(string program, TimeSpan duration, CancellationToken cancellationToken, CancellationToken stopEarly = default);
}
