using GarteVia.Core.Actions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Hardware;

/// <summary>The advice half of the Hardware tab, in UI-free code so it can be unit-tested.</summary>
/// <remarks>
/// What has to be RIGHT: the memory speed-now vs rated-speed comparison (in both directions), the
/// laptop-or-desktop wording choice, the DDR naming, and the drive lines.
/// </remarks>
public static partial class HardwareAdvice
{
    /// <summary>Speeds within this many MT/s of each other count as "close".</summary>
    private const int Tolerance = 66;

    /// <summary>Wear, in percent of rated life, from which a drive gets a tip.</summary>
    public const int WearTip = 70;

    /// <summary>Wear, in percent of rated life, from which a drive should be replaced soon.</summary>
    public const int WearReplace = 90;

    /// <summary>The speeds memory kits are sold at, in MT/s.</summary>
    private static readonly int[] KitSpeeds =
    {
        2133, 2400, 2666, 2800, 2933, 3000, 3200, 3333, 3466, 3600, 3733,
        3800, 4000, 4133, 4266, 4400, 4600, 4800, 5200, 5600, 6000, 6200, 6400, 6600, 6800, 7000,
        7200, 7600, 7800, 8000, 8200, 8400, 8800,
    };

    /// <summary>SMBIOS memory-type codes → the DDR generation. Null for any other code.</summary>
    public static string? DdrName(int? smbiosType) => smbiosType switch
    {
        24 => "DDR3",
        26 => "DDR4",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => null,
    };

    /// <summary>The speed every kit of this generation at least reaches at the standard (non-overclock) level.</summary>
    public static int? StandardSpeed(string? ddr) => ddr switch
    {
        "DDR4" => 2666,
        "DDR5" => 4800,
        _ => null,
    };

