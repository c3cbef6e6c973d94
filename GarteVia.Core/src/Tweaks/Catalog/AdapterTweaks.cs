/*
 * Declares seven network adapter tweaks as static AdapterTweak instances, along with the
 * applicability checks they share. Each tweak names its target with For. It says what to change in
 * one or more of these: Advanced keyword/value triples, AdvancedNamed keyword/display-name
 * triples, PowerFeatures, or power plan settings. It also points AppliesWhen at Ethernet or WiFi.
 * Those two both route through Needs, which checks for an active adapter and then for a primary
 * card of the right kind. All gathers the seven properties in catalog order, and CatalogKeywords
 * is derived from All on each read.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Per-network-adapter tweaks: the Ethernet card and the Wi-Fi card get their own
/// switches. Each one is an <see cref="AdapterTweak"/> that names the driver settings or
/// power features to change on the active adapter of its kind.
/// </summary>
public static class AdapterTweaks
{
    /// <summary>
    /// Shared suffix appended to every HonestyNote text in this catalog. Changing it changes all
    /// seven tweaks.
    /// </summary>
    const string NoPing = "Won't lower your ping to game servers.";
    /// <summary>
    /// NoChangesReason text for the five tweaks that use Advanced keywords or PowerFeatures. The
    /// MIMO and U-APSD tweaks set their own, more specific reason that mentions which drivers have
    /// the setting.
    /// </summary>
    const string NoSuchSetting = "Your network adapter's driver doesn't have this setting.";

    // The date the MIMO and U-APSD tweaks were added.
    static readonly DateOnly MimoAndUapsdAdded = new(2026, 10, 3);

    // Intel's support page on Wi-Fi driver settings, cited by the MIMO and U-APSD tweaks.
    const string IntelWifiSettings = "https://www.intel.com/content/www/us/en/support/articles/000005585/wireless/legacy-intel-wireless-products.html";

    /// <summary>
    /// Matches the Func&lt;SystemInfo, Applicability&gt; shape, so tweaks can assign the method
    /// group directly to AppliesWhen. AdapterPowerSavingOff calls it only after its own Modern
    /// Standby check.
    /// </summary>
    static Applicability Ethernet(SystemInfo s) => Needs(s, AdapterKind.Ethernet);

    /// <summary>
    /// Same shape as Ethernet, but asks Needs for a Wi-Fi card. The four Wi-Fi tweaks assign it
    /// directly to AppliesWhen.
    /// </summary>
    static Applicability WiFi(SystemInfo s) => Needs(s, AdapterKind.WiFi);

    /// <summary>
    /// Gives an applicability result in two stages. The general active-adapter check comes first,
    /// and only if that passes is the primary card of the requested kind looked up.
    /// </summary>
    static Applicability Needs(SystemInfo s, AdapterKind kind)
    {
        // May return null. Code here treats null the same as an applicable result and goes on to
        // the card check.
        var basic = NetworkInterfaceTweak.NeedsActiveAdapter(s);
        // A negative result from the general check is passed through unchanged, so the user sees
        // its reason rather than the Wi-Fi/Ethernet message below.
        if (basic is not null && !basic.IsApplicable) return basic;

        // Any kind other than WiFi is looked up as Ethernet. A kind added later would silently use
        // PrimaryEthernet unless this test is extended.
        var card = kind is AdapterKind.WiFi
            ? s.Network.PrimaryWifi
            : s.Network.PrimaryEthernet;
        // With no primary card of the wanted kind, the message names the other connection type as
        // the one in use. For example, a Wi-Fi tweak on a PC whose PrimaryWifi is null gets the
        // wired-connection text.
        if (card is null)
            return Applicability.No(kind is AdapterKind.WiFi
                ? Loc.T("This tweak is for Wi-Fi; your internet goes through a wired connection.")
                : Loc.T("This tweak is for a wired (Ethernet) connection; your internet goes through Wi-Fi."));
        // Returns the plain Yes even when the general check returned a non-null applicable result,
        // so anything carried by that result is not passed on.
        return Applicability.Yes;
    }

    /// <summary>
    /// The advanced driver-setting keywords of every adapter tweak, without duplicates.
    /// </summary>
    public static IReadOnlyList<string> CatalogKeywords
    {
        // Rebuilt on every read: All creates a new collection each time, and this getter creates a
        // new list from it. Callers that read it often may want to cache the result.
        get
        {
            // The list is wrapped with AsReadOnly below, so callers get a read-only view and
            // cannot add keywords.
            var all = new List<string>();
            // OfType<AdapterTweak> filters by runtime type. All seven properties are created as
            // AdapterTweak, even though they are typed DeclarativeTweak, so every entry passes.
            // Distinct uses ordinal comparison, so matching is exact and case-sensitive: "*EEE"
            // and "EEE" stay as two separate entries.
            all.AddRange(All.OfType<AdapterTweak>().SelectMany(t => t.AdvancedKeywords).Distinct(StringComparer.Ordinal));
            // Returns a read-only wrapper over a list that is not shared with anyone else, so the
            // contents cannot change after the getter returns.
            return all.AsReadOnly();
        }
    }

    /// <summary>Every adapter tweak, in catalog order.</summary>
    public static IReadOnlyList<ITweak> All =>
    [
        AdapterPowerSavingOff,
        EnergyEfficientEthernetOff,
        InterruptModerationOff,
        WifiRoamingLowest,
        WifiPowerSavingOff,
        WifiMimoPowerSaveOff,
        WifiUapsdOff,
    ];

    /// <summary>
    /// Changes adapter power features rather than named driver keywords: PowerFeatures is set to
    /// AdapterPowerFeatures.All and no Advanced list is given. AppliesWhen is a static lambda. On
    /// Modern Standby PCs it returns No before Ethernet is ever called, so the adapter check and
    /// its messages are skipped there. LaptopRisk raises the risk to Moderate on laptops, while
    /// Risk stays Safe elsewhere.
    /// </summary>
    public static DeclarativeTweak AdapterPowerSavingOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.adapter-power-saving-off"),
        Source = new(Confidence.UnverifiedGain, "Enabled (the driver's default).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-ndis-selective-suspend", "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management"], "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        Warnings = TweakWarnings.LaptopBattery,
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts.", "Slightly more power use on laptops."],
        Name = "Ethernet power saving off",
        ShortDescription = "Stops Windows putting your wired network adapter into power-saving states.",
        Details = new(
            WhatItChanges: "On your active Ethernet adapter only: power management \"Selective suspend\" and "
                  + "\"Device sleep on disconnect\" → Disabled. Wake-on-LAN and offloads are not touched.",
            Why: "An adapter waking from a power-saving state can cause a short drop-out or delay.",
            HowToUndo: "Switch the tweak off: each feature goes back to how it was. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.Battery, "Slightly more power use on laptops.")],
            HonestyNote: "Can prevent rare drop-outs or wake-up delays. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.CausesNetworkInterruption,
        Keywords = ["adapter", "power saving", "ethernet", "selective suspend"],
        AppliesWhen = static s => s.Power.IsModernStandby
            ? Applicability.No(Loc.T("On Modern Standby PCs these adapter features control standby, so they're left alone."))
            : Ethernet(s),
        NoChangesReason = NoSuchSetting,
        For = AdapterKind.Ethernet,
        PowerFeatures = AdapterPowerFeatures.All,
    };

    /// <summary>
    /// Lists six candidate keywords, each set to "0", as (keyword, value, label) triples. The
    /// Details text says only those present in the driver are changed, and NoSuchSetting is the
    /// reason shown when none exist. Two pairs of entries share a label ("Energy Efficient
    /// Ethernet" and "Green Ethernet"), so labels alone do not identify a keyword. Source records
    /// the pre-change state as *EEE = 1.
    /// </summary>
    public static DeclarativeTweak EnergyEfficientEthernetOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.energy-efficient-ethernet-off"),
        Source = new(Confidence.UnverifiedGain, "On (*EEE = 1).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management"], "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts.", "Slightly more power use."],
        Name = "Energy Efficient Ethernet off",
        ShortDescription = "Stops your wired adapter slowing the link down to save power between bursts of traffic.",
        Details = new(
            WhatItChanges: "On your active Ethernet adapter only, whichever of these exact driver settings exist: "
                  + "*EEE, EEELinkAdvertisement, EEE, AdvancedEEE, EnableGreenEthernet, GreenEthernet → 0 (off).",
            Why: "Energy-efficient Ethernet puts the link into low-power idle, which can add "
                  + "microseconds of wake-up delay and, with some switches, drop-outs.",
            HowToUndo: "Switch the tweak off: each setting goes back to its previous value. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.MorePower, "Slightly more power use.")],
            HonestyNote: "Mainly fixes drop-outs with some switches and routers. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.CausesNetworkInterruption,
        Keywords = ["EEE", "green ethernet", "energy efficient"],
        AppliesWhen = Ethernet,
        NoChangesReason = NoSuchSetting,
        For = AdapterKind.Ethernet,
        Advanced =
        [
            ("*EEE", "0", "Energy Efficient Ethernet"),
            ("EEELinkAdvertisement", "0", "EEE link advertisement"),
            ("EEE", "0", "Energy Efficient Ethernet"),
            ("AdvancedEEE", "0", "Advanced EEE"),
            ("EnableGreenEthernet", "0", "Green Ethernet"),
            ("GreenEthernet", "0", "Green Ethernet"),
        ],
    };

    /// <summary>
    /// The only tweak here placed on the AdvancedExperimental tab and flagged Experimental. Its
    /// Risk is Moderate everywhere and it sets no LaptopRisk. Impact is NoMeasuredGain even though
    /// Confidence is Documented: the source documents the setting, not a latency gain. Warnings
    /// carries RedoAfterDriverUpdate because the driver keyword can be reset by a driver update.
    /// </summary>
    public static DeclarativeTweak InterruptModerationOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.interrupt-moderation-off"),
        Source = new(Confidence.Documented, "On (*InterruptModeration = 1).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/enumeration-keywords", "https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics"], "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.AdvancedExperimental,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts.", "Higher CPU use during big downloads.", "A network driver update may put it back."],
        Name = "Interrupt Moderation off",
        ShortDescription = "Your wired adapter interrupts the CPU for every packet instead of batching them.",
        Details = new(
            WhatItChanges: "On your active Ethernet adapter only: *InterruptModeration → 0 (Disabled).",
            Why: "Batching packets saves CPU time but can hold a packet back for a few microseconds.",
            HowToUndo: "Switch the tweak off: the previous value comes back. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.MorePower, "Higher CPU use during heavy downloads.")],
            HonestyNote: "Saves microseconds, far less than the 1 ms your ping counter shows. " + NoPing),
        Impact = Impact.NoMeasuredGain, Risk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.CausesNetworkInterruption | TweakFlags.Experimental,
        Keywords = ["interrupt moderation", "ethernet", "latency"],
        AppliesWhen = Ethernet,
        NoChangesReason = NoSuchSetting,
        For = AdapterKind.Ethernet,
        Advanced = [("*InterruptModeration", "0", "Interrupt Moderation")],
    };

    /// <summary>
    /// The two Advanced entries carry different values, "0" for RoamAggressiveness and "80" for
    /// RegROAMSensitiveLevel. The Details text says the one the driver has is used. Because each
    /// triple holds its own value, the two keywords cannot share one target.
    /// </summary>
    public static DeclarativeTweak WifiRoamingLowest { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.wifi-roaming-lowest"),
        Source = new(Confidence.UnverifiedGain, "The driver's default (Medium on Intel).",
            ["https://github.com/microsoft/Windows-driver-samples/blob/main/network/wlan/WDI/HEADER/RegCommon.h", "https://www.intel.com/content/www/us/en/support/articles/000005585.html"], "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts.", "A laptop you carry around may stay on a weaker Wi-Fi signal."],
        Name = "Wi-Fi roaming: lowest",
        ShortDescription = "Stops your Wi-Fi adapter scanning for a \"better\" access point while you play.",
        Details = new(
            WhatItChanges: "On your active Wi-Fi adapter only: Intel RoamAggressiveness → 0 (Lowest), or Realtek "
                  + "RegROAMSensitiveLevel → 80, whichever your driver has.",
            Why: "Roaming scans pause traffic briefly, which shows up as lag spikes.",
            HowToUndo: "Switch the tweak off: the previous value comes back. The adapter restarts briefly.",
            SideEffects: [new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts.")],
            HonestyNote: "Best for a PC that stays in one room; a laptop you carry may hold on to a weaker signal. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.CausesNetworkInterruption,
        Keywords = ["wi-fi", "wifi", "roaming"],
        AppliesWhen = WiFi,
        NoChangesReason = NoSuchSetting,
        For = AdapterKind.WiFi,
        Advanced = [("RoamAggressiveness", "0", "Roaming aggressiveness"), ("RegROAMSensitiveLevel", "80", "Roaming sensitivity")],
    };

    /// <summary>
    /// The only tweak here that combines adapter PowerFeatures with a power plan change. The plan
    /// entry sits in PlanSettingsPluggedIn only, so by the Details text the battery value is left
    /// unchanged. That entry gives two Guid identifiers, the value 0 and the label "Wireless
    /// adapter power saving"; both Guids must stay exactly as written for the setting to be found.
    /// </summary>
    public static DeclarativeTweak WifiPowerSavingOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.wifi-power-saving-off"),
        Source = new(Confidence.UnverifiedGain, "Power saving enabled (the driver's default).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/how-ndis-sets-the-power-policy-for-a-network-adapter", "https://learn.microsoft.com/en-us/powershell/module/netadapter/set-netadapterpowermanagement"], "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        Warnings = TweakWarnings.LaptopBattery,
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts.", "Slightly more power use."],
        Name = "Wi-Fi power saving off",
        ShortDescription = "Keeps your Wi-Fi adapter at full power while plugged in.",
        Details = new(
            WhatItChanges: "On your active Wi-Fi adapter only: power management features → Disabled where supported, and "
                  + "the power plan's \"Wireless adapter power saving mode\" → Maximum performance when plugged "
                  + "in (battery unchanged).",
            Why: "Wi-Fi power saving lets the adapter doze between beacons, which can add delay spikes.",
            HowToUndo: "Switch the tweak off: each setting goes back to how it was. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.Battery, "Slightly more power use when plugged in.")],
            HonestyNote: "Can smooth out Wi-Fi delay spikes. A network cable helps far more. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.CausesNetworkInterruption,
        Keywords = ["wi-fi", "wifi", "power saving"],
        AppliesWhen = WiFi,
        NoChangesReason = NoSuchSetting,
        For = AdapterKind.WiFi,
        PowerFeatures = AdapterPowerFeatures.All,
        PlanSettingsPluggedIn =
        [
            new(new Guid("19cbb8fa-5279-450e-9fac-8a3d5fedd0c1"), new Guid("12bbebe6-58d6-4636-95bb-3217ef867c1a"), 0,
                "Wireless adapter power saving"),
        ],
    };

    /// <summary>
    /// Uses AdvancedNamed: "No SMPS" is a name to be matched against the values the driver lists,
    /// not a raw registry value like the Advanced entries above. ExcludeFromProfiles keeps it out
    /// of profiles, and NoChangesReason is specific to drivers without this setting. Added reads
    /// MimoAndUapsdAdded. That static readonly field is initialized in textual order ahead of these
    /// property initializers, so moving it below them would leave Added at the DateOnly default.
    /// </summary>
    public static DeclarativeTweak WifiMimoPowerSaveOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.wifi-mimo-power-save-off"),
        Source = new(Confidence.Documented, "Auto SMPS (Intel's default).",
            [IntelWifiSettings, "https://forum.mikrotik.com/t/intel-mimo-power-save-mode-issues/175493"],
            "Windows 10 and 11 with an Intel or Killer Wi-Fi adapter"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        Warnings = TweakWarnings.LaptopBattery,
        WhatCanHappen =
        [
            "Your internet drops for a few seconds while the adapter restarts.",
            "All antennas stay ready, using a little more power.",
            "Can fix slow Wi-Fi with some older routers.",
        ],
        Name = "Wi-Fi MIMO power saving off",
        ShortDescription = "Keeps all of your Wi-Fi adapter's antennas listening instead of resting one to save power.",
        Details = new(
            WhatItChanges: "On your active Wi-Fi adapter only: the driver setting MIMO Power Save Mode → No SMPS, "
                  + "using the value your driver lists for it.",
            Why: "With MIMO power save (SMPS) the adapter rests an antenna when traffic is low. "
                  + "Intel says some older access points then give low throughput and recommends No SMPS.",
            HowToUndo: "Switch the tweak off: the previous mode comes back. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.Battery, "Slightly more power use.")],
            HonestyNote: "A fix for slow Wi-Fi with some routers; no latency gain has been measured. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.CausesNetworkInterruption,
        Added = MimoAndUapsdAdded,
        Keywords = ["wi-fi", "wifi", "MIMO", "SMPS", "power save", "Intel", "antenna"],
        AppliesWhen = WiFi,
        NoChangesReason = "Your Wi-Fi adapter's driver doesn't have MIMO Power Save Mode (Intel and Killer drivers do).",
        For = AdapterKind.WiFi,
        AdvancedNamed = [("MIMOPowerSaveMode", "No SMPS", "MIMO power save mode")],
    };

    /// <summary>
    /// Same AdvancedNamed pattern as the MIMO tweak: "Disabled" is matched against the driver's
    /// listed names. Source records Disabled as Intel's default, so on many PCs applying it changes
    /// nothing.
    /// </summary>
    public static DeclarativeTweak WifiUapsdOff { get; } = new AdapterTweak
    {
        Id = TweakId.Parse("net.wifi-uapsd-off"),
        Source = new(Confidence.Documented, "Disabled (Intel's default).",
            [IntelWifiSettings], "Windows 10 and 11 with an Intel or Killer Wi-Fi adapter"),
        Category = TweakCategory.NetworkPing, Tab = TweakTab.NetworkAdapter,
        Warnings = TweakWarnings.LaptopBattery,
        WhatCanHappen =
        [
            "Your internet drops for a few seconds while the adapter restarts.",
            "Already off on most PCs: Intel ships it disabled.",
        ],
        Name = "Wi-Fi U-APSD off",
        ShortDescription = "Turns off U-APSD, a Wi-Fi power saving mode for calls that some routers handle badly.",
        Details = new(
            WhatItChanges: "On your active Wi-Fi adapter only: the driver setting U-APSD support → Disabled, using the "
                  + "value your driver lists for it.",
            Why: "U-APSD lets the adapter sleep between the packets of steady traffic such as "
                  + "voice calls. Intel notes problems with some access points that lower download speed.",
            HowToUndo: "Switch the tweak off: the previous setting comes back. The adapter restarts briefly.",
            SideEffects: [
                new(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts."),
                new(SideEffectKind.Battery, "Slightly more power use during calls.")],
            HonestyNote: "Intel ships it disabled, so most PCs already have this; it matters only if it was "
                  + "turned on. " + NoPing),
        Impact = Impact.Situational, Risk = Risk.Safe, LaptopRisk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.CausesNetworkInterruption,
        Added = MimoAndUapsdAdded,
        Keywords = ["wi-fi", "wifi", "U-APSD", "UAPSD", "WMM power save", "Intel"],
        AppliesWhen = WiFi,
        NoChangesReason = "Your Wi-Fi adapter's driver doesn't have U-APSD support (Intel and Killer drivers do).",
        For = AdapterKind.WiFi,
        AdvancedNamed = [("uAPSDSupport", "Disabled", "U-APSD support")],
    };
}
