/*
 * Turns facts already gathered about the machine into one status row per topic. Each row is a
 * DetectionCheck with a label, a shown value, a CheckStatus and a translated message, and some
 * rows also carry an id or a PageKey. Run calls every check. Each check reads its own slice of
 * DetectionFacts, tests its cases from most to least pressing and returns on the first match, so
 * each check gives exactly one row. Where a fact is missing, most checks return an Unknown row
 * rather than throwing. ParseDate is used by the driver check and is also public.
 */
using System.Globalization;
using GarteVia.Core.Actions;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Detection;

/// <summary>
/// Plain-language checks and tips about this computer. Every statement is based on what was found for the operating
/// system, CPU, GPU, driver, memory, drives, monitor, network and power settings. Nothing here changes a setting.
/// </summary>
public static class SmartDetection
{
    /// <summary>Runs every check over what the tab already has loaded and what the system model and services found.</summary>
    public static IReadOnlyList<DetectionCheck> Run(DetectionFacts f)
    {
        // Only the facts object itself is tested here. Members such as System, Gpus and Monitors
        // are dereferenced inside the checks without a null test, so they must be filled in.
        ArgumentNullException.ThrowIfNull(f);
        // The collection expression yields fourteen rows in this fixed order, which is the order
        // the caller receives; reordering these lines reorders the list. The checks run one after
        // another, so an exception in any one of them loses the whole list.
        return
        [
            Windows(f.System),
            Account(f.System),
            Processor(f.System),
            Graphics(f),
            Driver(f),
            Memory(f),
            Storage(f),
            Monitor(f),
            Network(f.System),
            PowerPlan(f.System),
            GameMode(f.GameModeOn),
            Scheduling(f.System),
            Vbs(f.Hardware),
            Msi(f.MsiDevices),
        ];
    }

    // ---- Individual checks --------------------------------------------------------------------

    private static DetectionCheck Windows(SystemInfo s)
    {
        // Any release that is neither Windows 11 nor a server edition gets the end-of-support tip.
        // Only those two kinds go on to the build comparison below.
        if (!s.Os.IsWin11 && !s.Os.IsServer)
        {
            return new DetectionCheck("Windows", s.Os.FriendlyName, CheckStatus.Tip,
                Loc.T("Windows 10 no longer gets free security updates (support ended in October 2025). Plan a move to Windows 11 when your PC supports it."));
        }

        // The 24H2 build; anything below it on Windows 11 is an older release.
        if (s.Os.Build < 26100)
        {
            return new DetectionCheck("Windows", s.Os.FriendlyName, CheckStatus.Info,
                Loc.T("An older Windows 11 release. Windows Update offers the newer one when your PC is ready."));
        }

        // Reached by Windows 11 and server editions at build 26100 or later.
        return new DetectionCheck("Windows", s.Os.FriendlyName, CheckStatus.Good,
            Loc.T("Up to date with the current Windows 11 release."));
    }

    /// <summary>
    /// Reports whether the app can change settings, testing the session from most to least
    /// restrictive.
    /// </summary>
    private static DetectionCheck Account(SystemInfo s)
    {
        // A mismatched user takes precedence over elevation. Even an elevated session running on
        // another account's credentials is a Warning, because the signed-in account's own settings
        // are out of reach.
        if (s.Session is { UserMismatch: true })
        {
            return new DetectionCheck(Loc.T("Account"), Loc.T("Administrator (another account's password)"), CheckStatus.Warning,
                Loc.T("Combo's Tweaks was started with someone else's admin password, so settings that belong to your account are blocked. Sign in as an administrator to change them."));
        }

        // A null Session also fails this pattern, so an unreadable session is shown as a standard
        // user with a Warning rather than as Unknown.
        return s.Session is { IsElevated: true }
            ? new DetectionCheck(Loc.T("Account"), Loc.T("Administrator"), CheckStatus.Good, Loc.T("Combo's Tweaks can change every setting it offers."))
            : new DetectionCheck(Loc.T("Account"), Loc.T("Standard user"), CheckStatus.Warning, Loc.T("Most tweaks need administrator rights. Start Combo's Tweaks as an administrator."));
    }

