using System.Collections.Concurrent;
using System.Globalization;
using GarteVia.Core.Engine;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Where the seconds a page takes to appear go.
/// </summary>
/// <remarks>
/// <para>
/// Keeps the most recent timings in memory and writes each one to the log, rather than
/// showing it to anyone.
/// </para>
/// </remarks>
public static class PerformanceLog
{
    private const int Keep = 300;
    private static readonly ConcurrentQueue<string> Lines = new();
    private static IEngineLog? _log;

    public static void WriteTo(IEngineLog log) => _log = log;

    public static void Write(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Stamped in UTC with no date, so kept lines show time of day only.
        Lines.Enqueue(string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.UtcNow:HH:mm:ss} {line}"));
        // Trim to the newest 300. Concurrent writers can briefly leave a few more or trim a few
        // extra; the count is approximate.
        while (Lines.Count > Keep && Lines.TryDequeue(out _)) { }
        _log?.Info($"Performance: {line}");
    }

    /// <summary>
    /// The kept lines, oldest first.
    /// </summary>
    public static IReadOnlyList<string> Recent() => [.. Lines];

    /// <summary>
    /// Short times in milliseconds, with one decimal under ten; a second or more in seconds.
    /// </summary>
    public static string Time(TimeSpan time) => time.TotalMilliseconds switch
    {
        < 10 => string.Create(CultureInfo.InvariantCulture, $"{time.TotalMilliseconds:0.0} ms"),
        < 1_000 => string.Create(CultureInfo.InvariantCulture, $"{time.TotalMilliseconds:0} ms"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{time.TotalSeconds:0.0} s"),
    };
}
