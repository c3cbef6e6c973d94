/*
 * Builds the catalog of repair tweaks that set Windows settings back to default values. Each
 * public property is a FixTweak: its text fields describe it, Targets names every value it may
 * touch, and its Build delegate turns a TweakContext into the list of ChangeSpec entries to apply.
 * Service repairs go through ServiceDefaults, ServiceTargets and ServiceText. All three look up
 * the same ForbiddenTargets.RepairableServiceDefaults table by service name, so the Start value
 * written, the conflict target and the Details wording agree. Static initializers run top to
 * bottom, so the constants and Added exist before any tweak uses them, and All, declared last,
 * sees every tweak already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// "Fixes" tab tweaks: put a Windows default back where a third-party tool broke it. Normal apply-and-undo:
/// each one stores what was changed, and Undo everything / undo the fix put it back.
/// </summary>
public static class FixTweaks
{
    /// <summary>
    /// This path has no hive prefix. Build and Targets prepend HKLM\ or HKCU\ to it, so one
    /// constant serves both the machine-wide and the per-user consent key.
    /// </summary>
    private const string MicrophoneConsent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    /// <summary>
    /// Same hive-less form as MicrophoneConsent, combined with HKLM\ and HKCU\ by the Camera tweak.
    /// </summary>
    private const string WebcamConsent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";
    /// <summary>
    /// Unlike the consent paths, this one already includes its hive and goes to RegistryPath.Parse
    /// unchanged.
    /// </summary>
    private const string StorePolicy = @"HKLM\SOFTWARE\Policies\Microsoft\WindowsStore";
    /// <summary>
    /// Holds both LetAppsAccessMicrophone and LetAppsAccessCamera, so the audio and camera fixes
    /// each name their own value under this one key.
    /// </summary>
    private const string AppPrivacyPolicy = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";
    /// <summary>
    /// SnippingTool handles the DisableSnippingTool value in both hives, so the same subpath is
    /// kept once per hive.
    /// </summary>
    private const string SnippingPolicyHkcu = @"HKCU\SOFTWARE\Policies\Microsoft\TabletPC";
    private const string SnippingPolicyHklm = @"HKLM\SOFTWARE\Policies\Microsoft\TabletPC";
    /// <summary>
    /// The Added value shared by the tweaks below; FortniteNvidiaDefaults sets its own instead.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>Changes only the Start values of services that exist on this PC.</summary>
    private static IEnumerable<ChangeSpec> ServiceDefaults(TweakContext context, params string[] services)
    {
        // This method is an iterator, so nothing here runs until the caller enumerates the result.
        // The registry checks happen at that moment, and enumerating twice checks twice. Services
        // come out in the order they were passed.
        foreach (var service in services)
        {
            // The service name is appended to the Services key path. The same parsed key is used
            // for the existence check and for the change, so the check and the write always match.
            var key = RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Services\" + service, RegistryViewKind.Native64);
            // A service missing on this PC yields no change, so no Services key is created for it.
            // If none of the given services exist, the result is empty, which Bluetooth, Printing
            // and others pair with a NoChangesReason.
            if (!context.Machine.Registry.KeyExists(key))
            {
                continue;
            }

            // Only the Start value is written: a DWORD looked up in RepairableServiceDefaults by
            // service name. This is the same lookup ServiceText uses for its Automatic/Manual
            // wording.
            yield return new RegistryValueChange(key, "Start",
                new RegistryValue.DWord(ForbiddenTargets.RepairableServiceDefaults[service]));
        }
    }

    /// <summary>One conflict target per service's Start value.</summary>
    private static TargetPattern[] ServiceTargets(params string[] services) =>
        [.. services.Select(service => new TargetPattern(ForbiddenTargets.ServiceStartTarget(service)))];

    /// <summary>"Service1 → Automatic, Service2 → Manual" for Details text.</summary>
    private static string ServiceText(params string[] services) => string.Join(", ",
        services.Select(service => service + " → "
            + (ForbiddenTargets.RepairableServiceDefaults[service] == 2u ? "Automatic" : "Manual")));

    /// <summary>
    /// Builds the shared TweakDetails with a fixed undo text and an effects list that is never
    /// empty. With restart left true and no sideEffect, there is one Restart entry. Wifi passes
    /// true plus text, giving Restart then Other. InternetSpeed passes false plus text, giving only
    /// Other. AutoGameMode passes restart:false and no text, giving the single None entry "None
    /// known.".
    /// </summary>
    private static TweakDetails Details(string changes, string why, bool restart = true, string? sideEffect = null)
    {
        // Every fix built through this helper uses this undo wording. MicrosoftStore, SnippingTool
        // and FortniteNvidiaDefaults construct TweakDetails directly with their own undo text
        // instead.
        string undo = "Press Undo fix on Backups & Fixes › Fixes (or Undo everything): every value goes back to what it was"
            + " before the fix.";
        // A collection expression with three conditional spreads. Each adds one item or an empty
        // array, always in the order Restart, Other, None. The third fires only when the first two
        // both added nothing.
        SideEffect[] effects =
        [
            .. restart ? new[] { new SideEffect(SideEffectKind.Restart, "Restart to finish.") } : Array.Empty<SideEffect>(),
            .. sideEffect is not null ? new[] { new SideEffect(SideEffectKind.Other, sideEffect) } : Array.Empty<SideEffect>(),
            .. !restart && sideEffect is null ? new[] { new SideEffect(SideEffectKind.None, "None known.") } : Array.Empty<SideEffect>(),
        ];

        // The arguments go in the order changes, why, undo, effects. This helper never fills the
        // optional fifth note that MicrosoftStore and SnippingTool pass.
        return new TweakDetails(changes, why, undo, effects);
    }

    /// <summary>
    /// Resets the two audio services, sets microphone consent to Allow, and adds a change with
    /// Desired null for the microphone policy value. Targets list both service Start values, both
    /// consent Value entries and the policy value whether or not their keys exist. Build skips
    /// missing consent and service keys, so Targets can name more than a given run changes.
    /// </summary>
    public static FixTweak AudioMicrophone { get; } = new()
    {
        Id = TweakId.Parse("fix.audio-microphone"),
        Source = new TweakSource(Confidence.CommunityVerified,
            "Audio services Automatic; microphone access allowed.",
            [
                "https://github.com/Chris-Titus-Docs/winutil-docs/blob/main/content/dev/tweaks/Essential-Tweaks/Services.md",
                "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#letappsaccessmicrophone",
            ],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Audio & microphone",
        Symptom = "No sound, or apps can't use the microphone.",
        ShortDescription = "Puts the Windows audio services and microphone access back to Windows' defaults.",
        Details = Details(
            @"Services: " + ServiceText("Audiosrv", "AudioEndpointBuilder") + ". "
            + @"Settings › Privacy › Microphone: access on (HKLM and HKCU ...\ConsentStore\microphone › Value = Allow). "
            + @"Removes a policy that blocks apps from the microphone (HKLM\SOFTWARE\Policies\Microsoft\Windows\AppPrivacy "
            + @"› LetAppsAccessMicrophone), if one is set.",
            "Some tweak tools disable the audio services or block the microphone."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["sound", "audio", "microphone", "mic", "fix"],
        WhatCanHappen = ["Apps can use the microphone again (you can still turn it off per app in Settings).", "Needs a restart."],
        Targets =
        [
            .. ServiceTargets("Audiosrv", "AudioEndpointBuilder"),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(@"HKLM\" + MicrophoneConsent,
                    RegistryViewKind.Native64),
                "Value", Desired: null)),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(@"HKCU\" + MicrophoneConsent,
                    RegistryViewKind.Native64),
                "Value", Desired: null)),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(AppPrivacyPolicy, RegistryViewKind.Native64),
                "LetAppsAccessMicrophone", Desired: null)),
        ],
        Build = context =>
        {
            // A list is used because the result combines an iterator's output, a filtered sequence
            // and one fixed change.
            var changes = new List<ChangeSpec>();
            // AddRange enumerates the ServiceDefaults iterator here, so the service key checks run
            // once, during Build.
            changes.AddRange(ServiceDefaults(context, "Audiosrv", "AudioEndpointBuilder"));
            // Turns "HKLM" and "HKCU" into the two full consent key paths and keeps only the keys
            // that already exist. For each, it sets Value to the string "Allow"; a missing consent
            // key produces no change rather than a new key. The cast to ChangeSpec lets the
            // sequence fit the list's element type.
            changes.AddRange(new[] { "HKLM", "HKCU" }.Select(hive => $@"{hive}\{MicrophoneConsent}")
                .Select(value => RegistryPath.Parse(value, RegistryViewKind.Native64))
                .Where(key => context.Machine.Registry.KeyExists(key))
                .Select(key => (ChangeSpec)new RegistryValueChange(key, "Value", new RegistryValue.Str("Allow"))));
            // The policy value is added with no existence check and with Desired null, which the
            // Details text describes as removing the policy if one is set. It is always the last
            // change.
            changes.Add(new RegistryValueChange(RegistryPath.Parse(AppPrivacyPolicy,
                RegistryViewKind.Native64), "LetAppsAccessMicrophone", Desired: null));
            // Result order is services, HKLM consent, HKCU consent, then policy. With both
            // services and both consent keys present, that is five changes; with none of them
            // present, only the policy entry remains.
            return changes;
        },
    };

    /// <summary>
    /// Resets only the Start values of three services. Build returns the ServiceDefaults iterator
    /// directly, so its existence checks run whenever the caller enumerates it. If none of the
    /// three service keys exist, the result is empty and NoChangesReason supplies the message.
    /// </summary>
    public static FixTweak Bluetooth { get; } = new()
    {
        Id = TweakId.Parse("fix.bluetooth"),
        Source = new TweakSource(Confidence.CommunityVerified,
            "bthserv and BTAGService Manual; BthAvctpSvc Manual (some builds Automatic).",
            ["https://github.com/Chris-Titus-Docs/winutil-docs/blob/main/content/dev/tweaks/Essential-Tweaks/Services.md",
             "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Bluetooth",
        Symptom = "Bluetooth is missing, or headphones and controllers won't connect.",
        ShortDescription = "Puts the Windows Bluetooth services back to their default start type.",
        Details = Details(
            "Services: " + ServiceText("bthserv", "BTAGService", "BthAvctpSvc")
            + " (Manual means Windows starts them when a device needs them).",
            "Some tweak tools disable the Bluetooth services to \"save resources\"."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["bluetooth", "headphones", "controller", "fix"],
        WhatCanHappen = ["Windows can start Bluetooth again when a device needs it.", "Needs a restart."],
        Targets = [.. ServiceTargets("bthserv", "BTAGService", "BthAvctpSvc")],
        Build = context => ServiceDefaults(context, "bthserv", "BTAGService", "BthAvctpSvc"),
        NoChangesReason = "The Bluetooth services aren't on this PC.",
    };

    /// <summary>
    /// Same service-only pattern for Spooler, PrintNotify and Fax. ServiceText prints each one's
    /// default from the shared table, so Details reads Automatic or Manual per service, in the
    /// order the names are passed.
    /// </summary>
    public static FixTweak Printing { get; } = new()
    {
        Id = TweakId.Parse("fix.printing"),
        Source = new TweakSource(Confidence.Documented,
            "Spooler Automatic, PrintNotify Manual, Fax Manual.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://github.com/Chris-Titus-Docs/winutil-docs/blob/main/content/dev/tweaks/Essential-Tweaks/Services.md"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Fax & printing",
        Symptom = "Printers are missing, or nothing prints.",
        ShortDescription = "Puts the print spooler, print notifications and fax services back to their default start type.",
        Details = Details(
            @"Services: " + ServiceText("Spooler", "PrintNotify", "Fax") + ".",
            "Some tweak tools disable printing services. The print spooler must run for any printer,"
            + " including \"Print to PDF\"."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["printer", "print", "spooler", "fax", "PDF", "fix"],
        WhatCanHappen = ["Printing works again, including Microsoft Print to PDF.", "Needs a restart."],
        Targets = [.. ServiceTargets("Spooler", "PrintNotify", "Fax")],
        Build = context => ServiceDefaults(context, "Spooler", "PrintNotify", "Fax"),
        NoChangesReason = "The printing services aren't on this PC.",
    };

    /// <summary>
    /// Build ignores the context and always returns one TcpAutoTuningChange to Normal, the same on
    /// every PC. ToUpperInvariant turns the target into "TCP.AUTOTUNING:GLOBAL", the same
    /// upper-case form as the DNS patterns. Details is given restart false plus a side-effect text,
    /// so its effects hold only the Other entry, which matches Restart = None.
    /// </summary>
    public static FixTweak InternetSpeed { get; } = new()
    {
        Id = TweakId.Parse("fix.internet-speed"),
        Source = new TweakSource(Confidence.Documented, "TCP auto-tuning Normal.",
            ["https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Low internet speed",
        Symptom = "Downloads are much slower than your internet plan.",
        ShortDescription = "Sets TCP receive window auto-tuning back to Windows' default (normal)."
            + " The Fixes tab also undoes Combo's Tweaks' own network tweaks.",
        Details = Details(
            @"TCP receive window auto-tuning → normal (as netsh int tcp set global autotuninglevel=normal). "
            + "On the Fixes tab this also undoes every Network › Tweaks and Network › Adapter Tuner change Combo's Tweaks"
            + " made, each from its own backup.",
            "Auto-tuning set to \"disabled\" (a common old tweak) caps download speed on fast connections.",
            false,
            "Combo's Tweaks' own network tweaks are switched off; you can turn them on again."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.None,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["slow internet", "download speed", "autotuning", "TCP", "fix"],
        WhatCanHappen = ["Downloads can use your full speed again.", "Combo's Tweaks' network tweaks are switched off (you can turn them on again)."],
        Targets = [new TargetPattern("tcp.autotuning:GLOBAL".ToUpperInvariant())],
        Build = _ => [new TcpAutoTuningChange(TcpAutoTuning.Normal)],
    };

    /// <summary>
    /// Sets two HKCU GameBar DWORD values to 1. Targets and Build are built from identical
    /// RegistryTweak.DWord calls, so each target corresponds to one change. Build ignores the
    /// context, and since restart:false is passed with no side effect, the effects list is the
    /// single "None known." entry.
    /// </summary>
    public static FixTweak AutoGameMode { get; } = new()
    {
        Id = TweakId.Parse("fix.auto-game-mode"),
        Source = new TweakSource(Confidence.Documented, "Game Mode on.",
            ["https://support.xbox.com/en-US/help/games-apps/game-setup-and-play/use-game-mode-gaming-on-pc",
             "https://github.com/obsproject/obs-studio/blob/master/frontend/utility/system-info-windows.cpp"],
            "Windows 10 (1703+) and 11"),
        Category = TweakCategory.Fixes,
        Name = "Restore Auto Game Mode",
        Symptom = "Game Mode is off or greyed out in Settings › Gaming.",
        ShortDescription = "Turns Windows' automatic Game Mode back on, as Windows ships it.",
        Details = Details(
            @"HKCU\Software\Microsoft\GameBar › AutoGameModeEnabled = 1 and AllowAutoGameMode = 1.",
            "Game Mode keeps Windows Update and background work from starting while you play. Some tools turn it off.",
            restart: false),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        Restart = RestartKind.None,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["game mode", "gaming", "fix"],
        WhatCanHappen = ["Game Mode is on again; Windows uses it automatically when it detects a game."],
        Targets =
        [
            TargetPattern.For(RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1u)),
            TargetPattern.For(RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode", 1u)),
        ],
        Build = _ =>
        [
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1u),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode", 1u),
        ],
    };

    public static FixTweak DnsAutomatic { get; } = new()
    {
        Id = TweakId.Parse("fix.dns-automatic"),
        Source = new TweakSource(Confidence.Documented, "Automatic (DHCP).",
            ["https://learn.microsoft.com/en-us/powershell/module/dnsclient/set-dnsclientserveraddress"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Reset DNS to automatic",
        Symptom = "Websites don't open, or open slowly, after changing DNS.",
        ShortDescription = "Sets the DNS servers of the adapter your internet goes through back to automatic (from your router)."
            + " Combo's Tweaks' own DNS choice is undone first.",
        Details = Details(
            "DNS servers of your active network adapter → Automatic (DHCP), for IPv4 and, if you use it, IPv6.",
            "A DNS server typed in by hand (by you, a guide or another tool) may be slow or stop working.",
            false,
            "A DNS you chose by hand is replaced by your router's (Undo fix puts it back)."
            + " Combo's Tweaks' own DNS choice is switched off first."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.None,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["DNS", "websites", "fix"],
        WhatCanHappen = ["Your router's DNS is used again; a DNS you chose by hand is replaced (Undo fix puts it back)."],
        Targets =
        [
            new TargetPattern("dns.servers:*/IPV4".ToUpperInvariant()),
            new TargetPattern("dns.servers:*/IPV6".ToUpperInvariant()),
        ],
        AppliesWhen = DnsTweak.Applies,
        Build = context =>
        {
            // Only the active adapter is changed. The null-conditional yields null both when
            // Network itself is null and when it reports no active adapter.
            var adapter = context.System.Network?.Active;
            if (adapter is null)
            {
                // With no active adapter the fix produces an empty change list.
                return [];
            }

            // The null-forgiving operator is sound here: a non-null adapter means Network was
            // non-null on the line above.
            if (!context.System.Network!.HasIPv6Route)
            {
                // Without an IPv6 route only the IPv4 servers are reset, so whatever IPv6 setting
                // exists is left as it is.
                return [new DnsServersChange(adapter.InterfaceGuid, DnsFamily.IPv4, null)];
            }

            // With an IPv6 route, both families are reset on the same adapter, IPv4 first, giving
            // two changes.
            return
            [
                new DnsServersChange(adapter.InterfaceGuid, DnsFamily.IPv4, null),
                new DnsServersChange(adapter.InterfaceGuid, DnsFamily.IPv6, null),
            ];
        },
    };

    /// <summary>
    /// Makes one NvidiaDrsChange with a null value for each entry in
    /// FortnitePotatoGraphicsTweak.PotatoSettings, against FortnitePotatoGraphicsTweak.Target.
    /// Targets take the TargetKey of identically constructed changes, so every target lines up with
    /// a change Build can make. Build returns those changes only when
    /// context.Machine.Nvidia.Unavailable is null, and otherwise an empty list. Details is built
    /// directly, with its own undo text and two side effects but no Restart entry.
    /// </summary>
    public static FixTweak FortniteNvidiaDefaults { get; } = new()
    {
        Id = TweakId.Parse("fix.fortnite-nvidia-defaults"),
        Source = new TweakSource(Confidence.Documented,
            "Nothing set by you: NVIDIA's own values for Fortnite apply.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"],
            "Windows 10 and 11 with an NVIDIA graphics card, for Fortnite"),
        Category = TweakCategory.Fixes,
        Name = "Fortnite NVIDIA defaults",
        Symptom = "Fortnite still looks blurry or flat after changing NVIDIA settings, for example in NVIDIA Profile Inspector.",
        ShortDescription = "Removes the potato graphics settings from Fortnite's NVIDIA profile,"
            + " so NVIDIA's own values apply again.",
        Details = new TweakDetails(
            @"The NVIDIA driver profile for Fortnite (FortniteClient-Win64-Shipping.exe), through the driver's own settings API: "
            + "the values set for Antialiasing - Transparency Supersampling, Texture filtering - Driver Controlled LOD Bias, "
            + "Texture filtering - LOD Bias (DX) and Texture filtering - Quality are removed, so NVIDIA's own values apply again. "
            + "Other settings and other games aren't touched. Before the first change, a copy of all your NVIDIA profiles is saved "
            + @"to Combo's Tweaks' backups folder.",
            "Potato graphics set by hand, for example in NVIDIA Profile Inspector, stays until it's removed."
            + " Combo's Tweaks can only put back what it changed itself, so this removes the rest.",
            "Press Undo the reset on Hardware › Potato graphics, or Undo fix on Backups & Fixes › Fixes"
            + " (or Undo everything): each value goes back to what it was before.",
            [
                new SideEffect(SideEffectKind.Appearance, "Fortnite looks as NVIDIA intends again: sharp textures and normal texture filtering."),
                new SideEffect(SideEffectKind.Other, "Fortnite picks up the change the next time it starts."),
            ]),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.None,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = new DateOnly(2026, 10, 18),
        Keywords = ["Fortnite", "potato graphics", "NVIDIA Profile Inspector", "LOD bias", "blurry textures", "NVIDIA", "reset", "fix"],
        Targets = [.. FortnitePotatoGraphicsTweak.PotatoSettings.Select(setting =>
            new TargetPattern(new NvidiaDrsChange(FortnitePotatoGraphicsTweak.Target, setting.Id, null, setting.Name).TargetKey))],
        NoChangesReason = "The NVIDIA driver's settings API isn't available on this PC.",
        WhatCanHappen = ["Fortnite's textures look normal again the next time it starts (Undo fix puts the old values back)."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        BlockedWhen = FortnitePotatoGraphicsTweak.WhyNot,
        Build = context => context.Machine.Nvidia.Unavailable is null
            ? [.. FortnitePotatoGraphicsTweak.PotatoSettings.Select(setting =>
                (ChangeSpec)new NvidiaDrsChange(FortnitePotatoGraphicsTweak.Target, setting.Id, null, setting.Name))]
            : [],
    };

    /// <summary>
    /// Same shape as AudioMicrophone, applied to the FrameServer service, the webcam consent keys
    /// and the LetAppsAccessCamera policy value. Targets again list all five possible values
    /// regardless of which keys exist.
    /// </summary>
    public static FixTweak Camera { get; } = new()
    {
        Id = TweakId.Parse("fix.camera"),
        Source = new TweakSource(Confidence.Documented,
            "Camera access allowed; Windows Camera Frame Server Manual.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#letappsaccesscamera",
             "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Camera",
        Symptom = "Apps can't use the webcam, or the camera shows as blocked.",
        ShortDescription = "Puts camera access and the Windows Camera Frame Server service back to Windows' defaults.",
        Details = Details(
            @"Services: " + ServiceText("FrameServer") + ". "
            + @"Settings › Privacy › Camera: access on (HKLM and HKCU ...\ConsentStore\webcam › Value = Allow). "
            + @"Removes a policy that blocks apps from the camera (HKLM\SOFTWARE\Policies\Microsoft\Windows\AppPrivacy "
            + @"› LetAppsAccessCamera), if one is set.",
            "Some tweak tools disable the camera service or block camera access."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["camera", "webcam", "privacy", "FrameServer", "fix"],
        WhatCanHappen = ["Apps can use the webcam again (you can still turn it off per app in Settings).", "Needs a restart."],
        Targets =
        [
            .. ServiceTargets("FrameServer"),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(@"HKLM\" + WebcamConsent,
                    RegistryViewKind.Native64),
                "Value", Desired: null)),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(@"HKCU\" + WebcamConsent,
                    RegistryViewKind.Native64),
                "Value", Desired: null)),
            TargetPattern.For(new RegistryValueChange(
                RegistryPath.Parse(AppPrivacyPolicy, RegistryViewKind.Native64),
                "LetAppsAccessCamera", Desired: null)),
        ],
        Build = context =>
        {
            // A list lets the service iterator, the filtered consent changes and the fixed policy
            // change go into one result.
            var changes = new List<ChangeSpec>();
            // Enumerated here, so a missing FrameServer key simply adds nothing.
            changes.AddRange(ServiceDefaults(context, "FrameServer"));
            // Only consent keys that already exist in HKLM or HKCU get Value set to "Allow". HKLM
            // is checked first, so it comes first.
            changes.AddRange(new[] { "HKLM", "HKCU" }.Select(hive => $@"{hive}\{WebcamConsent}")
                .Select(value => RegistryPath.Parse(value, RegistryViewKind.Native64))
                .Where(key => context.Machine.Registry.KeyExists(key))
                .Select(key => (ChangeSpec)new RegistryValueChange(key, "Value", new RegistryValue.Str("Allow"))));
            // Added with no existence check, like the microphone policy value, so every Build
            // result contains at least this one change.
            changes.Add(new RegistryValueChange(RegistryPath.Parse(AppPrivacyPolicy,
                RegistryViewKind.Native64), "LetAppsAccessCamera", Desired: null));
            // Between one and four changes, ending with the policy value.
            return changes;
        },
        NoChangesReason = "The camera service and settings on this PC already look fine.",
    };

    /// <summary>
    /// Resets four services through the shared helpers, so any of them missing on this PC is
    /// skipped. CardDescription gives a shorter text next to ShortDescription.
    /// </summary>
    public static FixTweak XboxServices { get; } = new()
    {
        Id = TweakId.Parse("fix.xbox-services"),
        Source = new TweakSource(Confidence.Documented,
            "All four Xbox services Manual (Windows starts them when a game needs them).",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Xbox app & Game Pass",
        Symptom = "The Xbox app is stuck, Game Pass games won't install, or Xbox sign-in fails in games.",
        ShortDescription = "Puts the Xbox Live services back to their default start type,"
            + " so Windows can start them when a game needs them.",
        CardDescription = "Puts the Xbox Live services back to their default start type.",
        Details = Details(
            @"Services: " + ServiceText("XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc") + ".",
            "Some tweak tools disable the Xbox services, which stops the Xbox app, Game Pass and Xbox sign-in in games"
            + " from working."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Xbox", "Game Pass", "Xbox Live", "sign-in", "fix"],
        WhatCanHappen = ["Windows can start the Xbox services again when a game needs them.", "Needs a restart."],
        Targets = [.. ServiceTargets("XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc")],
        Build = context => ServiceDefaults(context, "XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc"),
        NoChangesReason = "The Xbox services aren't on this PC.",
    };

    /// <summary>
    /// Passes true plus a side-effect text, so Details lists Restart then Other. Only the three
    /// services' Start values are changed; no policy value is touched, which is what the
    /// side-effect text warns about.
    /// </summary>
    public static FixTweak WindowsUpdate { get; } = new()
    {
        Id = TweakId.Parse("fix.windows-update"),
        Source = new TweakSource(Confidence.Documented,
            "Windows Update and BITS Manual, Cryptographic Services Automatic.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Windows Update services",
        Symptom = "Windows Update won't check, download or install, often after a \"debloat\" tool disabled its services.",
        ShortDescription = "Puts the Windows Update, BITS and Cryptographic services back to their default start type.",
        CardDescription = "Puts the Windows Update, BITS and Cryptographic services back to their defaults.",
        Details = Details(
            @"Services: " + ServiceText("wuauserv", "BITS", "CryptSvc") + ".",
            "Some \"update blocker\" tools disable these services, which stops Windows Update from working at all.",
            true,
            "If another tool set a Windows Update policy, Windows may still be blocked; undo that in the tool that set it."
            + " Combo's Tweaks never changes Windows Update policies."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Windows Update", "wuauserv", "BITS", "update", "fix"],
        WhatCanHappen =
        [
            "Windows Update can run again.",
            "A Windows Update policy set by another tool isn't changed.",
            "Needs a restart.",
        ],
        Targets = [.. ServiceTargets("wuauserv", "BITS", "CryptSvc")],
        Build = context => ServiceDefaults(context, "wuauserv", "BITS", "CryptSvc"),
        NoChangesReason = "The Windows Update services aren't on this PC.",
    };

    /// <summary>
    /// A single-service fix. If the WlanSvc key is absent, Build returns nothing and
    /// NoChangesReason explains it.
    /// </summary>
    public static FixTweak Wifi { get; } = new()
    {
        Id = TweakId.Parse("fix.wifi"),
        Source = new TweakSource(Confidence.CommunityVerified,
            "WLAN AutoConfig Automatic on Windows client PCs.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://learn.microsoft.com/en-us/answers/questions/5784306/wlan-must-be-started-manually"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Wi-Fi",
        Symptom = "Wi-Fi is missing or won't connect after a tweak tool disabled the Wi-Fi service.",
        ShortDescription = "Puts the WLAN AutoConfig service (Wi-Fi) back to Automatic, so Wi-Fi starts with Windows.",
        Details = Details(
            @"Service: " + ServiceText("WlanSvc") + " (Wi-Fi needs it running).",
            "Some tweak tools disable WLAN AutoConfig, which makes Wi-Fi disappear.",
            true,
            "If your Wi-Fi was turned off by hardware switch or in Settings, this doesn't turn it back on;"
            + " Network Repair and Winsock reset are on this tab too."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Wi-Fi", "wireless", "WlanSvc", "WLAN AutoConfig", "fix"],
        WhatCanHappen = ["Wi-Fi starts with Windows again.", "Needs a restart."],
        Targets = [.. ServiceTargets("WlanSvc")],
        Build = context => ServiceDefaults(context, "WlanSvc"),
        NoChangesReason = "The Wi-Fi service isn't on this PC (this may be a wired-only PC).",
    };

    /// <summary>
    /// Build always returns both policy changes, with no KeyExists check and Desired null, which
    /// Details describes as removing the values. Restart is not set in this initializer, so it
    /// keeps FixTweak's default. Details is built directly, with its own undo text and a fifth note
    /// argument.
    /// </summary>
    public static FixTweak MicrosoftStore { get; } = new()
    {
        Id = TweakId.Parse("fix.microsoft-store"),
        Source = new TweakSource(Confidence.Documented, "No \"turn off the Store\" policy set.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-windowsstore"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Microsoft Store",
        Symptom = "The Microsoft Store is blocked or says it's turned off by your organisation.",
        ShortDescription = "Removes the policies that turn off the Microsoft Store, if a tweak tool set them.",
        Details = new TweakDetails(
            @"HKLM\SOFTWARE\Policies\Microsoft\WindowsStore › RemoveWindowsStore and DisableStoreApps are removed (the"
            + " \"Turn off the Store application\" policies). Nothing else is touched.",
            "Some debloat tools set a policy that disables the Microsoft Store, which then can't be turned back on from Settings.",
            "Press Undo fix on Backups & Fixes › Fixes: the values are put back exactly as they were.",
            [new SideEffect(SideEffectKind.Other, "If the Store is still blocked, use Windows' own Repair/Reset for it in Settings › Apps.")],
            "This only removes a policy. If the Store won't open for another reason, Windows' Repair/Reset or wsreset helps."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Microsoft Store", "store", "RemoveWindowsStore", "policy", "fix"],
        Targets =
        [
            TargetPattern.For(new RegistryValueChange(RegistryPath.Parse(StorePolicy, RegistryViewKind.Native64),
                "RemoveWindowsStore", Desired: null)),
            TargetPattern.For(new RegistryValueChange(RegistryPath.Parse(StorePolicy, RegistryViewKind.Native64),
                "DisableStoreApps", Desired: null)),
        ],
        NoChangesReason = "No policy is turning off the Microsoft Store on this PC.",
        WhatCanHappen = ["The Microsoft Store is allowed again if a policy had turned it off."],
        Build = _ =>
        [
            new RegistryValueChange(RegistryPath.Parse(StorePolicy, RegistryViewKind.Native64),
                "RemoveWindowsStore", Desired: null),
            new RegistryValueChange(RegistryPath.Parse(StorePolicy, RegistryViewKind.Native64),
                "DisableStoreApps", Desired: null),
        ],
    };

    /// <summary>
    /// Same shape as MicrosoftStore, for DisableSnippingTool under the HKCU and then the HKLM
    /// policy key. Both changes are returned unconditionally, and Targets list the same two values
    /// in the same order.
    /// </summary>
    public static FixTweak SnippingTool { get; } = new()
    {
        Id = TweakId.Parse("fix.snipping-tool"),
        Source = new TweakSource(Confidence.Documented, "No \"Do not allow Snipping Tool to run\" policy set.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-tabletshell"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fixes,
        Name = "Snipping Tool",
        Symptom = "The Snipping Tool or Win+Shift+S won't run.",
        ShortDescription = "Removes the policy that blocks the Snipping Tool, if a tweak tool set it.",
        Details = new TweakDetails(
            @"HKCU and HKLM \SOFTWARE\Policies\Microsoft\TabletPC › DisableSnippingTool are removed (the"
            + " \"Do not allow Snipping Tool to run\" policy).",
            "Some tweak tools set a policy that blocks the Snipping Tool and the Win+Shift+S screenshot shortcut.",
            "Press Undo fix on Backups & Fixes › Fixes: the values are put back exactly as they were.",
            [new SideEffect(SideEffectKind.Other, "If the Snipping Tool still won't start, use Windows' Repair/Reset for it in Settings › Apps.")],
            "This only removes a policy."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Snipping Tool", "screenshot", "Win+Shift+S", "DisableSnippingTool", "fix"],
        Targets =
        [
            TargetPattern.For(new RegistryValueChange(RegistryPath.Parse(SnippingPolicyHkcu, RegistryViewKind.Native64),
                "DisableSnippingTool", Desired: null)),
            TargetPattern.For(new RegistryValueChange(RegistryPath.Parse(SnippingPolicyHklm, RegistryViewKind.Native64),
                "DisableSnippingTool", Desired: null)),
        ],
        NoChangesReason = "No policy is blocking the Snipping Tool on this PC.",
        WhatCanHappen = ["The Snipping Tool is allowed again if a policy had blocked it."],
        Build = _ =>
        [
            new RegistryValueChange(RegistryPath.Parse(SnippingPolicyHkcu, RegistryViewKind.Native64),
                "DisableSnippingTool", Desired: null),
            new RegistryValueChange(RegistryPath.Parse(SnippingPolicyHklm, RegistryViewKind.Native64),
                "DisableSnippingTool", Desired: null),
        ],
    };

    /// <summary>
    /// Lists the thirteen fixes in this order. It must stay below the property declarations: static
    /// initializers run in text order, so placed above them, All would capture null entries. A new
    /// fix shows up here only once it is added to this list.
    /// </summary>
    public static IReadOnlyList<FixTweak> All { get; } =
    [
        AudioMicrophone,
        Bluetooth,
        Printing,
        InternetSpeed,
        AutoGameMode,
        DnsAutomatic,
        FortniteNvidiaDefaults,
        Camera,
        XboxServices,
        WindowsUpdate,
        Wifi,
        MicrosoftStore,
        SnippingTool,
    ];
}
