using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using GarteVia.Core.Actions;
using GarteVia.Core.Scripting;
using GarteVia.Platform.Engine;

namespace GarteVia.Platform.Storage;

/// <summary>
/// The fixed drives, and Windows' own optimiser (<c>defrag.exe /O</c>: TRIM for an SSD, defragmenting
/// for a hard drive). When Windows last optimised a drive comes from the optimiser's entries in the
/// Application log, read once and kept briefly while a list of drives asks for each in turn.
/// </summary>
public sealed class DriveTools(IPowerShellRunner powerShell, TimeProvider time) : IDriveTools
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(10);
    private static readonly XNamespace Event = "http://schemas.microsoft.com/win/2004/08/events/event";

    private (DateTimeOffset At, IReadOnlyList<(DateTimeOffset When, string Volume)> Runs)? _cache;

    public IReadOnlyList<FixedDrive> ListDrives()
    {
        var result = powerShell.Run(Scripts.DrivesRead, timeout: TimeSpan.FromSeconds(60));
        if (!result.Succeeded) throw new InvalidOperationException($"Couldn't list the drives: {result.StandardError.Trim()}");
        return Parse(result.Json);
    }

    public DateTimeOffset? WindowsLastRun(FixedDrive drive)
    {
        // Each entry names the volume as its label with the letter after it: "System (C:)".
        var marker = "(" + drive.Letter + ":)";
        return OptimiserRuns().Where(r => r.Volume.EndsWith(marker, StringComparison.OrdinalIgnoreCase))
            .Select(r => (DateTimeOffset?)r.When).FirstOrDefault();
    }

    public bool Optimise(FixedDrive drive, CancellationToken cancellationToken) =>
        SystemCommand.Run("defrag.exe", [drive.Letter + ":", "/O"], Timeout.InfiniteTimeSpan, cancellationToken).Succeeded;

    /// <summary>The drives-read script's rows; a drive with no letter is skipped.</summary>
    internal static IReadOnlyList<FixedDrive> Parse(string? json) =>
        json is null || JsonNode.Parse(json) is not JsonArray rows
            ? []
            : [.. rows.OfType<JsonObject>()
                .Where(r => r["letter"]?.GetValue<string>() is { Length: > 0 })
                .Select(r => new FixedDrive(
                    r["letter"]!.GetValue<string>(),
                    r["label"]?.GetValue<string>() ?? string.Empty,
                    r["fileSystem"]?.GetValue<string>() ?? string.Empty,
                    r["sizeBytes"]?.GetValue<ulong>() ?? 0,
                    r["media"]?.GetValue<string>() switch { "SSD" => DriveMedia.Ssd, "HDD" => DriveMedia.Hdd, _ => DriveMedia.Unknown },
                    r["volumeId"]?.GetValue<string>() is { Length: > 0 } id ? id : null))];

    /// <summary>The optimiser's "completed" entries (event 258), newest first: when, and which volume.</summary>
    private IReadOnlyList<(DateTimeOffset When, string Volume)> OptimiserRuns()
    {
        if (_cache is { } cached && time.GetUtcNow() - cached.At < CacheFor) return cached.Runs;
        var output = SystemCommand.Run("wevtutil.exe",
            ["qe", "Application", "/q:*[System[Provider[@Name='Microsoft-Windows-Defrag'] and (EventID=258)]]", "/rd:true", "/c:200", "/f:xml"],
            TimeSpan.FromSeconds(30));
        var runs = output.Succeeded ? ParseRuns(output.Output) : [];
        _cache = (time.GetUtcNow(), runs);
        return runs;
    }

    /// <summary>wevtutil's events, printed one after another with no root element around them.</summary>
    internal static IReadOnlyList<(DateTimeOffset When, string Volume)> ParseRuns(string xml)
    {
        try
        {
            return [.. XElement.Parse("<Events>" + xml + "</Events>").Elements(Event + "Event")
                .Select(e => (When: e.Element(Event + "System")?.Element(Event + "TimeCreated")?.Attribute("SystemTime")?.Value,
                    Volume: e.Element(Event + "EventData")?.Elements(Event + "Data").Skip(1).FirstOrDefault()?.Value))
                .Where(r => r.Volume is not null && DateTimeOffset.TryParse(r.When, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
                .Select(r => (DateTimeOffset.Parse(r.When!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal), r.Volume!))];
        }
        catch (System.Xml.XmlException)
        {
            return [];
        }
    }
}
