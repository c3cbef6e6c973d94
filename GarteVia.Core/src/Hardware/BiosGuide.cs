/*
 * Turns a board manufacturer string into a brand, and builds a brand-specific list of BIOS
 * settings with menu paths, advice and warnings. For fills the brand name, setup key, save key and
 * note from switches over the brand. It builds the settings by chaining arrays, so some entries
 * appear only when the CPU vendor is not Intel or the PC is not a laptop, and the wording of
 * others changes with the UEFI flag, the vendor or the laptop flag. Where picks the ASUS, MSI,
 * Gigabyte or ASRock path for those brands and a shared hint for Dell, HP and Lenovo. For any
 * other brand it builds a localized hint from the first menu of the ASUS and MSI paths, which Menu
 * extracts. Detect returns a BoardBrand, the type For takes, and UpdateTip returns a localized tip
 * only when the BIOS date plus OldBiosYears falls before the given day.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Hardware;

/// <summary>
/// BIOS advice for one board brand: how to enter setup, how to save, and the settings worth checking.
/// </summary>
public sealed record BiosGuideContent(
    BoardBrand Brand,
    string BrandName,
    string SetupKey,
    string SaveKey,
    string? Note,
    IReadOnlyList<BiosSetting> Settings);

/// <summary>
/// Brand-specific BIOS advice (EXPO, XMP, BAR, C-states, etc).
/// </summary>
public static class BiosGuide
{
    /// <summary>
    /// A BIOS older than this many years gets an update tip.
    /// </summary>
    public const int OldBiosYears = 2;

    /// <summary>Maps the board manufacturer (BaseBoardManufacturer) to a board brand.</summary>
    public static BoardBrand Detect(string? manufacturer)
    {
        // A null manufacturer becomes an empty string, so every Has test below is false and the
        // result is BoardBrand.Unknown instead of an exception.
        var m = manufacturer ?? string.Empty;
        // This is an ordinal, case-insensitive substring test on the whole string, not a word
        // match. "msi" inside any longer word would count as MSI, and "Dell" inside any longer
        // name would count as Dell.
        bool Has(string s) => m.Contains(s, StringComparison.OrdinalIgnoreCase);

        // The first test that matches wins, so the order decides mixed strings: a string
        // containing both "ASUS" and "Dell" maps to Asus. For example, "ASUSTeK COMPUTER INC."
        // gives Asus, and "Micro-Star International Co., Ltd." gives Msi. HP is stricter than the
        // others. It needs "Hewlett", "HP Inc", or the whole trimmed string equal to "HP" (so " hp
        // " counts), because a bare substring test for "HP" is not used.
        return Has("ASUSTeK") || Has("ASUS") ? BoardBrand.Asus
            : Has("Micro-Star") || Has("MSI") ? BoardBrand.Msi
            : Has("Gigabyte") ? BoardBrand.Gigabyte
            : Has("ASRock") ? BoardBrand.AsRock
            : Has("Dell") || Has("Alienware") ? BoardBrand.Dell
            : Has("Hewlett") || m.Trim().Equals("HP", StringComparison.OrdinalIgnoreCase) || Has("HP Inc")
                ? BoardBrand.Hp
            : Has("Lenovo") ? BoardBrand.Lenovo
            : BoardBrand.Unknown;
    }

    /// <summary>Builds the BIOS advice for the brand.</summary>
    /// <param name="cpu">Processor vendor: AMD-only options are left out when it is Intel, and C-state hints follow the vendor.</param>
    /// <param name="laptop">True for laptops; changes the advice for power and graphics settings.</param>
    public static BiosGuideContent For(
        BoardBrand brand, bool? uefi = null,
        CpuVendor cpu = CpuVendor.Unknown, bool laptop = false) =>
        new(
            brand,
            brand switch
            {
                BoardBrand.Asus => "ASUS",
                BoardBrand.Msi => "MSI",
                BoardBrand.Gigabyte => "Gigabyte / AORUS",
                BoardBrand.AsRock => "ASRock",
                BoardBrand.Dell => "Dell / Alienware",
                BoardBrand.Hp => "HP / OMEN",
                BoardBrand.Lenovo => "Lenovo / Legion",
                _ => "your motherboard",
            },
            brand switch
            {
                BoardBrand.Asus => "Del or F2",
                BoardBrand.Msi => "Del",
                BoardBrand.Gigabyte => "Del",
                BoardBrand.AsRock => "F2 or Del",
                BoardBrand.Dell => "F2",
                BoardBrand.Hp => "F10 (Esc shows a menu)",
                BoardBrand.Lenovo => "F2 (desktops: F1)",
                _ => "Del or F2 (watch the first screen while the PC starts)",
            },
            brand switch
            {
                BoardBrand.Dell => "Apply, then Exit",
                _ => "F10",
            },
            brand switch
            {
                BoardBrand.Asus => "ASUS boards open in EZ Mode; press F7 for Advanced Mode.",
                BoardBrand.Msi => "MSI boards open in EZ Mode; press F7 for Advanced.",
                BoardBrand.Gigabyte => "Gigabyte boards may open in Easy Mode; press F2 for Advanced Mode.",
                BoardBrand.AsRock => null,
                BoardBrand.Dell or BoardBrand.Hp or BoardBrand.Lenovo =>
                    "Ready-made PCs show fewer settings. Many don't have a memory profile option at all.",
                _ => "We couldn't tell your board's brand, so these are the usual names.",
            },
            new[]
            {
                new BiosSetting(
                    "Memory profile (EXPO / XMP)",
                    "Turn on (Profile 1)",
                    "Runs your memory at the speed on its box instead of the slower standard speed. " +
                    "Often the biggest free gain in games that depend on the processor.",
                    brand switch
                    {
                        BoardBrand.Asus => "EZ Mode: the memory profile button (EXPO / XMP / D.O.C.P.). Advanced Mode: Ai Tweaker › Ai Overclock Tuner.",
                        BoardBrand.Msi => "EZ Mode: the A-XMP / EXPO switch at the top. Advanced: OC › Extreme Memory Profile (XMP) or AMD EXPO.",
                        BoardBrand.Gigabyte => "Tweaker › Extreme Memory Profile (X.M.P.) or EXPO.",
                        BoardBrand.AsRock => "OC Tweaker › DRAM Configuration › Load XMP / EXPO Setting.",
                        BoardBrand.Dell => "Alienware: Performance (or Overclocking) › XMP / Memory profile, if your model has it.",
                        BoardBrand.Hp => "OMEN: Advanced › Memory or Performance › XMP / Memory Profile, if your model has it.",
                        BoardBrand.Lenovo => "Legion desktops: Devices or Advanced › Memory › XMP, if your model has it.",
                        _ => "Look for EXPO (AMD) or XMP (Intel), often on the first screen or under Overclocking, Tweaker or Memory.",
                    },
                    "If the PC doesn't start afterwards, wait: most boards retry and go back to safe settings " +
                    "after a few attempts. Or clear CMOS as your manual describes."),
                new BiosSetting(
                    "Resizable BAR",
                    "Turn on",
                    "Lets the processor reach all of the graphics card's memory at once. " +
                    "Some games gain a few percent; a few run slightly worse.",
                    brand switch
                    {
                        BoardBrand.Asus => "Advanced › PCI Subsystem Settings › Above 4G Decoding, then Re-Size BAR Support.",
                        BoardBrand.Msi => "Settings › Advanced › PCI Subsystem Settings › Re-Size BAR Support (Above 4G memory turns on with it).",
                        BoardBrand.Gigabyte => "Settings › IO Ports › Above 4G Decoding, then Re-Size BAR Support.",
                        BoardBrand.AsRock => "Advanced › Chipset Configuration › Above 4G Decoding, then C.A.M. (Clever Access Memory) / Re-Size BAR.",
                        BoardBrand.Dell => "Usually on by default on recent models; look under Integrated Devices or System Configuration.",
                        BoardBrand.Hp => "Usually on by default on recent OMEN models; look under Advanced › System Options.",
                        BoardBrand.Lenovo => "Usually on by default on recent Legion models.",
                        _ => "Look for Above 4G Decoding and Re-Size BAR (or Smart Access Memory / Clever Access Memory) under PCI or Advanced settings.",
                    }, uefi == false
                        ? "This PC starts Windows in legacy (BIOS/CSM) mode. Resizable BAR needs UEFI mode: don't turn CSM off, or Windows won't start."
                        : "Needs Windows started in UEFI mode, which this PC uses, or that we couldn't check."),
                new BiosSetting(
                    "Secure Boot and TPM",
                    "Keep on",
                    "Windows 11 and the anti-cheat of several games (for example Valorant and Battlefield 6) need them. They cost no FPS.",
                    "Boot (or Security) › Secure Boot; TPM is called fTPM (AMD) or PTT / Intel Platform Trust Technology.",
                    null),
            }
            // CPPC is an AMD option: it is left out only when the processor is known to be Intel.
            .Concat(cpu != CpuVendor.Intel ? new[]
            {
                new BiosSetting(
                    "CPPC and Preferred Cores (AMD)",
                    "Check it's on (Auto or Enabled)",
                    "Tells Windows which cores boost highest, so games land on the fastest ones. On Ryzen X3D chips " +
                    "with two core groups it also steers games to the right group. It's on by default.",
                    Where(brand,
                        "Advanced › AMD CBS › SMU Common Options › CPPC Dynamic Preferred Cores (X3D chips; plain CPPC is usually fixed to Auto).",
                        "Settings › Advanced › AMD CBS › NBIO or SMU Common Options › CPPC and CPPC Preferred Cores.",
                        "Settings › AMD CBS › NBIO or SMU Common Options › CPPC.",
                        "Advanced › AMD CBS › NBIO Common Options › SMU Common Options › CPPC / CPPC Preferred Cores."),
                    "On X3D chips, leave CPPC Dynamic Preferred Cores at Auto or Driver unless you mean to force Cache or Frequency."),
            } : [])
            .Concat(
            [
                new BiosSetting(
                    cpu == CpuVendor.Intel
                        ? "CPU C-states (Intel)"
                        : cpu == CpuVendor.Amd
                            ? "Global C-state Control (AMD)"
                            : "C-states (AMD Global C-state Control / Intel CPU C-states)",
                    "Keep on Auto",
                    "Lets idle cores sleep. Turning them off keeps every core awake: more power, heat and fan noise, " +
                    "and less room for boost clocks, for a wake-up time measured in microseconds.",
                    Where(brand,
                        (cpu != CpuVendor.Intel ? "AMD: Advanced › AMD CBS › Global C-state Control. " : string.Empty) +
                        (cpu != CpuVendor.Amd
                            ? "Intel: Advanced › CPU Configuration › CPU C-states, Enhanced C-States, Package C State Limit."
                            : string.Empty),
                        (cpu != CpuVendor.Intel ? "AMD: Settings › Advanced › AMD CBS › CPU Common Options › Global C-state Control. " : string.Empty) +
                        (cpu != CpuVendor.Amd ? "Intel: OC › Advanced CPU Configuration › Intel C-State." : string.Empty),
                        (cpu != CpuVendor.Intel ? "AMD: Tweaker › Advanced CPU Settings › Global C-state Control. " : string.Empty) +
                        (cpu != CpuVendor.Amd ? "Intel: Tweaker › Advanced CPU Settings › C-state items." : string.Empty),
                        (cpu != CpuVendor.Intel ? "AMD: Advanced › AMD CBS › CPU Common Options › Global C-state Control. " : string.Empty) +
                        (cpu != CpuVendor.Amd ? "Intel: Advanced › CPU Configuration › CPU C States Support." : string.Empty)
                    ).Trim(),
                    laptop
                        ? "Never turn these off on a laptop: battery life and heat suffer."
                        : "Only turn them off to work around idle crashes a board maker has confirmed; that's High risk."),
                new BiosSetting(
                    "PCIe ASPM (link power saving)",
                    "Keep on Auto",
                    "Puts idle PCIe links into low-power states. Use \"PCI Express power saving off\" on General › Power plan " +
                    "first: Windows controls ASPM unless the BIOS takes it over. No FPS gain either way.",
                    Where(brand,
                        "Advanced › Onboard Devices Configuration › Native ASPM and CPU PCIE ASPM Mode Control (AMD); " +
                        "Advanced › Platform Misc Configuration › Native ASPM (Intel).",
                        "Settings › Advanced › PCI Subsystem Settings › ASPM Control.",
                        "Settings › Miscellaneous › PCIe ASPM Mode.",
                        "Advanced › Chipset Configuration › PCIE ASPM Support."),
                    laptop
                        ? "Keep it on for battery life."
                        : "Turning it off in the BIOS is only for fixing devices that drop out (network card, NVMe); that's Moderate risk."),
                laptop
                    ? new BiosSetting(
                        "Integrated graphics",
                        "Leave on",
                        "In most gaming laptops the built-in screen runs through the processor's graphics. " +
                        "Use the laptop's own \"dGPU only\" or MUX switch instead, if it has one.",
                        "Laptop BIOS menus vary: look for Display Mode, Graphics Mode or MUX.",
                        null)
                    : new BiosSetting(
                        "Integrated graphics (when you use a graphics card)",
                        "Optional: off only if you don't use it",
                        "Frees a little memory the processor's graphics reserve and stops apps picking the wrong GPU. " +
                        "No FPS gain. Keep it if you use Quick Sync or the AMD encoder (OBS), motherboard video ports or USB-C/USB4 display.",
                        Where(brand,
                            "AMD: Advanced › NB Configuration › Primary Video Device and Integrated Graphics. " +
                            "Intel: Advanced › System Agent (SA) Configuration › Graphics Configuration › Primary Display and iGPU Multi-Monitor.",
                            "Settings › Advanced › Integrated Graphics Configuration › Initiate Graphic Adapter (PEG) and IGD Multi-Monitor or Integrated Graphics Control.",
                            "Settings › IO Ports › Initial Display Output and Integrated Graphics (Auto already turns it off when a graphics card is fitted).",
                            "Intel: Advanced › Chipset Configuration › Primary Graphics Adapter and IGPU Multi-Monitor. " +
                            "AMD: Advanced › AMD CBS › NBIO Common Options › GFX Configuration › iGPU Configuration."),
                        "Plug your monitor into the graphics card first. If the screen stays black, move the cable or clear CMOS as your manual describes."),
                new BiosSetting(
                    "ErP / wake events",
                    "Optional: leave off unless you want the lowest standby power",
                    "Not a speed setting. ErP cuts power while the PC is off; turning off single wake sources stops unexplained power-ons.",
                    Where(brand,
                        "Advanced › APM Configuration › ErP Ready, Power On By PCI-E (Wake-on-LAN), Power On By RTC.",
                        "Settings › Advanced › Power Management Setup › ErP Ready; Wake Up Event Setup for each wake source.",
                        "Settings › Platform Power › ErP, Wake on LAN, Resume by Alarm.",
                        "Advanced › ACPI Configuration › Deep Sleep, PCIE Devices Power On, RTC Alarm Power On, USB Keyboard / Mouse Power On."),
                    "With ErP on, Wake-on-LAN, power-on by keyboard or mouse, USB charging and RGB while off stop working."),
                new BiosSetting(
                    "USB4 / 40 Gbps USB-C",
                    "Leave on",
                    "On some AMD 800-series boards the USB4 ports share lanes with an M.2 slot; turning USB4 off gives that slot its full speed. " +
                    "Only worth it if you never use those USB-C ports. No FPS gain.",
                    Where(brand,
                        "Advanced › AMD PBS › USB4 configuration (ASM4242 Controller) › USB4 Support.",
                        "Look for the USB4 / M2_2 lane switch under Settings › Advanced (your manual names the shared slot).",
                        "Settings › IO Ports › Discrete USB4 Features and USB4/M2B_CPU Switch.",
                        "Some boards have no switch; check your manual's M.2 lane-sharing table."),
                    laptop
                        ? "Leave it on: laptops use USB4 for charging, docks and displays."
                        : "With it off, docks, fast external drives and display out through those ports stop working."),
            ])
            .Concat(cpu != CpuVendor.Intel
                ? [new BiosSetting(
                    "ACP Power Gating / ACP Clock Gating (AMD)",
                    "Leave on Auto",
                    "ACP is AMD's audio co-processor, mostly used for laptop microphones. Desktop sound doesn't go through it, " +
                    "and no gain from changing it has been shown.",
                    "Usually hidden. If shown: AMD CBS › NBIO Common Options.",
                    laptop ? "On laptops it can run the built-in microphone: don't change it." : null)]
                : [])
            .Concat(
            [
                new BiosSetting(
                    "Hibernation",
                    "Not a BIOS setting",
                    "Most boards have no hibernation setting: Windows controls it. Use \"Hibernation off\" on General › Power " +
                    "if you don't use hibernation or Fast Startup.",
                    "Windows: General › Power in Combo's Tweaks, or powercfg /hibernate off.",
                    null),
            ])
            // Precision Boost Overdrive is a desktop Ryzen option.
            .Concat(cpu != CpuVendor.Intel && !laptop
                ? [new BiosSetting(
                    "Precision Boost Overdrive (AMD)",
                    "Leave on Auto",
                    "PBO raises the processor's power limits so it boosts longer; Curve Optimizer lowers voltages. " +
                    "Small gains in most games, and AMD says PBO voids the processor's warranty. ECO Mode does the opposite: cooler and quieter.",
                    Where(brand,
                        "Ai Tweaker › Precision Boost Overdrive, or Advanced › AMD Overclocking › Precision Boost Overdrive.",
                        "Settings › Advanced › AMD Overclocking › Precision Boost Overdrive (Curve Optimizer is inside).",
                        "Tweaker › Precision Boost Overdrive (PBO) Enhancement and ECO Mode.",
                        "Advanced › AMD Overclocking › Precision Boost Overdrive."),
                    "High risk: too much Curve Optimizer causes crashes, often at idle. Only change it if you know how to test stability.")]
                : [])
            .Concat(
            [
                new BiosSetting(
                    "Processor voltages and manual overclocking",
                    "Leave alone",
                    "Gains are small and getting them wrong can make the PC unstable or shorten the processor's life. " +
                    "Combo's Tweaks doesn't recommend manual overclocks.",
                    "Ai Tweaker / OC / Tweaker menus.", null),
            ]).ToArray());

    /// <summary>Chooses brand-specific menu text when known; otherwise a generic hint.</summary>
    private static string Where(BoardBrand brand, string asus, string msi, string gigabyte, string asrock) =>
        brand switch
        {
            BoardBrand.Asus => asus,
            BoardBrand.Msi => msi,
            BoardBrand.Gigabyte => gigabyte,
            BoardBrand.AsRock => asrock,
            BoardBrand.Dell or BoardBrand.Hp or BoardBrand.Lenovo =>
                "Ready-made PCs rarely show this setting. If yours does, it's usually under Advanced or Performance.",
            _ => Menu(asus) is { } a && Menu(msi) is { } m
                ? Loc.T($"Names vary: on ASUS it's often under {a}, on MSI under {m}.")
                : Menu(asus) is { } a2
                    ? Loc.T($"Names vary: on ASUS it's often under {a2}.")
                    : Menu(msi) is { } m2
                        ? Loc.T($"Names vary: on MSI it's often under {m2}.")
                        : Loc.T("Names vary: look in your board's Advanced menu."),
        };

    /// <summary>The first menu of a path; null when it is empty or longer than three words.</summary>
    private static string? Menu(string where)
    {
        // Takes the text before the first '›' separator, then trims spaces and any trailing
        // periods. With no '›' at all, Split returns the whole string, so head is the full
        // sentence. For example, "Ai Tweaker › Precision Boost Overdrive, or …" gives "Ai
        // Tweaker". The MSI USB4 text gives "Look for the USB4 / M2_2 lane switch under Settings",
        // which the next line then rejects as too long.
        var head = where.Split('›')[0].Trim().TrimEnd('.');
        // Only a non-empty head of at most three space-separated words counts as a menu name, so
        // sentences and empty input give null. An empty path splits to a single empty string,
        // which fails the length check. For the ASPM entry on an unknown brand, the ASUS path
        // gives "Advanced" and the MSI path gives "Settings". Where then produces "Names vary: on
        // ASUS it's often under Advanced, on MSI under Settings." If both return null, Where falls
        // back to pointing at the board's Advanced menu.
        return head is { Length: > 0 } && head.Split(' ').Length <= 3 ? head : null;
    }

    /// <summary>The tip shown when the BIOS is more than <see cref="OldBiosYears"/> years old, naming its date; null otherwise.</summary>
    public static string? UpdateTip(DateOnly? biosDate, DateOnly today) =>
        biosDate is { } d && d.AddYears(OldBiosYears) < today
            ? Loc.T($"Your BIOS is from {d.ToString(Loc.T("MMMM yyyy"), Loc.DateCulture)}. Updates often improve memory stability and security. " +
              $"If you update, get it only from your board maker's support page for your exact model, and follow their steps: " +
              $"a failed update can stop the PC from starting.")
            : null;
}
