/*
 * Declares four network tweaks as static, fully built objects and collects them in All. Each one
 * is an object initializer over a tweak type that fills the same descriptive properties (id,
 * source, category, tab, wording, details, impact, risk, flags, keywords and WhatCanHappen) plus
 * the part that says what it changes: a TcpRssChange list for RSS, one registry DWord for ICMP
 * redirects, and nothing set here for the other two. Two tweaks add an AppliesWhen check over the
 * system snapshot that returns Applicability.No with a localised reason, otherwise
 * Applicability.Yes: background downloads refuses Home editions through CoreTweaks.IsHomeEdition,
 * and network discovery refuses managed PCs. All four carry TweakFlags.ExcludeFromProfiles.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

// Network tweaks documented by Microsoft: global Receive Side Scaling, a limit on background
// update downloads, ignoring ICMP redirects, and turning network discovery off.
public static class NetworkResearchTweaks
{
    /// <summary>
    /// Assigned to the Added property of every tweak below, so all four share one value and
    /// changing it moves them together. Static initializers run in textual order, so this field
    /// must stay above the tweak properties. If it were moved below them, each tweak would read
    /// default(DateOnly) here instead of this value, with no compile error.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    // Receive Side Scaling. Windows' own default is Enabled, so this only matters when something
    // turned it OFF; setting it back restores the shipped state.
    public static FixedChangeTweak RssOn { get; } = new()
    {
        Id = TweakId.Parse("net.rss-on"),
        Source = new TweakSource(Confidence.Documented, "On.",
            [
                "https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-netoffloadglobalsetting",
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/introduction-to-receive-side-scaling",
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-rss"],
            "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Receive Side Scaling on",
        ShortDescription = "Spreads incoming network work across processor cores. It's on by default; this card turns it back on if something turned it off.",
        CardDescription = "Spreads incoming network work across processor cores. It's on by default; this turns it back on if it was turned off.",
        Details = new TweakDetails(
            WhatItChanges: "Windows' global Receive Side Scaling setting → On (netsh int tcp set global rss=enabled). Your adapter's own RSS setting is on Network › Adapter Tuner.",
            Why: "With RSS off, one processor core handles all incoming network traffic, which can slow things down during big downloads.",
            HowToUndo: "Switch the tweak off: the setting goes back to what it was.",
            SideEffects: [new SideEffect(SideEffectKind.None, "None known: this is Windows' default.")],
            HonestyNote: "Usually already on. A single game connection stays on one core either way. Won't lower your ping to game servers."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = ["RSS", "receive side scaling", "network", "cores", "netsh"],
        WhatCanHappen = ["Usually nothing: RSS is on by default."],
        Changes = [new TcpRssChange(Enabled: true)],
    };

    // Delivery Optimization's background bandwidth policy. Microsoft doesn't document it for Home.
    public static BackgroundDownloadLimitTweak BackgroundDownloadsLimited { get; } = new()
    {
        Id = TweakId.Parse("net.background-downloads-limit"),
        Source = new TweakSource(Confidence.UnverifiedGain, "Not set: Windows adjusts background downloads by itself.",
            [
                "https://learn.microsoft.com/en-us/windows/deployment/do/waas-delivery-optimization-reference",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-deliveryoptimization#dopercentagemaxbackgroundbandwidth"],
            "Windows 10 (1803+) and 11 Pro, Enterprise and Education"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        Name = "Limit background downloads",
        ShortDescription = "Stops Windows' automatic update downloads from filling your connection while you play. Downloads you start yourself aren't limited.",
        CardDescription = "Stops Windows' update downloads filling your connection while you play. Downloads you start aren't limited.",
        Details = new TweakDetails(
            WhatItChanges: "Delivery Optimization policy \"Maximum background download bandwidth (percentage)\": HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization › DOPercentageMaxBackgroundBandwidth = the percentage you pick.",
            Why: "When Windows downloads a big update in the background, your connection fills up and game packets queue behind it, which feels like lag spikes.",
            HowToUndo: "Switch the tweak off: the policy value is removed again (or put back if one was set).",
            SideEffects: [
                new SideEffect(SideEffectKind.Other, "Windows and Store updates download more slowly in the background."),
                new SideEffect(SideEffectKind.Other, "Settings › Windows Update may say some settings are managed by your organisation.")],
            HonestyNote: "Keeps Windows' update downloads out of your game's way. Steam, Epic, Battle.net and anything you start yourself aren't affected. Won't lower your ping to game servers."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Delivery Optimization", "background downloads", "bandwidth", "updates", "lag spikes"],
        AppliesWhen = static s => CoreTweaks.IsHomeEdition(s.Os)
            ? Applicability.No(Loc.T("On Windows Home, use Settings › Windows Update › Advanced options › Delivery Optimization › Advanced options: Microsoft doesn't document this policy for Home."))
            : Applicability.Yes,
        WhatCanHappen = ["Windows updates download more slowly in the background.", "Games, Steam and downloads you start yourself aren't limited."],
    };

    /// <summary>
    /// Sets exactly one value through RegistryTweak.DWord: EnableICMPRedirect = 0 under
    /// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters. Restart = RestartKind.Restart, the
    /// Restart side effect, the restart step in HowToUndo and the "Needs a restart" line in
    /// WhatCanHappen all state the same fact, so change them together. Benefit is Security and
    /// Impact is NotForFps, matching the honesty note that ping is unaffected. The Source text
    /// calls the default state allowed because the value is normally not set, and WhatItChanges
    /// limits the effect to IPv4.
    /// </summary>
    public static RegistryTweak IcmpRedirectsOff { get; } = new()
    {
        Id = TweakId.Parse("net.icmp-redirects-off"),
        Source = new TweakSource(Confidence.Documented, "Allowed (the value isn't set).",
            [
                "https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-netipv4protocol",
                "https://learn.microsoft.com/en-us/azure/governance/policy/samples/guest-configuration-baseline-windows",
                "https://research.example/tcpip-registry-keys.txt"],
            "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        Name = "Ignore ICMP redirects",
        ShortDescription = "Another device on your network can't redirect this PC's traffic with ICMP messages. A Microsoft security baseline setting.",
        CardDescription = "Other devices can't redirect this PC's traffic with ICMP messages. A Microsoft security baseline.",
        Details = new TweakDetails(
            WhatItChanges: "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters › EnableICMPRedirect = 0 (Microsoft's security baseline: \"Allow ICMP redirects to override OSPF generated routes\" = Disabled). IPv4 only.",
            Why: "ICMP redirects let a device on the network change where this PC sends traffic. Home networks with one router never need them.",
            HowToUndo: "Switch the tweak off and restart: the value is removed again (or put back).",
            SideEffects: [new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            HonestyNote: "Security hardening only. Won't lower your ping to game servers."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.Security,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["ICMP", "redirects", "routing", "security baseline", "EnableICMPRedirect"],
        WhatCanHappen = ["Nothing you'd notice on a home network.", "Needs a restart."],
        Values = [RegistryTweak.DWord("HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "EnableICMPRedirect", 0)],
    };

    /// <summary>
    /// Sets no Values or Changes here; what it switches off is described only in Details, and the
    /// work is left to NetworkDiscoveryTweak. NoChangesReason holds the text for a PC where the
    /// Network Discovery firewall rules are not found. AppliesWhen refuses managed PCs and puts
    /// Security.ManagedBy into the reason, so the message names the managing organisation. Risk is
    /// Moderate, the only one of the four that is not Safe, which matches its FeaturesStop side
    /// effect: network devices vanish from File Explorer › Network and casting stops finding TVs.
    /// </summary>
    public static NetworkDiscoveryTweak NetworkDiscoveryOff { get; } = new()
    {
        Id = TweakId.Parse("net.network-discovery-off"),
        Source = new TweakSource(Confidence.Documented, "On for Private networks (Windows Firewall's Network Discovery rules enabled).",
            [
                "https://learn.microsoft.com/en-us/troubleshoot/windows-client/networking/set-up-your-small-business-network",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-client/networking/cannot-turn-on-network-discovery",
                "https://learn.microsoft.com/en-us/powershell/module/netsecurity/enable-netfirewallrule",
                "https://tools.example/windows-settings-script"],
            "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        Name = "Network discovery off",
        ShortDescription = "Hides this PC on your home network and stops it looking for other PCs, printers and media devices, like Control Panel's \"Turn off network discovery\".",
        CardDescription = "Hides this PC on your home network and stops it looking for other PCs, printers and media devices.",
        Details = new TweakDetails(
            WhatItChanges: "Windows Firewall › the Network Discovery rules for Private networks → Disabled (only allow rules are switched off, so the firewall never opens), and HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\NcdAutoSetup\\Private › AutoSetup = 0 (\"Set up network connected devices automatically\" off).",
            Why: "Fewer services listening for and answering discovery traffic on your network.",
            HowToUndo: "Switch the tweak off: exactly the rules that were on are turned back on, and automatic device set-up goes back to what it was.",
            SideEffects: [
                new(SideEffectKind.FeaturesStop,
                    "Other PCs, network printers, scanners and media devices no longer appear in File Explorer › Network; \"Cast to device\" stops finding TVs."),
                new(SideEffectKind.Other,
                    "Other PCs can't find this one by name. \\\\IP-address access to shared folders still works.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.Security,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["network discovery", "LLMNR", "SSDP", "UPnP", "WSD", "firewall", "network printers"],
        NoChangesReason = "Windows Firewall's Network Discovery rules weren't found on this PC.",
        // Managed PCs leave network discovery to the organisation.
        AppliesWhen = static s => s.Security.IsManaged
            ? Applicability.No(Loc.T($"This PC is managed by {s.Security.ManagedBy}: network discovery is left to your organisation."))
            : Applicability.Yes,
        WhatCanHappen = ["Other PCs, network printers and media devices stop showing up.", "Casting to a TV and setting up a new network printer may not work until you undo it."],
    };

    /// <summary>
    /// Lists the four tweaks in declaration order. It must stay the last initializer in the class:
    /// static initializers run top to bottom, so if All were moved above the tweak properties it
    /// would capture four nulls. A new tweak added to this class needs both its own property above
    /// and an entry here, or it will be missing from this list.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } =
        [RssOn, BackgroundDownloadsLimited, IcmpRedirectsOff, NetworkDiscoveryOff];
}
