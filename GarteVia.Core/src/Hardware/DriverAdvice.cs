using System.Text.RegularExpressions;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Hardware;

/// <summary>
/// One card's driver advice. <see cref="Gpu"/> is the adapter's own name. <see cref="Recommended"/> and
/// <see cref="Why"/> are guidance and apply to any card on the line; <see cref="Installed"/> and
/// <see cref="Status"/> are this machine's. Null when Windows reported none for this card.
/// </summary>
public sealed record DriverRecommendation(
    string Gpu,
    GpuDriverLine Line,
    string Recommended,
    string Why,
    string? Installed,
    HardwareTipKind Status,
    string StatusText,
    string Maker,
    string DownloadId);

/// <summary>
/// Driver guidance per GPU, read off the installed driver's age. Recommendations are phrased as a general
/// "newest stable Game Ready / Adrenalin" because the exact build ages; the real age warning comes from
/// <see cref="GpuInfo.DriverDate"/>.
/// </summary>
public static partial class DriverAdvice
{
    /// <summary>A driver under this age stays fine for new games and counts as not urgent.</summary>
    public const int RecentMonths = 6;
    /// <summary>A driver over this age gets a warning.</summary>
    public const int StaleMonths = 12;
    /// <summary>NVIDIA's Security And Maintenance branch for the GTX 900/10 series (late 2025).</summary>
    public const int NvidiaSecurityBranch = 580;

    /// <summary>Every physical NVIDIA/AMD/Intel adapter, discrete cards first.</summary>
    public static IReadOnlyList<DriverRecommendation> For(SystemInfo system, DateOnly today)
    {
        // A null system throws before any enumeration of the adapters.
        ArgumentNullException.ThrowIfNull(system);
        return
        [
            .. system.Gpus
                .Where(g => g.IsPhysical && g.Vendor is GpuVendor.Nvidia or GpuVendor.Amd or GpuVendor.Intel)
                .OrderByDescending(static g => g.IsDiscrete)
                .Select(g => For(g, today)),
        ];
    }

    /// <summary>One adapter. The line comes from the adapter's model string, not its vendor ID alone.</summary>
    public static DriverRecommendation For(GpuInfo gpu, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(gpu);
        var line = LineOf(gpu);
        var (recommended, why) = Advice(line);
        var (maker, id) = gpu.Vendor switch
        {
            GpuVendor.Nvidia => ("NVIDIA", "nvidia"),
            GpuVendor.Amd => ("AMD", "amd"),
            _ => ("Intel", "intel"),
        };
        // Only NVIDIA versions are rewritten. If NvidiaVersion returns null, the raw Windows
        // string is kept, and Branch then usually finds no two-part number and skips the branch
        // rule.
        var installed = gpu.DriverVersion is { } raw && gpu.Vendor == GpuVendor.Nvidia
            ? HardwareAdvice.NvidiaVersion(raw) ?? raw
            : gpu.DriverVersion;
        var (status, text) = Compare(gpu, line, installed, today);
        return new DriverRecommendation(gpu.Name, line, recommended, why, installed, status, text, maker, id);
    }

    /// <summary>The advice line a card belongs to, from its model string.</summary>
    public static GpuDriverLine LineOf(GpuInfo gpu)
    {
        ArgumentNullException.ThrowIfNull(gpu);
        var name = gpu.Name;
        return gpu.Vendor switch
        {
            GpuVendor.Nvidia => Nvidia(name),
            GpuVendor.Amd => Amd(name, gpu.IsDiscrete),
            GpuVendor.Intel => Intel(name),
            _ => GpuDriverLine.Unknown,
        };
    }