    /// <summary>
    /// Shows the CPU name with its core and thread counts. Only a CPU flagged IsDualCcdX3D gets
    /// advice; every other CPU is Good.
    /// </summary>
    private static DetectionCheck Processor(SystemInfo s)
    {
        // For a CPU with 8 cores and 16 threads this reads "Name · 8 cores, 16 threads".
        string model = Loc.T($"{s.Cpu.Name} · {s.Cpu.Cores} cores, {s.Cpu.Threads} threads");

        // The trailing "fps.game-mode-on" is passed positionally, unlike the PageKey links used
        // elsewhere. The Game Mode check passes the same id.
        if (s.Cpu.IsDualCcdX3D)
        {
            return new DetectionCheck(Loc.T("Processor"), model, CheckStatus.Info,
                Loc.T("An X3D processor with two core groups: keep Game Mode and the Xbox Game Bar on, so Windows keeps games on the cores with the extra cache."),
                "fps.game-mode-on");
        }

        return new DetectionCheck(Loc.T("Processor"), model, CheckStatus.Good, Loc.T("Nothing to change here."));
    }

    /// <summary>
    /// Names every physical GPU, but takes its advice from a single main card.
    /// </summary>
    private static DetectionCheck Graphics(DetectionFacts f)
    {
        // An iGPU shows under the dedicated GPU rather than instead of it.
        System.Collections.Generic.List<GpuInfo> gpus = f.System.Gpus.Where(g => g.IsPhysical).ToList();
        // Adapters whose IsPhysical is false are dropped first, so a machine with only such
        // adapters lands here as Unknown.
        if (gpus.Count == 0)
        {
            return new DetectionCheck(Loc.T("Graphics"), Loc.T("No graphics card found"), CheckStatus.Unknown,
                Loc.T("Windows didn't report a graphics card (common in virtual machines)."));
        }

        // The first discrete card is the main one. If there is none, the first physical card in
        // list order stands in, as on a machine with integrated graphics only.
        GpuInfo main = gpus.FirstOrDefault(g => g.IsDiscrete) ?? gpus[0];
        // Every physical card is listed in the order Gpus reports them, so two cards show as
        // "First + Second". The shown value is therefore not limited to the card that drives the
        // advice.
        string name = string.Join(" + ", gpus.Select(g => g.Name));

        // Only the main card's vendor picks the advice. Any vendor outside the three cases gets
        // the neutral note, and the row is Good in every case.
        string advice = main.Vendor switch
        {
            GpuVendor.Nvidia => Loc.T("NVIDIA tweaks (Hardware › GPU) and the NVIDIA frame cap (FPS Limiter) are available."),
            GpuVendor.Amd => Loc.T("AMD cards: frame caps are set in AMD Software (FPS Limiter shows the steps)."),
            GpuVendor.Intel => Loc.T("Intel graphics: frame caps are set in Intel Graphics Software (FPS Limiter shows the steps)."),
            _ => Loc.T("Nothing to change here."),
        };

        return new DetectionCheck(Loc.T("Graphics"), name, CheckStatus.Good, advice);
    }

