using GarteVia.Core.Actions;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// A fixed drive as the quick picks see it: its letter with a colon, and whether it is
/// a hard drive.
/// </summary>
public sealed record DriveFact(string Letter, bool IsHardDrive)
{
    public static DriveFact From(FixedDrive drive)
    {
        ArgumentNullException.ThrowIfNull(drive);
        // A letter given as "E" or "E:" both become "E:". Only Hdd media counts as a hard drive.
        return new DriveFact($"{drive.Letter.TrimEnd(':')}:", drive.Media == DriveMedia.Hdd);
    }
}

/// <summary>
/// One reading from the machine, shown one line at a time.
/// </summary>
public sealed record QuickPcFact(string Icon, string Label, string Value);
