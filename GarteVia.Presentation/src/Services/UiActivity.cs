using System.Collections.Concurrent;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Counts what the housekeeping is doing right now, so a slow visible thing can say what is
/// happening behind it. <see cref="Background.RunAsync"/> puts each step it runs on this board.
/// </summary>
public static class UiActivity
{
    /// <summary>
    /// ThreadId is the thread the step began on; after an await the step may carry on elsewhere, so
    /// the board can show a thread it has left.
    /// </summary>
    public sealed record Entry(string What, DateTimeOffset StartedUtc, int ThreadId);

    /// <summary>
    /// Keyed by an ever-rising id, so two steps with the same name each get their own entry and
    /// ending one never removes the other.
    /// </summary>
    private static readonly ConcurrentDictionary<long, Entry> Running = new();
    private static long _next;

    /// <summary>Put this around a read or a scan; disposing it takes the step off the board.</summary>
    public static IDisposable Begin(string what)
    {
        // Interlocked keeps ids unique when steps begin on several threads at once.
        var id = Interlocked.Increment(ref _next);
        Running[id] = new Entry(what, DateTimeOffset.UtcNow, Environment.CurrentManagedThreadId);
        return new Ender(id);
    }

    /// <summary>What is running right now, oldest first, one entry per running step.</summary>
    public static IReadOnlyList<Entry> Current()
    {
        var snapshot = new List<Entry>();
        // ToArray takes one consistent copy while other threads add and remove; ordering by id
        // puts the step that began first at the front.
        snapshot.AddRange(Running.ToArray().OrderBy(p => p.Key).Select(p => p.Value));
        return snapshot.AsReadOnly();
    }

    /// <summary>"Core Keyboard (for 12.0 s, thread 7); Detection (for 0.4 s, thread 12)", or "nothing tracked was running".</summary>
    public static string Describe(DateTimeOffset nowUtc)
    {
        var current = Current();
        return current.Count == 0
            ? "nothing tracked was running"
            : string.Join("; ", current.Select(e =>
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{e.What} (for {((nowUtc - e.StartedUtc).TotalSeconds):0.0} s, thread {e.ThreadId})")));
    }

    private sealed class Ender(long id) : IDisposable
    {
        /// <summary>
        /// TryRemove makes a second Dispose harmless: the id is already gone and nothing else is
        /// touched.
        /// </summary>
        public void Dispose() => Running.TryRemove(id, out _);
    }
}