    /// <summary>
    /// The driver's date and age. The date comes from the setup information, the NVIDIA version number from the driver itself.
    /// </summary>
    private static DetectionCheck Driver(DetectionFacts f)
    {
        // Uses the same main-card rule as Graphics, discrete first and otherwise the first
        // physical card, recomputed here from the unfiltered list. If there is no physical card at
        // all, the row is Unknown.
        GpuInfo? main = f.System.Gpus.FirstOrDefault(g => g.IsPhysical && g.IsDiscrete) ?? f.System.Gpus.FirstOrDefault(g => g.IsPhysical);
        if (main is null)
        {
            return new DetectionCheck(Loc.T("Graphics driver"), "–", CheckStatus.Unknown, Loc.T("No graphics card to check."));
        }

        // The driver record is found by comparing each record's Gpu with main. If nothing matches,
        // key stays null, and both the date and the fallback version from the record are lost.
        GpuDriverKey? key = f.GpuDrivers.FirstOrDefault(k => k.Gpu == main);
        // The shown version is chosen in this order. First comes a shortened form with the raw
        // string in brackets, when the vendor check passes and NvidiaVersion returns a value. Then
        // the card's own DriverVersion, then the record's DriverVersion, and last the translated
        // "unknown".
        string version = main.Vendor == GpuVendor.Nvidia && main.DriverVersion is { } raw && HardwareAdvice.NvidiaVersion(raw) is { } clean
            ? $"NVIDIA {clean} ({raw})"
            : main.DriverVersion ?? key?.DriverVersion ?? Loc.T("unknown");

        // With no record, or with a date in neither accepted format, there is no age to judge, so
        // the row is Info rather than Good or Tip.
        if (ParseDate(key?.DriverDate) is not { } date)
        {
            // The driver said nothing about its age: the brand link is all that is honest to offer.
            return new DetectionCheck(Loc.T("Graphics driver"), version, CheckStatus.Info,
                Loc.T("Check for a newer driver on your card maker's website now and then (Resources has the official links)."), PageKey: "resources");
        }

        // Counts whole calendar months and ignores days. A driver from month 10, checked in month
        // 3 of the next year, gives (1 × 12) + 3 − 10 = 5, which is Good; month 9 would give 6 and
        // a Tip. A date later than Today gives a negative count and is also treated as recent.
        int months = ((f.Today.Year - date.Year) * 12) + f.Today.Month - date.Month;
        // The invariant yyyy-MM-dd format keeps the date written the same way in every UI
        // language.
        string detail = Loc.T($"{version} · from {date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");

        if (months < 6)
        {
            return new DetectionCheck(Loc.T("Graphics driver"), detail, CheckStatus.Good, Loc.T("A recent driver."));
        }

        // The count-aware Loc.T overload picks the singular or plural sentence from the month
        // count, and the fixed advice sentence is appended after a space.
        return new DetectionCheck(Loc.T("Graphics driver"), detail, CheckStatus.Tip,
            Loc.T(months, $"This driver is {months} month old.", $"This driver is {months} months old.") +
            " " + Loc.T("Newer drivers often fix games: get the latest from your card maker (Resources has the official links)."),
            PageKey: "resources");
    }

    /// <summary>
    /// Installed memory with its current and rated speed, and the first tip the hardware advice has for it.
    /// </summary>
    private static DetectionCheck Memory(DetectionFacts f)
    {
        // The total is written with at most one decimal in the invariant culture: 15.8 stays "15.8
        // GB" and 16.0 becomes "16 GB".
        string size = string.Create(CultureInfo.InvariantCulture, $"{f.System.Memory.TotalGb:0.#} GB");
        HardwareDetails? details = f.Hardware;
        // Without hardware details, only the system model's size is shown, plus its MT/s figure
        // when known, as in "16 GB · 6000 MT/s", and the status is Unknown.
        if (details is null)
        {
            return new DetectionCheck(Loc.T("Memory"), f.System.Memory.SpeedMts is { } plain ? $"{size} · {plain} MT/s" : size,
                CheckStatus.Unknown, Loc.T("The memory sticks couldn't be read."));
        }

        // HardwareAdvice.Memory builds the facts and tips. This check only reads two facts and the
        // first fitting tip from the result.
        HardwareSection assessment = HardwareAdvice.Memory(f.System, details);
        // Each label is matched both as the plain English text and as its translation, so the
        // lookup works whichever form the facts carry.
        string? running = assessment.Facts.FirstOrDefault(x => x.Label == "Speed now" || x.Label == Loc.T("Speed now"))?.Value;
        string? rated = assessment.Facts.FirstOrDefault(x => x.Label == "Rated speed" || x.Label == Loc.T("Rated speed"))?.Value;
        // Missing parts are dropped before the join, so the value ranges from just "32 GB" up to
        // "32 GB · running at … · rated …".
        string detail = string.Join(" · ", new[] { size, running is null ? null : Loc.T($"running at {running}"), rated is null ? null : Loc.T($"rated {rated}") }
            .Where(x => x is not null));

        // An action tip (such as memory below its rated speed) comes before a plain note.
        if (assessment.Tips.FirstOrDefault(t => t.Kind == HardwareTipKind.Action) is { } below)
        {
            // A tip whose GuideId is "expo" links to the "bios" page; any other guide gives no
            // page link.
            return new DetectionCheck(Loc.T("Memory"), detail, CheckStatus.Tip, below.Text,
                PageKey: below.GuideId == "expo" ? "bios" : null);
        }

        // With neither an action tip nor an info tip, the memory is reported as running at its
        // rated speed.
        if (assessment.Tips.FirstOrDefault(t => t.Kind == HardwareTipKind.Info) is not { } note)
        {
            return new DetectionCheck(Loc.T("Memory"), detail, CheckStatus.Good, Loc.T("Your memory runs at its rated speed."));
        }

        return new DetectionCheck(Loc.T("Memory"), detail, CheckStatus.Info, note.Text, PageKey: note.GuideId == "expo" ? "bios" : null);
    }

