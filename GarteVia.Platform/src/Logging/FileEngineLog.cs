using System.Globalization;
using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Platform.Files;

namespace GarteVia.Platform.Logging;

/// <summary>
/// One text file a day in the logs folder, a line per message: the UTC time, the level
/// (<c>INF</c>, <c>WRN</c>, <c>ERR</c>) and the text. The newest <see cref="KeepFiles"/> files are
/// kept. Logging never throws: a line that can't be written is lost.
/// </summary>
public sealed class FileEngineLog(AppPaths paths, TimeProvider time) : IEngineLog
{
    private const int KeepFiles = 14;

    /// <summary>No byte-order mark, so the first line of a file starts with its time like every other.</summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    // Shared by every instance, so two logs in one process never open the day's file at once.
    private static readonly Lock Gate = new();
    private bool _ready;

    public void Info(string message) => Write("INF", message);

    public void Warn(string message) => Write("WRN", message);

    public void Error(string message) => Write("ERR", message);

    private void Write(string level, string message)
    {
        var now = time.GetUtcNow();
        // Names sort by date, which is how the report and the history readers find the newest.
        var file = paths.Logs.Append(string.Create(CultureInfo.InvariantCulture, $"gartevia-{now:yyyy-MM-dd}.log"));
        var line = string.Create(CultureInfo.InvariantCulture, $"{now:O} {level} {message}{Environment.NewLine}");
        lock (Gate)
        {
            try
            {
                if (!_ready)
                {
                    DataDirectory.CreateRootIfMissing(paths);
                    Directory.CreateDirectory(paths.Logs.Value);
                    foreach (var old in Directory.GetFiles(paths.Logs.Value, "*.log").Order(StringComparer.OrdinalIgnoreCase).SkipLast(KeepFiles))
                        File.Delete(old);
                    _ready = true;
                }
                File.AppendAllText(file.Value, line, Utf8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
