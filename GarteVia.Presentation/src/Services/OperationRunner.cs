using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Owns the busy/progress/cancel state of one screen's current operation, so every tool that
/// runs registry work looks and behaves identically.
/// </summary>
public sealed partial class OperationRunner : ObservableObject, IOperationRunner
{
    private CancellationTokenSource? _cts;

    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial string Title { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Step { get; private set; } = string.Empty;
    [ObservableProperty] public partial double Percent { get; private set; }
    [ObservableProperty] public partial bool IsCancelling { get; private set; }
    [ObservableProperty] public partial bool IsOverlayShown { get; private set; }

    public async Task<EngineRunResult?> RunAsync(
        string title,
        Func<IProgress<EngineProgress>, CancellationToken, Task<EngineRunResult>> operation,
        bool showOverlay = true)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // A second run while one is going returns null at once instead of queuing; callers treat
        // null as not run.
        if (IsBusy)
            return null;

        using var cts = new CancellationTokenSource();
        _cts = cts;
        Title = title;
        // Shown until the operation reports its first step.
        Step = Loc.T("Checking your settings…");
        Percent = 0;
        IsCancelling = false;
        IsBusy = true;
        IsOverlayShown = showOverlay;

        try
        {
            // Progress<T> captures the UI's SynchronizationContext at construction and marshals
            // every report back to it, so no handler here ever runs on a worker thread.
            var progress = new Progress<EngineProgress>(p =>
            {
                Step = p.Message;
                // A zero total shows 0 % rather than dividing by zero. Example: 3 of 12 done gives
                // 25.
                Percent = p.Total == 0 ? 0 : 100d * p.Done / p.Total;
            });
            return await operation(progress, cts.Token);
        }
        finally
        {
            IsOverlayShown = false;
            IsBusy = false;
            // Cleared before the using disposes the source, so a late CancelRemaining sees null
            // rather than cancelling a disposed source.
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelRemaining()
    {
        IsCancelling = true;
        Step = Loc.T("Finishing the current step, then stopping…");
        // Cancelling only signals the token; the operation stops at its next check, which is why
        // the step text says it is finishing first.
        _cts?.Cancel();
    }
}
