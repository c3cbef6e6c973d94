namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The Network page's button-style tools: Network Priority and the Adapter Tuner. Each is one
/// tweak whose option carries what the page picked.
/// </summary>
public static class NetworkToolTweaks
{
    /// <summary>
    /// Every tweak in this class reads this one value for its Added property. Static initializers
    /// run in textual order, so it must stay above them.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>One QoS policy per game program, marking its traffic high priority.</summary>
    public static GameQosTweak GameQos { get; } = new()
    {
        Id = TweakId.Parse("net.game-qos-priority"),
        Source = new TweakSource(Confidence.Documented, "No QoS policy.",
            ["https://learn.microsoft.com/en-us/windows-server/networking/technologies/qos/qos-policy-manage"],
            "Windows 10 and 11"),
        Category = TweakCategory.NetworkTools,
        Name = "Network Priority",
        ShortDescription = "Marks your game's network traffic as high priority, so a router with QoS sends it first when the connection is busy.",
        Details = new TweakDetails(
            "One Group Policy QoS policy per game program you pick: HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\QoS\\" +
            GameQosTweak.KeyPrefix + "<program> › DSCP Value = 46 (Expedited Forwarding) for all its outgoing traffic, and " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\QoS › Do not use NLA = 1 so the policy applies on every network.",
            "When someone else is downloading or streaming, a router that honours DSCP sends your game's packets first.",
            "Switch the game off on Network › Network Priority and restart: its policy is removed.",
            [new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            "It only helps if your router uses QoS or SQM and honours DSCP; many home routers ignore it, and it can't lower your ping to the server."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["QoS", "DSCP", "network priority", "router", "SQM", "game traffic"],
        WhatCanHappen = ["Nothing changes unless your router uses QoS.", "Needs a restart."],
        NoChangesReason = "Pick a game first.",
    };

    /// <summary>Receive Side Scaling, buffers and flow control on the active adapter.</summary>
    public static AdapterTunerTweak AdapterTuner { get; } = new()
    {
        Id = TweakId.Parse("net.adapter-tuner"),
        Source = new TweakSource(Confidence.Documented, "Set by the adapter's driver.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-network-devices"],
            "Windows 10 and 11"),
        Category = TweakCategory.NetworkTools,
        Name = "Adapter Tuner",
        ShortDescription = "Sets Receive Side Scaling, the receive and transmit buffers and flow control on the adapter your internet goes through.",
        Details = new TweakDetails(
            "The advanced properties you set on Network › Adapter Tuner (*RSS, *ReceiveBuffers, *TransmitBuffers, *FlowControl) " +
            "of the active network adapter, only to values its driver offers.",
            "Drivers often ship with small buffers or RSS off, which can drop packets when a lot arrives at once.",
            "Switch the tweak off: each property goes back to what it was, and the adapter restarts briefly.",
            [new SideEffect(SideEffectKind.NetworkDrop, "Your internet drops for a few seconds while the adapter restarts.")],
            "Most adapters work fine as they are; this helps when packets are dropped under load, not with ping."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Phase = TweakPhase.NetworkInterrupting,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.CausesNetworkInterruption,
        Added = Added,
        Keywords = ["adapter", "RSS", "receive buffers", "transmit buffers", "flow control", "network"],
        WhatCanHappen = ["Your internet drops for a few seconds while the adapter restarts."],
        NoChangesReason = "No network adapter is connected, or its driver doesn't offer these settings.",
    };
}