    /// <summary>
    /// Every drive the computer has, with its kind and size. A drive problem is reported first, then a PC with only hard
    /// disks, then TRIM being off, which decides whether Windows keeps an SSD tidy on its own.
    /// </summary>
    private static DetectionCheck Storage(DetectionFacts f)
    {
        HardwareDetails? details = f.Hardware;
        // A null details object, a null drive list and an empty list all give the same Unknown
        // row.
        if (details is null || details.Drives is null || details.Drives.Count == 0)
        {
            return new DetectionCheck(Loc.T("Storage"), "–", CheckStatus.Unknown, Loc.T("Your drives couldn't be read."));
        }

        // Sizes are decimal gigabytes rounded to whole numbers: 512,110,190,592 bytes / 1e9 =
        // 512.1, shown as "512 GB". Each drive's kind comes from HardwareAdvice.DriveKind, and the
        // drives are joined with " + ".
        string drives = string.Join(" + ", details.Drives.Select(d => $"{HardwareAdvice.DriveKind(d)} {Math.Round(d.SizeBytes / 1e9):0} GB"));

        // A drive with a sick part is the first thing to look at, before any tweak.
        if (details.Drives.SelectMany(HardwareAdvice.DriveProblems).FirstOrDefault() is { } problem)
        {
            return new DetectionCheck(Loc.T("Storage"), drives, CheckStatus.Warning, problem, PageKey: "hardware");
        }

        // This tip applies only when every listed drive is a hard disk; a single SSD among them
        // skips it. The list is known to be non-empty here, so All cannot be true with no drives.
        if (details.Drives.All(d => d.Media == DriveMedia.Hdd))
        {
            return new DetectionCheck(Loc.T("Storage"), drives, CheckStatus.Tip,
                Loc.T("Windows runs from a hard disk. An SSD makes Windows and game loading much faster."));
        }

        // A null TrimOn, which means unknown, does not raise the tip; only an explicit false does.
        if (details.TrimOn is false)
        {
            return new DetectionCheck(Loc.T("Storage"), drives, CheckStatus.Tip,
                Loc.T("TRIM is off, so SSDs slowly get slower. Hardware › Storage › Optimise drives runs it now."), PageKey: "hardware");
        }

        // Reached when there is no drive problem, at least one drive is not a hard disk, and TRIM
        // is on or unknown.
        return new DetectionCheck(Loc.T("Storage"), drives, CheckStatus.Good, Loc.T("SSD with TRIM on."));
    }

    /// <summary>
    /// Refresh rate against the highest the monitor supports, with the switching steps.
    /// </summary>
    private static DetectionCheck Monitor(DetectionFacts f)
    {
        // Uses the main monitor, or else the first one listed. An empty list falls back to the
        // system model's primary refresh rate.
        MonitorInfo? main = f.Monitors.FirstOrDefault(m => m.IsMain) ?? f.Monitors.FirstOrDefault();
        if (main is null)
        {
            // In the fallback, a rate above 60 Hz is Good, and 60 Hz or less is Info with the
            // settings hint. If no rate is known at all, the row is Unknown.
            return f.System.PrimaryRefreshRateHz is { } fallback
                ? new DetectionCheck(Loc.T("Monitor"), $"{fallback} Hz", fallback > 60 ? CheckStatus.Good : CheckStatus.Info,
                    fallback <= 60 ? Loc.T("If your monitor supports more than 60 Hz, choose it in Settings › System › Display › Advanced display.") : Loc.T("A high refresh rate."))
                : new DetectionCheck(Loc.T("Monitor"), "–", CheckStatus.Unknown, Loc.T("Your monitor couldn't be read."));
        }

        // One hertz of slack stops near-equal fractional rates from raising a tip. A maximum of
        // 144 against 143.98 running gives no tip, while 165 against 60 does.
        if (main.MaxRefreshHz is { } max && max > main.RefreshHz + 1)
        {
            // Written with up to two decimals in the invariant culture, such as "59.94" or "144".
            string recommended = max.ToString("0.##", CultureInfo.InvariantCulture);
            return new DetectionCheck(Loc.T("Monitor"), main.Summary, CheckStatus.Tip,
                Loc.T($"Your monitor supports {recommended} Hz but runs at {main.RefreshText}. Choose {recommended} Hz in Settings › System › Display › Advanced display (and use a cable that supports it)."));
        }

        // The 61 Hz bound puts rates such as 59.94 or 60.5 in the 60 Hz group. Anything higher is
        // Good, including the case where MaxRefreshHz is unknown.
        return main.RefreshHz <= 61
            ? new DetectionCheck(Loc.T("Monitor"), main.Summary, CheckStatus.Info, Loc.T("60 Hz. A high-refresh monitor (120 Hz or more) makes games feel much smoother."))
            : new DetectionCheck(Loc.T("Monitor"), main.Summary, CheckStatus.Good, Loc.T("Running at its highest refresh rate."));
    }

