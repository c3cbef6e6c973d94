using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using System.Text.Json;

namespace GarteVia.Core.Actions;

/// <summary>What the storage on the PC actually is, which decides what "optimising" it means.</summary>
public enum DriveMedia {
  /// <summary>A spinning disk, where moving the head to find every fragment costs real time.</summary>
  Hdd,
  /// <summary>A solid-state drive, which has no head and tells the controller what it can forget.</summary>
  Ssd,
  /// <summary>Can't be told apart. Windows still optimises it with its own choice.</summary>
  Unknown
}

/// <summary>One internal drive, as the Disk Defragmenter sees it.</summary>
public sealed record FixedDrive(string Letter, string Label, string FileSystem, ulong SizeBytes, DriveMedia Media,
  string? VolumeId = null) {

  /// <summary>How it reads in the report and the wizard.</summary>
  public string MediaText => Media switch {
    DriveMedia.Ssd => "SSD",
    DriveMedia.Hdd => Loc.T("hard drive"),
    _ => Loc.T("drive")
  };

  /// <summary>
  /// Size is shown in decimal gigabytes, rounded to a whole number: 256,060,514,304 bytes shows as
  /// "256 GB". An empty label adds no extra space.
  /// </summary>
  public string Display => Loc.T($"{Letter}:{(Label.Length > 0 ? " " + Label : string.Empty)} ({MediaText}, {(SizeBytes / 1e9).ToString("0", System.Globalization.CultureInfo.InvariantCulture)} GB)");
  public string What => Media switch {
    // A drive that can't be identified gets Windows' own single choice rather than one of these.
    DriveMedia.Ssd => Loc.T("TRIM: tells the SSD which space is free (a few seconds to a minute)"),
    DriveMedia.Hdd => Loc.T("defragment: puts files back together (can take a long time; you can cancel)"),
    _ => Loc.T("Windows picks the right job: TRIM for an SSD, defragmenting for a hard drive")
  };
}

/// <summary>When each drive was last optimised by this app.</summary>
public sealed class DriveOptimisationHistory {

  private readonly IAppDataStore _store;
  private readonly AppPaths _paths;

  public DriveOptimisationHistory(IAppDataStore store, AppPaths paths) { _store = store; _paths = paths; }

  public IReadOnlyDictionary<string, DateTimeOffset> Load() {
    try {
      var bytes = _store.ReadAllBytes(_paths.DriveOptimisation);
      // A missing file reads as null and gives empty history rather than an error.
      if (bytes is null) return new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
      var parsed = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(bytes);
      // The parsed map is copied because the deserializer's dictionary compares keys with case,
      // and lookups here must ignore it.
      return parsed is null ? new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase)
                            : new Dictionary<string, DateTimeOffset>(parsed, StringComparer.OrdinalIgnoreCase);
    }
    catch (JsonException) { return new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase); }
  }

  public void Record(string letter, DateTimeOffset at) {
    // Keys are upper-cased and compared without case, so "c" and "C" update one entry instead of
    // creating two.
    var all = new Dictionary<string, DateTimeOffset>(Load(), StringComparer.OrdinalIgnoreCase) {
      [letter.ToUpperInvariant()] = at
    };
    // The whole map is written back in one atomic write, so a crash leaves either the old file or
    // the new one.
    _store.WriteAllBytesAtomic(_paths.DriveOptimisation, JsonSerializer.SerializeToUtf8Bytes(all));
  }
}
