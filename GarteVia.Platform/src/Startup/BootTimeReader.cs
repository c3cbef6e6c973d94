using System.Diagnostics;
using GarteVia.Core.Startup;

namespace GarteVia.Platform.Startup;

/// <summary>
/// The boot records (event 100) from the Diagnostics-Performance log, newest first, through
/// wevtutil, which prints them as the XML that <see cref="BootTimes.Parse"/> reads.
/// </summary>
public sealed class BootTimeReader : IBootTimeReader
{
    private const string Log = "Microsoft-Windows-Diagnostics-Performance/Operational";
    /// <summary>ERROR_ACCESS_DENIED: the log is readable by administrators only.</summary>
    private const int AccessDenied = 5;

    public BootReadResult Read(int max)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "wevtutil.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        };
        foreach (var argument in new[] { "qe", Log, "/q:*[System[(EventID=100)]]", "/rd:true", $"/c:{max}", "/f:xml" })
            info.ArgumentList.Add(argument);

        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode == AccessDenied) return new BootReadResult([], NeedsAdmin: true);

        // wevtutil prints the events one after another with no root element around them.
        var boots = output.Split("</Event>", StringSplitOptions.RemoveEmptyEntries)
            .Where(e => e.Contains("<Event", StringComparison.Ordinal))
            .Select(e => BootTimes.Parse(e.Trim() + "</Event>"))
            .OfType<BootRecord>()
            .ToList();
        return new BootReadResult(boots);
    }
}