    /// <summary>
    /// Wi-Fi while playing is where ping spikes come from; a wired link is the fix, and with Wi-Fi the adapter tuner has
    /// a preset that turns power saving off.
    /// </summary>
    internal static DetectionCheck Network(SystemInfo s)
    {
        // A missing network model and a missing active adapter both give Unknown.
        if (s.Network?.Active is not { } active)
        {
            return new DetectionCheck(Loc.T("Network"), Loc.T("No connection found"), CheckStatus.Unknown,
                Loc.T("Your active network adapter couldn't be read."));
        }

        // Wi-Fi gets a Tip together with the power-saving preset id.
        if (active.Kind == AdapterKind.WiFi)
        {
            return new DetectionCheck(Loc.T("Network"), "Wi-Fi · " + active.Description, CheckStatus.Tip,
                Loc.T("A network cable gives steadier ping than Wi-Fi. On Wi-Fi, Network › Adapter Tuner has a preset that turns off Wi-Fi power saving."),
                "net.wifi-power-saving-off");
        }

        // Every adapter kind other than WiFi is reported as wired and Good.
        return new DetectionCheck(Loc.T("Network"), Loc.T($"Wired · {active.Description}"), CheckStatus.Good,
            Loc.T("A wired connection: the steadiest for games."));
    }

    /// <summary>
    /// The active power plan. On a desktop, Balanced lets the CPU clock and power states drop between game moments,
    /// which can show up as frame-time spikes. On a laptop Balanced is expected and the note is to plug in.
    /// </summary>
    internal static DetectionCheck PowerPlan(SystemInfo s)
    {
        // A missing scheme name is shown as the translated "Unknown" and then goes through the
        // same tests as any other name.
        string plan = s.Power.ActiveSchemeName ?? Loc.T("Unknown");
        // Laptop-like machines always get the plug-in note, whatever plan is active.
        if (s.IsLaptopLike)
        {
            return new DetectionCheck(Loc.T("Power plan"), plan, CheckStatus.Info,
                Loc.T("On a laptop, plug in while you play: most laptops limit speed on battery."));
        }

        // This is a case-insensitive substring match, so a custom plan with "balanced" anywhere in
        // its name also counts. Every other name is Good.
        return plan.Contains("Balanced", StringComparison.OrdinalIgnoreCase)
            ? new DetectionCheck(Loc.T("Power plan"), plan, CheckStatus.Tip,
                Loc.T("Balanced is fine for most games. For steadier frame times on a desktop, try Combo's Desktop plan or Ultimate Performance (General › Power plan)."),
                "fps.ultimate-performance")
            : new DetectionCheck(Loc.T("Power plan"), plan, CheckStatus.Good, Loc.T("A performance power plan."));
    }

    /// <summary>Game Mode on or off.</summary>
    internal static DetectionCheck GameMode(bool? on) => on switch
    {
        true => new DetectionCheck(Loc.T("Game Mode"), Loc.T("On"), CheckStatus.Good, Loc.T("Windows gives games priority and holds back Windows Update installs while you play.")),
        false => new DetectionCheck(Loc.T("Game Mode"), Loc.T("Off"), CheckStatus.Tip,
            Loc.T("Turn Game Mode on: Windows then gives games priority while you play."), "fps.game-mode-on"),
        null => new DetectionCheck(Loc.T("Game Mode"), "–", CheckStatus.Unknown, Loc.T("Game Mode couldn't be read.")),
    };

