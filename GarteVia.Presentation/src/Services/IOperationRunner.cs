using GarteVia.Core.Engine;

namespace GarteVia.Presentation.Services;

/// <summary>Runs engine work, optionally behind an overlay.</summary>
public interface IOperationRunner
{
    /// <summary>
    /// True while engine work runs, so callers can avoid starting a second run.
    /// </summary>
    bool IsBusy { get; }

    /// <summary>
    /// The runner supplies the progress sink and the token; the overlay shows unless showOverlay is
    /// false.
    /// </summary>
    Task<EngineRunResult> RunAsync(string title,
        Func<IProgress<EngineProgress>, CancellationToken, Task<EngineRunResult>> operation,
        bool showOverlay = true);
}