    /// <summary>
    /// Workstation first, then what still gets new-game drivers: RTX, GTX 16 series and GeForce MX at 400 and up.
    /// MX below 400 and the GTX 900/10 series sit on the 580 security branch; GTX 600/700 are Kepler.
    /// </summary>
    private static GpuDriverLine Nvidia(string name)
    {
        // Workstation must be checked before the RTX test, since names like "RTX A4000" or "RTX
        // PRO" contain RTX and would otherwise land on Game Ready.
        if (NvidiaWorkstation().IsMatch(name))
        {
            return GpuDriverLine.NvidiaWorkstation;
        }
        if (name.Contains("RTX", StringComparison.OrdinalIgnoreCase) || NvidiaGtx16().IsMatch(name))
        {
            return GpuDriverLine.NvidiaGameReady;
        }
        // An MX with a glued prefix such as "940MX" has no word boundary before MX, so it falls
        // through to the security pattern instead.
        if (NvidiaMx().Match(name) is { Success: true } mx)
        {
            // The group is exactly three digits, so the parse cannot fail. MX350 gives 350 < 400
            // and goes to the 580 line, while MX450 stays on Game Ready.
            return int.Parse(mx.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 400
                ? GpuDriverLine.NvidiaSecurity580
                : GpuDriverLine.NvidiaGameReady;
        }
        // This must come before the Kepler test: "GTX 750" also fits Kepler's [67][1-8]0 pattern,
        // but 745/750 belong on the 580 line.
        if (NvidiaSecurity().IsMatch(name))
        {
            return GpuDriverLine.NvidiaSecurity580;
        }
        // Anything unmatched becomes Unknown, which Compare treats as settled and ages normally.
        return NvidiaKepler().IsMatch(name) ? GpuDriverLine.NvidiaKepler : GpuDriverLine.Unknown;
    }

    /// <summary>
    /// Four-digit RX cards by their first model digit: 7000/9000 keep getting Adrenalin updates, 5000/6000 are in
    /// maintenance. Any other non-discrete adapter is integrated graphics; RX 400/500 plus Vega sit on the legacy
    /// line and older cards have ended.
    /// </summary>
    private static GpuDriverLine Amd(string name, bool discrete)
    {
        // The (?!\d) rejects five-digit numbers. A first digit of 8 matches here but maps to
        // Unknown, so those names never reach the integrated or legacy checks.
        if (AmdRx4Digit().Match(name) is { Success: true } rx)
        {
            return rx.Groups[1].Value switch
            {
                "7" or "9" => GpuDriverLine.AmdCurrent,
                "5" or "6" => GpuDriverLine.AmdMaintenance,
                _ => GpuDriverLine.Unknown,
            };
        }
        // This comes before the legacy test so a non-discrete adapter named "Vega" is reported as
        // integrated, not legacy.
        if (!discrete)
        {
            return GpuDriverLine.AmdIntegrated;
        }
        if (AmdLegacy().IsMatch(name))
        {
            return GpuDriverLine.AmdLegacy;
        }
        // HD and R5/R7/R9 names only get here when discrete and not matched as legacy.
        return AmdEnded().IsMatch(name) ? GpuDriverLine.AmdEnded : GpuDriverLine.Unknown;
    }

    /// <summary>Arc keeps new-game drivers; older HD/UHD 600/Iris graphics are legacy, Xe and UHD 700 current.</summary>
    private static GpuDriverLine Intel(string name)
    {
        // Arc is tested first, so an Arc name never reaches the legacy or current patterns.
        if (name.Contains("Arc", StringComparison.OrdinalIgnoreCase))
        {
            return GpuDriverLine.IntelArc;
        }
        // Legacy is checked before current; a name fitting neither gives Unknown.
        if (IntelLegacy().IsMatch(name))
        {
            return GpuDriverLine.IntelLegacy;
        }
        return IntelCurrent().IsMatch(name) ? GpuDriverLine.IntelCurrent : GpuDriverLine.Unknown;
    }

    private static (string Recommended, string Why) Advice(GpuDriverLine line) => line switch
    {
        GpuDriverLine.NvidiaGameReady => (Loc.T("A stable Game Ready driver (WHQL)"),
            Loc.T("Not always the newest: if yours runs your games well, keep it. Update when a game needs it, and skip beta and hotfix drivers. Studio drivers are for creative apps.")),
        GpuDriverLine.NvidiaSecurity580 => (Loc.T("The newest 580-branch driver (582 or later)"),
            Loc.T("NVIDIA stopped new-game updates for GTX 900 and 10 series cards in late 2025. The 580 branch still gets security fixes until 2028.")),
        GpuDriverLine.NvidiaKepler => (Loc.T("The newest 474-branch driver"),
            Loc.T("NVIDIA ended support for GTX 600 and 700 cards in 2021; the 474 branch is the last with security fixes for them.")),
        GpuDriverLine.NvidiaWorkstation => (Loc.T("NVIDIA's recommended driver for your card"),
            Loc.T("Workstation cards use NVIDIA's enterprise drivers; pick your card on NVIDIA's page.")),
        GpuDriverLine.AmdCurrent => (Loc.T("AMD's recommended (WHQL) Adrenalin driver"),
            Loc.T("Not always the newest: if yours runs your games well, keep it. Skip Optional drivers unless a game you play needs one.")),
        GpuDriverLine.AmdMaintenance => (Loc.T("AMD's recommended driver for your card"),
            Loc.T("AMD put RX 5000 and 6000 in maintenance mode in late 2025: fixes first, fewer new-game updates. AMD's page picks the right one.")),
        GpuDriverLine.AmdLegacy => (Loc.T("AMD's newest legacy driver for your card"),
            Loc.T("RX 400 and 500, Vega and Radeon VII have their own driver line with critical fixes only. AMD's page picks it for you.")),
        GpuDriverLine.AmdEnded => (Loc.T("The last driver AMD lists for your card"),
            Loc.T("AMD no longer makes new drivers for this card; keep the last one it lists.")),
        GpuDriverLine.AmdIntegrated => (Loc.T("AMD's recommended driver for your processor"),
            Loc.T("AMD's auto-detect tool picks the right one. On a laptop, your PC maker's driver works too.")),
        GpuDriverLine.IntelArc => (Loc.T("A recent WHQL Intel Arc driver"),
            Loc.T("Arc drivers still bring real gains, especially in older DirectX 9 and 11 games, so updating now and then pays off. Skip beta drivers.")),
        GpuDriverLine.IntelCurrent => (Loc.T("Intel's graphics driver for your processor"),
            Loc.T("Intel's Driver & Support Assistant picks it. On a laptop, your PC maker's driver works too.")),
        GpuDriverLine.IntelLegacy => (Loc.T("Intel's newest legacy driver for your processor"),
            Loc.T("Intel moved 6th to 10th gen graphics to legacy support in 2022: security and critical fixes only, a few times a year.")),
        _ => (Loc.T("A stable driver from its maker"),
            Loc.T("Pick your graphics chip on its maker's page to get the right driver.")),
    };

    /// <summary>The date against <see cref="StaleMonths"/>, plus the NVIDIA branch rule for 900/10 cards.</summary>
    private static (HardwareTipKind Status, string Text) Compare(GpuInfo gpu, GpuDriverLine line, string? installed, DateOnly today)
    {
        // With no installed version, neither the branch rule nor the date can be judged.
        if (installed is null)
        {
            return (HardwareTipKind.Info, Loc.T("Windows didn't say which driver is installed."));
        }
        // The branch rule runs before any date check, so a pre-580 driver on a 900/10 card warns
        // however recent its date is.
        if (line == GpuDriverLine.NvidiaSecurity580
            && Branch(installed) is { } branch
            && branch < NvidiaSecurityBranch)
        {
            return (HardwareTipKind.Warning, Loc.T($"Yours ({installed}) is older than the 580 branch, so it misses the latest security fixes."));
        }
        // A missing date, or one after today, gives no age at all, only the version.
        if (gpu.DriverDate is not { } date || date > today)
        {
            return (HardwareTipKind.Info, Loc.T($"Yours is {installed}."));
        }
        var months = MonthsBetween(date, today);
        // Zero whole months reads as "this month" rather than "0 months old".
        var age = months == 0 ? Loc.T("this month") : Loc.T(months, $"{months} month old", $"{months} months old");
        var month = date.ToString(Loc.T("MMMM yyyy"), Loc.DateCulture);
        // Only these lines get an age-based status; the security, Kepler, legacy and ended lines
        // always stay Info with a reminder to check.
        var settled = line is GpuDriverLine.Unknown or GpuDriverLine.NvidiaGameReady or GpuDriverLine.NvidiaWorkstation
            or GpuDriverLine.AmdCurrent or GpuDriverLine.AmdMaintenance or GpuDriverLine.AmdIntegrated
            or GpuDriverLine.IntelArc or GpuDriverLine.IntelCurrent;
        if (!settled)
        {
            return (HardwareTipKind.Info, Loc.T($"Yours is {installed}, from {month} ({age}). Check now and then for a newer one."));
        }
        // Under 6 months is Ok, 6 through 12 is Info, and 13 or more is Warning. The 12-month
        // boundary itself is still Info.
        if (months < RecentMonths)
        {
            return (HardwareTipKind.Ok, Loc.T($"Yours is {installed}, from {month} ({age}). If your games run well, there's no need to change it."));
        }
        if (months <= StaleMonths)
        {
            return (HardwareTipKind.Info, Loc.T($"Yours is {installed}, from {month} ({age}). Worth updating if you play new games or have problems."));
        }
        return (HardwareTipKind.Warning, Loc.T($"Yours is {installed}, from {month} ({age}). Over a year old: newer games may need a newer driver."));
    }

    /// <summary>The branch number of a dotted version (581.45 reads as 581); null when it isn't one.</summary>
    private static int? Branch(string nvidiaVersion)
    {
        var parts = nvidiaVersion.Split('.');
        // Exactly two dotted parts are required, and NumberStyles.None rejects signs and spaces:
        // "581.45" gives 581, while a four-part Windows version gives null.
        return parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var major)
            ? major : null;
    }