    /// <summary>
    /// Reads hardware-accelerated GPU scheduling from the system model.
    /// </summary>
    private static DetectionCheck Scheduling(SystemInfo s)
    {
        // A null Hags and one with Supported set to false both show "Not supported" as Info, not
        // Unknown.
        if (s.Hags is not { Supported: true } hags)
        {
            return new DetectionCheck(Loc.T("GPU scheduling"), Loc.T("Not supported"), CheckStatus.Info,
                Loc.T("Your graphics card or driver doesn't support hardware-accelerated GPU scheduling."));
        }

        // Once scheduling is supported, Enabled alone decides between Good and a Tip that carries
        // the "fps.hags-on" id.
        return hags.Enabled
            ? new DetectionCheck(Loc.T("GPU scheduling"), Loc.T("On"), CheckStatus.Good,
                Loc.T("Hardware-accelerated GPU scheduling is on (needed for DLSS Frame Generation)."))
            : new DetectionCheck(Loc.T("GPU scheduling"), Loc.T("Off"), CheckStatus.Tip,
                Loc.T("Turning hardware-accelerated GPU scheduling on is needed for DLSS Frame Generation and can lower latency a little."), "fps.hags-on");
    }

    /// <summary>
    /// Reports virtualisation-based security without advising either way.
    /// </summary>
    private static DetectionCheck Vbs(HardwareDetails? details)
    {
        // When there are no details, or VbsRunning has no value, the row is Unknown.
        if (details?.VbsRunning is not { } vbs)
        {
            return new DetectionCheck(Loc.T("VBS / Memory Integrity"), "–", CheckStatus.Unknown, Loc.T("Windows didn't report virtualisation-based security."));
        }

        // Both states are Info; only the shown value differs. The memory integrity note is added
        // only when MemoryIntegrityOn is exactly true, so false and null both show plain "On".
        return vbs
            ? new DetectionCheck(Loc.T("VBS / Memory Integrity"), details.MemoryIntegrityOn == true ? Loc.T("On (Memory Integrity on)") : Loc.T("On"),
                CheckStatus.Info, Loc.T("Virtualisation-based security protects Windows from malware. It can cost a few percent in some games; Combo's Tweaks leaves it to Windows Security."))
            : new DetectionCheck(Loc.T("VBS / Memory Integrity"), Loc.T("Off"), CheckStatus.Info,
                Loc.T("Virtualisation-based security is off. You can turn Memory Integrity on in Windows Security › Device security › Core isolation."));
    }

    /// <summary>
    /// Looks only at the first device of the Graphics kind and ignores the rest of the list.
    /// </summary>
    private static DetectionCheck Msi(System.Collections.Generic.IReadOnlyList<MsiDevice> devices)
    {
        // The graphics card is the device of interest here.
        MsiDevice? gpu = devices.FirstOrDefault(d => d.Kind == MsiDeviceKind.Graphics);
        // An empty list, or one without a graphics device, gives Unknown.
        if (gpu is null)
        {
            return new DetectionCheck(Loc.T("MSI mode (graphics)"), "–", CheckStatus.Unknown, Loc.T("No PCI graphics card was found."));
        }

        // Only a confirmed true is Good. False and null share the same Info row, which shows the
        // device's own MsiText.
        return gpu.MsiSupported switch
        {
            false => new DetectionCheck(Loc.T("MSI mode (graphics)"), gpu.MsiText, CheckStatus.Info, Loc.T("Most drivers choose the best interrupt mode themselves.")),
            true => new DetectionCheck(Loc.T("MSI mode (graphics)"), Loc.T("On"), CheckStatus.Good, Loc.T("Your graphics card already uses Message Signaled Interrupts.")),
            null => new DetectionCheck(Loc.T("MSI mode (graphics)"), gpu.MsiText, CheckStatus.Info, Loc.T("Most drivers choose the best interrupt mode themselves.")),
        };
    }

    /// <summary>Driver date strings, with or without leading zeros (&quot;6-3-2026&quot; or &quot;06-03-2026&quot;).</summary>
    public static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParseExact(text, new[] { "M-d-yyyy", "MM-dd-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date) ? date : null;
}
