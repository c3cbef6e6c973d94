/*
 * Holds the machine's system facts, read once in the constructor, and the summary built from them.
 * For the Windows source set to defer slow facts, the snapshot starts incomplete, and Complete
 * later merges in the deferred facts and rebuilds the summary. Current stays null until Build or
 * Complete fills it.
 */
using System.Threading;
using GarteVia.Core.Resources;
using GarteVia.Core.SystemModel;
using GarteVia.Platform.Hardware;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class LiveSystemSnapshot : ISystemSnapshot
{
    private readonly ISystemFactsSource _source;
    private readonly Lock _gate = new();
    private volatile bool _complete;

    public LiveSystemSnapshot(ISystemFactsSource source)
    {
        _source = source;
        // Any other source, or a Windows source that does not defer, counts as complete from the
        // start, so Complete changes nothing for it.
        _complete = source is not WindowsSystemFactsSource { DeferSlowFacts: true };
        Facts = _source.Read();
    }

    public SystemFacts Facts { get; private set; }

    public SystemInfo? Current { get; private set; }

    public bool IsComplete => _complete;

    // Reads the deferred facts once, if the source held any back.
    public void Complete()
    {
        // The lock makes concurrent Complete calls read the deferred facts only once. The volatile
        // flag lets IsComplete be read without taking the lock.
        lock (_gate)
        {
            if (_complete) return;
            if (_source is WindowsSystemFactsSource windows)
            {
                Facts = windows.ReadDeferred(Facts);
                Current = SystemInfoBuilder.Build(Facts);
            }
            _complete = true;
        }
    }

    public LiveSystemSnapshot Build()
    {
        Current = SystemInfoBuilder.Build(Facts);
        return this;
    }
}