    /// <summary>Whole calendar months from one date to another, reaching 12 at the same day-of-month next year.</summary>
    public static int MonthsBetween(DateOnly from, DateOnly to)
    {
        // Months per year is taken from StaleMonths, which is 12, so changing StaleMonths would
        // also change this arithmetic. For example, 2024-03-15 to 2025-03-14 gives 12 - 1 = 11,
        // and to 2025-03-15 gives 12.
        var months = (to.Year - from.Year) * StaleMonths + to.Month - from.Month;
        // Step back one month when the day-of-month has not yet been reached. A from date after to
        // clamps to 0 rather than going negative.
        return Math.Max(0, to.Day < from.Day ? months - 1 : months);
    }

    [GeneratedRegex(@"Quadro|\bTesla\b|\bRTX\s+A\d{3,4}\b|\bRTX\s+\d{4}\s+Ada\b|\bRTX\s+PRO\b|NVIDIA\s+A\d{2,3}\b|\bT\d{3,4}\b", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaWorkstation();

    [GeneratedRegex(@"\bGTX\s*16\d0", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaGtx16();

    [GeneratedRegex(@"\bMX\s*(\d{3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaMx();

    [GeneratedRegex(@"\bGTX\s*(745|750|9[5-8]0|10[5-8]0)|\bGT\s*1030\b|\b9[1-4]0(M|MX)\b|\bTITAN\s+(X|Xp|V)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaSecurity();

    [GeneratedRegex(@"\bGTX?\s*[67][1-8]0\b|\bGTX\s*[67][1-8]0\s*Ti\b|\bTITAN\s*(Black|Z)?\s*$|\bGeForce\s+GTX\s+TITAN\b", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaKepler();

    [GeneratedRegex(@"\bRX\s*([5-9])\d{3}(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex AmdRx4Digit();

    [GeneratedRegex(@"\bRX\s*(4[6-8]0|5[5-9]0|640)(?!\d)|\bRadeon\s+(5[3-5]0X?|6[2-3]0)\b|\bVega\b|\bRadeon\s+VII\b|\bPro\s+Duo\b", RegexOptions.IgnoreCase)]
    private static partial Regex AmdLegacy();

    [GeneratedRegex(@"\b(R[579]|HD|R9\s*Fury|Fury)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AmdEnded();

    [GeneratedRegex(@"\bHD\s+Graphics\s+[56]\d\d\b|\bUHD\s+Graphics\s+6\d\d\b|\bIris\s*(\(R\))?\s*(Plus|Pro)?\s*(\(R\))?\s*Graphics\s*[56]\d\d\b|\bIris\s*(\(R\))?\s*Plus\s+Graphics\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IntelLegacy();

    [GeneratedRegex(@"\bIris\s*(\(R\))?\s*Xe\b|\bUHD\s+Graphics\s+7\d\d\b|^Intel\(R\)\s+Graphics$", RegexOptions.IgnoreCase)]
    private static partial Regex IntelCurrent();
}