    /// <summary>The speed the memory is rated for, read from the part number. Null when the number doesn't say.</summary>
    /// <remarks>
    /// Part numbers carry the speed the kit was sold at ("D4VS32AU3600J16K-A", "F4-3600C16-16GTZN"
    /// and DIMM.ONE's "DIW4U3600NC16384A"), which is what the box and the retailer print. Only
    /// four-digit runs that are known kit speeds count, because part numbers carry other digits too.
    /// </remarks>
    public static int? SpeedFromPartNumber(string? partNumber, string? ddr = null) =>
        string.IsNullOrWhiteSpace(partNumber) ? null :
        FourDigits().Matches(partNumber)
            .Select(m => int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture))
            .Where(n => KitSpeeds.Contains(n))
            // Each generation has its range of speeds, so other four-digit runs in a part number don't count.
            .Where(n => ddr switch { "DDR4" => n <= 5333, "DDR5" => n >= 4000, _ => true })
            .Cast<int?>().Max();

    /// <summary>The processor's part of the window.</summary>
    public static HardwareSection Processor(SystemModel.SystemInfo system, HardwareDetails details)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(details);
        List<HardwareFact> facts = [new(Loc.T("Processor"), system.Cpu.Name),
            new(Loc.T("Cores"), Loc.T($"{system.Cpu.Cores} cores, {system.Cpu.Threads} threads"))];
        if (details.CpuMaxClockMhz is { } max and > 0)
            facts.Add(new(Loc.T("Base clock"), (max / 1000.0).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " GHz"));
        if (system.Power.ActiveSchemeName is { } plan)
            facts.Add(new(Loc.T("Power plan"), plan));
        if (details.Board.Manufacturer != null || details.Board.Product != null)
            facts.Add(new(Loc.T("Motherboard"), (details.Board.Manufacturer + " " + details.Board.Product).Trim()));

        List<HardwareTip> tips = [];
        // Dual-CCD X3D parts rely on the Balanced plan and the chipset driver to keep games on the
        // V-Cache cores. The tip warns off core-unparking tweaks.
        if (system.Cpu.IsDualCcdX3D)
            tips.Add(new(HardwareTipKind.Info, Loc.T("Your processor sends games to its 3D V-Cache cores with help from the Balanced power plan and AMD's chipset driver. Keep both: tweaks that unpark every core can make games slower on it.")));
        if (system.Power.OnBattery)
            tips.Add(new(HardwareTipKind.Info, Loc.T("You're on battery: Windows slows the processor down to save power. Plug in for full speed.")));
        // The Good tip appears only when no other tip was added, so the section is never empty.
        if (tips.Count == 0)
            tips.Add(new(HardwareTipKind.Good, Loc.T("Nothing to fix here. The cards below change how Windows schedules and powers your processor.")));
        return new(Loc.T("Your processor"), facts, tips);
    }

    /// <summary>The graphics part of the window.</summary>
    public static HardwareSection Graphics(SystemModel.SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        List<HardwareFact> facts = [];
        var cards = system.Gpus.Where(g => g.IsPhysical).ToList();
        foreach (var gpu in cards)
        {
            // Whether a card is discrete or built-in is named only when there are several. A
            // single card is just "Graphics".
            facts.Add(new(cards.Count > 1
                ? (gpu.IsDiscrete ? Loc.T("Graphics card") : Loc.T("Built-in graphics")) : Loc.T("Graphics"), gpu.Name));
            if (gpu.DriverVersion is { } ver)
                facts.Add(new(Loc.T("Driver"), gpu.Vendor == SystemModel.GpuVendor.Nvidia && NvidiaVersion(ver) is { } pretty
                    ? pretty + " (" + ver + ")" : ver));
        }
        // With no physical adapter, the first adapter of any kind (for example a virtual one) is
        // shown rather than an empty section.
        if (cards.Count == 0)
            facts.Add(new(Loc.T("Graphics"), system.Gpus.FirstOrDefault()?.Name ?? Loc.T("Not found")));

        if (system.PrimaryRefreshRateHz is { } hz)
            facts.Add(new(Loc.T("Main monitor"), $"{hz} Hz"));
        if (system.Hags is { } hags)
            facts.Add(new(Loc.T("GPU scheduling (HAGS)"), !hags.Supported ? Loc.T("Not supported") : hags.Enabled ? Loc.T("On") : Loc.T("Off")));

        List<HardwareTip> tips = [];
        // 60 Hz or less on the main monitor hints that a faster panel may be left at its default
        // rate.
        if (system.PrimaryRefreshRateHz is { } rate && rate <= 60)
            tips.Add(new(HardwareTipKind.Info, Loc.T("Your main monitor runs at 60 Hz. If it's a gaming monitor (120 Hz or more), it may simply not be set to its full rate."), GuideId: "refresh"));
        if (cards.Any(g => g.Vendor == SystemModel.GpuVendor.Nvidia))
            tips.Add(new(HardwareTipKind.Info, Loc.T("The few NVIDIA Control Panel settings that matter, and the many that don't."), GuideId: "nvcp"));
        // Resizable BAR advice is for desktops with a discrete card. In laptops it is usually not
        // something the user can set.
        if (cards.Any(g => g.IsDiscrete) && !system.IsLaptopLike)
            tips.Add(new(HardwareTipKind.Info, Loc.T("Resizable BAR lets the processor reach all of the graphics card's memory. It's a BIOS setting."), GuideId: "rebar"));
        // The clean-install tip is always added, so this section never ends up without tips.
        tips.Add(new(HardwareTipKind.Info, Loc.T("Graphics driver acting up after an update? A clean install usually fixes it."), GuideId: "ddu"));
        return new(Loc.T("Your graphics"), facts, tips);
    }

    /// <summary>NVIDIA's driver version, which isn't what it sells: the driver the Control Panel and GeForce
    /// Experience list is the last five digits of the Windows version, dot, the last three. 32.0.15.9170 is
    /// 591.70, and people search for the number they will recognise.</summary>
    public static string? NvidiaVersion(string windowsVersion)
    {
        var parts = windowsVersion.Split('.');
        // Anything but four dot-separated parts, with digits in the last two, returns null and the
        // caller shows the raw Windows version alone.
        if (parts.Length != 4 || !parts[2].All(char.IsAsciiDigit) || !parts[3].All(char.IsAsciiDigit))
            return null;                                                      // never guess at a format we have not seen
        var digits = parts[2] + parts[3].PadLeft(4, '0');                     // the last part keeps its leading zeros
        // Fewer than five digits can't fill the three-dot-two pattern, so there is nothing to
        // show.
        if (digits.Length < 5) return null;
        // The first three of the last five digits are the major number and the last two the minor:
        // "159170" gives "59170", so 591.70. Parsing the major as an int drops a leading zero.
        var last5 = digits[^5..];
        return int.Parse(last5[..3], System.Globalization.CultureInfo.InvariantCulture) + "." + last5[3..];
    }

    /// <summary>The memory part of the window, and the whole of the "have I set up EXPO properly?" question.</summary>
    public static HardwareSection Memory(SystemModel.SystemInfo system, HardwareDetails details)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(details);
        var modules = details.Memory.Where(m => m.CapacityBytes > 0).ToList();
        var ddr = modules.Select(m => DdrName(m.SmbiosType)).FirstOrDefault(n => n != null);
        // The slowest stick sets the pace of the whole set, so the lowest configured speed is the
        // one in use. Missing or zero readings are ignored, and the system-wide figure is used
        // only when no stick reports a speed.
        int? now = Min(modules.Select(m => m.ConfiguredMts)) ?? system.Memory.SpeedMts;
        int? ratedReported = Min(modules.Select(m => m.RatedMts));
        // Part numbers are read with the generation found above, so a DDR5 stick whose number also
        // holds a four-digit run below 4000 doesn't count that run.
        int? ratedFromName = Min(modules.Select(m => SpeedFromPartNumber(m.PartNumber, ddr)));

        List<HardwareFact> facts =
        [
            new(Loc.T("Installed"), modules.Count == 0 ? Gb(system.Memory.TotalBytes)
                : Gb(system.Memory.TotalBytes) + " (" + string.Join(" + ", modules.Select(m => Gb(m.CapacityBytes))) + ")"),
        ];
        if (ddr != null) facts.Add(new(Loc.T("Type"), ddr));
        if (now is { } speed) facts.Add(new(Loc.T("Speed now"), Mts(speed)));
        // Take the higher reading: a kit whose factory profile is slower than the speed its part
        // number was sold at (Netac's F539, "DDR5 6400" on the box and the retailer page) must
        // say 6400, because the number is what people go looking for.
        var rated = Math.Max(ratedReported ?? 0, ratedFromName ?? 0) is { } r && r > 0 ? r : 0;
        if (rated > 0)
        {
            // The part-number speed is shown, labelled as such, when it is at least the reported
            // one. Otherwise ratedReported must be what set rated above zero, so .Value can't be
            // null here.
            facts.Add(new(Loc.T("Rated speed"), ratedFromName is { } fromName && fromName >= (ratedReported ?? 0)
                ? Loc.T($"{Mts(fromName)} (from the part number)") : Mts(ratedReported!.Value)));
        }
        foreach (var m in modules)
        {
            var label = string.Join(' ', new[] { m.Manufacturer?.Trim(), m.PartNumber?.Trim() }
                .Where(s => !string.IsNullOrEmpty(s) && !s.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)));
            facts.Add(new(string.IsNullOrWhiteSpace(m.Slot) ? Loc.T("Stick") : m.Slot.Trim(),
                Gb(m.CapacityBytes) + (label.Length == 0 ? string.Empty : " · " + label)));
        }

        var tips = new List<HardwareTip>();
        // The tolerance absorbs small rounding gaps: rated 3600 against 3533 now (3533 + 66 =
        // 3599) still counts as too slow, but against 3534 it counts as close.
        if (now is { } conf && rated > conf + Tolerance)
        {
            // A laptop has no EXPO or XMP page in its BIOS, and its maker sets the memory speed:
            // pointing at one is advice that can't be acted on.
            tips.Add(system.IsLaptopLike
                ? new(HardwareTipKind.Info, Loc.T($"Your memory runs at {Mts(conf)} but is rated for {Mts(rated)}. Laptops usually can't change this: the maker sets the memory speed."))
                : new(HardwareTipKind.Action, Loc.T($"Your memory runs at {Mts(conf)} but is rated for {Mts(rated)}. Turn on EXPO (AMD) or XMP (Intel) in the BIOS to run it at full speed. Games that depend on the processor gain the most."), GuideId: "expo"));
        }
        else if (now is { } running && !system.IsLaptopLike && StandardSpeed(ddr) is { } std && running <= std + Tolerance)
        {
            tips.Add(new(HardwareTipKind.Info, Loc.T($"{Mts(running)} is the standard speed for {ddr}. If the box or label of your memory says a higher speed (for example {ddr}-{(ddr == "DDR5" ? 6000 : 3600)}), turn on EXPO or XMP in the BIOS."), GuideId: "expo"));
        }
        else if (now != null)
        {
            tips.Add(new(HardwareTipKind.Good, Loc.T("Your memory runs at its rated speed.")));
        }
        // One stick in a desktop means single channel. Laptops are left out because they often
        // have soldered memory.
        if (modules.Count == 1 && !system.IsLaptopLike)
            tips.Add(new(HardwareTipKind.Action, Loc.T("You have one memory stick, so it runs in single channel. Two matching sticks (dual channel) are noticeably faster in games that depend on the processor.")));
        // Sticks count as mixed when size or trimmed part number differ. A null part number is its
        // own value, so one stick with a number and one without counts as mixed.
        if (modules.Select(m => (m.CapacityBytes, m.PartNumber?.Trim())).Distinct().Count() > 1)
            tips.Add(new(HardwareTipKind.Info, Loc.T("Your memory sticks aren't all the same. Mixed sticks often can't run at their rated speed; a matching kit is more stable.")));
        // The line is 15 GiB, not 16, because Windows reports a 16 GB machine as a little under 16
        // GiB once firmware and built-in graphics take their share.
        if (system.Memory.TotalBytes > 0 && system.Memory.TotalBytes < 15UL * 1024 * 1024 * 1024)
            tips.Add(new(HardwareTipKind.Info, Loc.T($"You have {Gb(system.Memory.TotalBytes)}. 16 GB or more is recommended for current games.")));
        return new(Loc.T("Your memory"), facts, tips);
    }

    /// <summary>The storage part of the window: is a drive failing, worn or nearly full.</summary>
    public static HardwareSection Storage(HardwareDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        var facts = new List<HardwareFact>();
        foreach (var d in details.Drives)
            facts.Add(new(d.Name, DriveKind(d) + ", " + Bytes.Format((long)d.SizeBytes) + (DriveHealthText(d) is { } h ? " · " + h : string.Empty)));
        foreach (var v in details.Volumes)
        {
            var name = v.IsSystem ? v.Letter + " (Windows)" : string.IsNullOrWhiteSpace(v.Label) ? v.Letter : v.Letter + " (" + v.Label + ")";
            facts.Add(new(name, Loc.T($"{Bytes.Format((long)v.FreeBytes)} free of {Bytes.Format((long)v.SizeBytes)}")));
        }
        if (details.TrimOn is { } trim) facts.Add(new(Loc.T("TRIM (keeps SSDs fast)"), trim ? Loc.T("On") : Loc.T("Off")));

        // Every drive problem is an Action tip, in drive order, ahead of the general storage tips.
        var tips = details.Drives.SelectMany(DriveProblems).Select(p => new HardwareTip(HardwareTipKind.Action, p)).ToList();
        var ssd = details.Drives.Any(d => d.Media == DriveMedia.Ssd);
        // An HDD warning needs no SSD at all and at least one hard disk. Drives of unknown media
        // alone say nothing.
        if (details.Drives.Count > 0 && !ssd && details.Drives.Any(d => d.Media == DriveMedia.Hdd))
            tips.Add(new(HardwareTipKind.Action, Loc.T("Windows is on a hard disk. Moving to an SSD is the biggest upgrade for start-up and loading times.")));
        // Flags the system volume when less than 10% of it is free or less than 20 GiB is free
        // (20UL << 30), whichever comes first. A 1 TB drive warns below about 100 GB. The
        // SizeBytes > 0 pattern skips volumes whose size wasn't read.
        if (details.Volumes.FirstOrDefault(v => v.IsSystem) is { SizeBytes: > 0 } sys && (sys.FreeBytes < sys.SizeBytes / 10 || sys.FreeBytes < 20UL << 30))
            tips.Add(new(HardwareTipKind.Action, Loc.T($"Only {Bytes.Format((long)sys.FreeBytes)} is free on {sys.Letter}. Windows and games slow down and updates can fail when the drive is nearly full: Debloat › System Cleaner can free space.")));
        // TRIM being off matters only when an SSD is present. An unknown TRIM state (null) never
        // warns.
        if (details.TrimOn == false && ssd)
            tips.Add(new(HardwareTipKind.Action, Loc.T("TRIM is off. Windows normally keeps it on so SSDs stay fast. Another tool may have turned it off: open \"Defragment and Optimize Drives\" and check that scheduled optimisation is on.")));
        // The all-clear appears only when drives were found, so an empty list doesn't read as
        // healthy.
        if (tips.Count == 0 && details.Drives.Count > 0)
            tips.Add(new(HardwareTipKind.Good, Loc.T("Your drives look fine. Storage settings rarely change FPS; they mostly affect loading times.")));
        return new(Loc.T("Your drives"), facts, tips);
    }

    /// <summary>One drive's health as a line of text, like "95% worn · 31 °C". Null when Windows reported nothing.</summary>
    public static string? DriveHealthText(PhysicalDrive d)
    {
        ArgumentNullException.ThrowIfNull(d);
        // No health data gives null, and callers then add nothing to the drive line.
        if (d.Health is not { } h) return null;
        var parts = new List<string>
        {
            h.Status switch { DriveHealthStatus.Healthy => Loc.T("healthy"), DriveHealthStatus.Warning => Loc.T("warning"), DriveHealthStatus.Unhealthy => Loc.T("failing"), _ => Loc.T("health unknown") },
        };
        if (h.WearPercent is { } wear) parts.Add(Loc.T($"{wear}% worn"));
        // A temperature of zero or below is treated as not read and left out.
        if (h.TemperatureC is { } temp && temp > 0) parts.Add($"{temp} °C");
        return string.Join(" · ", parts);
    }

    /// <summary>The things worth saying about one drive's health, written for someone who has never looked.</summary>
    /// <remarks>
    /// Wear runs 0 (new) upwards. Under 70 the drive tells nothing, 70 to 90 is "starting to
    /// wear", 90 and over is "replace it soon". A drive Windows calls Warning or Unhealthy says so
    /// first, because that is Windows having looked at something rather than a number being checked.
    /// </remarks>
    public static IReadOnlyList<string> DriveProblems(PhysicalDrive d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var problems = new List<string>();
        if (d.Health is not { } h) return problems;
        // Windows' own verdict comes first. Wear, error and heat lines can still follow for the
        // same drive.
        if (h.Status == DriveHealthStatus.Unhealthy)
            problems.Add(Loc.T($"{d.Name}: Windows reports this drive as failing. Back up your files now and plan to replace it."));
        else if (h.Status == DriveHealthStatus.Warning)
            problems.Add(Loc.T($"{d.Name}: Windows reports a problem with this drive. Back up your files soon and check it with its maker's tool."));

        // The pattern on int? is false for null, so a drive that reports no wear says nothing
        // about it.
        if (h.WearPercent is >= WearReplace)
            problems.Add(Loc.T($"{d.Name} has used {h.WearPercent}% of its rated life. Back up your files and plan to replace it."));
        else if (h.WearPercent is >= WearTip)
            problems.Add(Loc.T($"{d.Name} has used {h.WearPercent}% of its rated life. It's fine for now: keep backups of what matters."));

        // Loc.T is given the count so it can choose between the singular and plural wording.
        if (h.UncorrectedErrors is > 0)
            problems.Add(Loc.T(h.UncorrectedErrors.Value,
                $"{d.Name} has had {h.UncorrectedErrors} error it couldn't correct. Back up your files and check it with its maker's tool.",
                $"{d.Name} has had {h.UncorrectedErrors} errors it couldn't correct. Back up your files and check it with its maker's tool."));

        // 55 °C is past comfortable for disks that spin; SSDs throttle near 80 and are built for it.
        if (h.TemperatureC is { } temp && temp >= (d.Media == DriveMedia.Hdd ? 55 : 70))
            problems.Add(Loc.T($"{d.Name} is at {temp} °C, hot for a drive. Check the airflow around it (an NVMe drive may need its heatsink)."));
        return problems;
    }

    /// <summary>How to say what kind of drive this is, for the "Your drives" window.</summary>
    public static string DriveKind(PhysicalDrive d) => (d.Media, d.Bus) switch
    {
        (_, DriveBus.Nvme) => "NVMe SSD",
        (DriveMedia.Ssd, DriveBus.Usb) => "USB SSD",
        (DriveMedia.Ssd, _) => "SATA SSD",
        (DriveMedia.Hdd, DriveBus.Usb) => Loc.T("USB hard disk"),
        (DriveMedia.Hdd, _) => Loc.T("Hard disk"),
        (_, DriveBus.Usb) => Loc.T("USB drive"),
        _ => Loc.T("Drive"),
    };

    // Private helpers

    private static int? Min(IEnumerable<int?> values)
    {
        // Zero and null mean unknown and are dropped, so one stick with no reading doesn't pull
        // the minimum to zero.
        var known = values.Where(v => v is > 0).Select(v => v!.Value).ToList();
        return known.Count == 0 ? null : known.Min();
    }

    private static string Mts(int v) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v} MT/s");

    /// <summary>
    /// Binary gigabytes with at most one decimal: 17179869184 bytes shows as "16 GB".
    /// </summary>
    private static string Gb(ulong bytes) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / 1024.0 / 1024.0 / 1024.0:0.#} GB");

    /// <summary>
    /// The lookarounds keep a four-digit run from being cut out of a longer number: "36000" gives
    /// no match, while "U3600N" gives 3600.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<!\d)\d{4}(?!\d)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex FourDigits();
}
