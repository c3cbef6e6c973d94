/*
 * Declares three network tweaks as static DeclarativeTweak entries, each created once. Two are
 * RegistryTweak objects whose Values list DWORD writes under fixed keys. The third is a
 * NetworkInterfaceTweak whose values are given by name only, and it applies only when
 * NeedsActiveAdapter allows it. Two constants hold wording shared between entries.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Low-ping Internet tweaks.
/// </summary>
public static class NetworkTweaks
{
    /// <summary>
    /// Shared wording about ping; the same sentence is repeated inside the Details texts below.
    /// </summary>
    public const string NoPingChange = "Won't lower your ping to game servers.";

    /// <summary>
    /// Serves as the Nagle entry's ShortDescription and is repeated word for word in its Details.
    /// </summary>
    public const string NagleLabel = "Only affects TCP games. No effect on Fortnite, Valorant, CS2 or other UDP games.";

    /// <summary>
    /// Writes two DWORDs under the same SystemProfile key. unchecked((uint)-1) gives 0xFFFFFFFF,
    /// the value Details names, and unchecked lets the constant -1 convert without a compile error.
    /// SystemResponsiveness gets 10u. Source's text gives the defaults, 10 and 20, for comparison.
    /// The entry is marked Experimental, Moderate risk and NoMeasuredGain, and is placed on the
    /// advanced tab.
    /// </summary>
    public static DeclarativeTweak ThrottlingIndex { get; } = new RegistryTweak
    {
        Id = TweakId.Parse("net.throttling-index"),
        Source = new(
            Confidence.UnverifiedGain,
            "NetworkThrottlingIndex 10, SystemResponsiveness 20.",
            [
                "https://learn.microsoft.com/en-us/windows/win32/procthread/multimedia-class-scheduler-service",
                "https://research.example/pc-setup/network/README.md",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing,
        Tab = TweakTab.AdvancedExperimental,
        WhatCanHappen = ["May slightly raise driver latency on some PCs.", "Needs a restart."],
        Name = "Network throttling off",
        ShortDescription = "Stops Windows limiting network traffic while audio or video plays.",
        Details = new(
            "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile › NetworkThrottlingIndex = 0xFFFFFFFF, SystemResponsiveness = 10.",
            "Windows throttles non-multimedia network traffic while media plays.",
            "Switch the tweak off and restart: the previous values are restored.",
            [
                new(SideEffectKind.Restart, "Takes effect after a restart."),
            ],
            "Only matters when downloading fast while audio or video plays; one measurement found it slightly raised driver latency. Won't lower your ping to game servers."),
        Impact = Impact.NoMeasuredGain,
        Flags = TweakFlags.Experimental,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Keywords = ["throttling", "NetworkThrottlingIndex", "SystemResponsiveness"],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                "NetworkThrottlingIndex", unchecked((uint)-1)),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                "SystemResponsiveness", 10u),
        ],
    };

    /// <summary>
    /// No key path appears here: both values, each 1, are given by name, and Details places them
    /// under the active adapter's interface key. AppliesWhen uses NeedsActiveAdapter for that
    /// reason. DoesntHelpIn = GameTitles.Udp matches the label's note that UDP games are
    /// unaffected.
    /// </summary>
    public static DeclarativeTweak NagleOff { get; } = new NetworkInterfaceTweak
    {
        Id = TweakId.Parse("net.nagle-off"),
        Source = new(
            Confidence.UnverifiedGain,
            "Not set (Windows acknowledges every second packet, or after 200 ms).",
            [
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/registry-entry-control-tcp-acknowledgment-behavior",
                "https://research.example/pc-setup/findings/registrykeys_tcpip.txt",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.NetworkPing,
        Tab = TweakTab.NetworkTweaks,
        WhatCanHappen = ["Slightly more small packets on the network.", "Needs a restart."],
        Name = "Nagle / delayed ACK off",
        ShortDescription = NagleLabel,
        Details = new(
            "On your active adapter only: HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{adapter} › TcpAckFrequency = 1, TCPNoDelay = 1.",
            "Windows can hold back small TCP packets and acknowledgements for a few milliseconds to send fewer, bigger ones. Some older TCP games feel snappier without that.",
            "Switch the tweak off and restart: both values go back to what they were.",
            [
                new(SideEffectKind.Restart, "Takes effect after a restart."),
            ],
            "Only affects TCP games. No effect on Fortnite, Valorant, CS2 or other UDP games. Only TcpAckFrequency is documented by Microsoft. Won't lower your ping to game servers."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Keywords = ["Nagle", "TCPNoDelay", "TcpAckFrequency", "delayed ACK"],
        DoesntHelpIn = GameTitles.Udp,
        AppliesWhen = NetworkInterfaceTweak.NeedsActiveAdapter,
        Values = [("TcpAckFrequency", 1), ("TCPNoDelay", 1)],
    };

    /// <summary>
    /// HKU\S-1-5-20 is the registry hive of the Network Service account, a well-known SID, so the
    /// value is written for that account rather than for the signed-in user. DownloadMode 0 means
    /// HTTP only, as Details states. The entry is rated Safe and sits in the Internet category, but
    /// appears on the network tab.
    /// </summary>
    public static DeclarativeTweak DeliveryOptimizationOff { get; } = new RegistryTweak
    {
        Id = TweakId.Parse("inet.delivery-optimization-off"),
        Source = new(
            Confidence.Documented,
            "Not set: Windows downloads updates from PCs on your local network too.",
            [
                "https://learn.microsoft.com/en-us/windows/deployment/do/waas-delivery-optimization-reference#download-mode",
                "https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#bkmk-updates",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        WhatCanHappen = ["Other PCs on your network can't get updates from this one; updates still download normally.", "Usually won't lower your game ping."],
        Name = "Delivery Optimization off",
        ShortDescription = "Stops your PC sharing Windows updates with other PCs.",
        Details = new(
            "Network Service's Delivery Optimization setting DownloadMode = 0 (HTTP only).",
            "Uploading update pieces to other PCs uses your connection in the background.",
            "Switch the tweak off: the previous value (usually none) is restored.",
            [
                new(SideEffectKind.None, "None known."),
            ],
            "By default Windows shares only with PCs on your local network. Updates still download normally."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Keywords = ["Delivery Optimization", "updates", "peer"],
        Values =
        [
            RegistryTweak.DWord(
                @"HKU\S-1-5-20\Software\Microsoft\Windows\CurrentVersion\DeliveryOptimization\Settings",
                "DownloadMode", 0),
        ],
    };
}
