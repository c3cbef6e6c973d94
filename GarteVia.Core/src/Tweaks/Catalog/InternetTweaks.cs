/*
 * Holds the catalog entry for the DNS tweak as one shared, ready-built DnsTweak. Its settings wire
 * the tweak's own code into the engine: DnsTweak.Applies decides whether it is offered, DnsTweak's
 * Describe picks the servers, and a DNS cache flush is requested as a post-action.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>Tweaks for the internet connection.</summary>
public static class InternetTweaks
{
    public const string DnsLabel = "Faster website loading. Game ping stays the same.";

    /// <summary>
    /// The getter-only initializer builds this instance once, so every caller shares the same
    /// object. AppliesWhen points at DnsTweak.Applies, which turns the tweak off on a managed PC,
    /// with no active adapter, or when the network reports a blocker. NoChangesReason is the text
    /// that matches Describe returning no changes when it finds an NRPT rule subkey or a NameServer
    /// policy value. FlushDnsCache is listed so that lookups use the newly set servers.
    /// </summary>
    public static DnsTweak Dns { get; } = new()
    {
        Id = TweakId.Parse("inet.dns"),
        Source = new TweakSource(Confidence.UnverifiedGain, "Automatic (from your router or internet provider).", ["https://learn.microsoft.com/en-us/powershell/module/dnsclient/set-dnsclientserveraddress", "https://developers.cloudflare.com/1.1.1.1/ip-addresses/", "https://docs.quad9.net/services/"], "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        Name = "DNS provider",
        ShortDescription = "Choose the DNS servers your PC uses: websites may start loading a little sooner.",
        WhatCanHappen = new[]
        {
            "The DNS provider you pick can see the names of the websites you visit.",
            "Ad-blocking or parental filters on your router may stop working.",
            "A hotel or airport sign-in page may not appear until you set DNS back to Automatic.",
        },
        Details = new TweakDetails(
            "The DNS servers your network adapter uses to look up website names: Cloudflare, Google or Quad9, or back to Automatic (from your router). IPv6 DNS is set too when your connection uses IPv6.",
            "Some internet providers' DNS servers are slow or unreliable. The DNS speed test on this page shows whether switching would help you.",
            "Switch the tweak off: your previous DNS settings (fixed servers or Automatic) are put back exactly.",
            new SideEffect[]
            {
                new(SideEffectKind.Other,
                    "The DNS provider you choose can see the names of the websites this PC looks up. Cloudflare, Google and Quad9 each publish a privacy policy."),
                new(SideEffectKind.FeaturesStop,
                    "Switching may bypass ad-blocking or parental filters set on your router or by your internet provider, and can break local names on work or school networks."),
                new(SideEffectKind.Other,
                    "On Wi-Fi this applies on every network. If a hotel or airport sign-in page doesn't appear, set DNS back to Automatic here or in Windows Settings."),
            },
            "Faster website loading. Game ping stays the same."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Keywords = new[] { "DNS", "Cloudflare", "Google", "Quad9", "1.1.1.1", "8.8.8.8", "name server" },
        PostActions = new[] { PostAction.FlushDnsCache },
        AppliesWhen = DnsTweak.Applies,
        NoChangesReason = "A company or school DNS policy is set on this PC, so DNS isn't changed here.",
    };
}
