using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GarteVia.Core.Ai;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>The user's app-level choices that are not per-tweak - today, the display theme.</summary>
public sealed record AppSettings
{
    /// <summary>The current terms' version - Terms__FlagVersion on the server, ever since the terms stopped being the EULA itself; the old EulaVersion fallback is gone.</summary>
    public const int CurrentEulaVersion = 9;

    /// <summary>The plain-English diff shown under the heading on the terms-update screen - one line per changed section, worded for someone skim-reading, not the click-wraps themselves.</summary>
    public static string EulaChangeSummary => Loc.T(
        "What's changed: the terms now say plainly what the app does and doesn't do with games (it never touches a game's memory, program files or anti-cheat), add a 14-day money-back guarantee on top of your rights under the Australian Consumer Law, and ask anyone under 18 to check with a parent or guardian before buying (sections 3, 6 and 9).");

    /// <summary>The terms version the user has agreed to - 0 until first accepted. A recorded value below <see cref="CurrentEulaVersion"/> is "agreement lapsed" (see <see cref="EulaAccepted"/>).</summary>
    public int AcceptedEulaVersion { get; init; }

    /// <summary>When the user last accepted the terms.</summary>
    public DateTimeOffset? AcceptedAtUtc { get; init; }

    /// <summary>App version the user last accepted under.</summary>
    public string? AcceptedAppVersion { get; init; }

    /// <summary>The theme the user last picked (Settings > Appearance). Applied again on the next launch.</summary>
    public AppTheme Theme { get; init; } = AppTheme.System;

    /// <summary>Whether the user chose to view Unsupported (Windows 10/11 widgets, Edge) tweaks. Off by default - entry, not the buy.</summary>
    public bool ShowUnsupported { get; init; }

    /// <summary>The last time any cleaner ran, by hand or on the weekly schedule; null = never.</summary>
    public DateTimeOffset? CleanerLastRunUtc { get; init; }

    /// <summary>Whether the user opted in to Extreme tweaks (system-design alterations). Off by default - entry, not the buy.</summary>
    public bool ShowExtremeTweaks { get; init; }

    /// <summary>Whether the user opted in to Experimental tweaks - High-risk techniques with no long-term track record, shown with a warning card when enabled. Off by default - entry, not the buy.</summary>
    public bool ShowExperimentalTweaks { get; init; }

    /// <summary>User-entered ping test targets, in addition to the last-hop gateway the monitor always adds. Empty => the default set (game servers + Cloudflare resolvers) is used instead.</summary>
    public IReadOnlyList<string> CustomPingHosts { get; init; } = [];

    /// <summary>When an app-made restore point was last laid down (any path); null = never. Per-device, like the rest of AppSettings. Drives the dashboard's backup status.</summary>
    public DateTimeOffset? RestorePointCreatedUtc { get; init; }

    /// <summary>When apps were last removed; null = never. Per-device, like the rest of AppSettings.</summary>
    public DateTimeOffset? AppsRemovedUtc { get; init; }

    /// <summary>When the Smart Scan was last run; null = never. Per-device, since the scan reads this machine; shown on the Smart Scan page and the dashboard.</summary>
    public DateTimeOffset? SmartScanUtc { get; init; }

    /// <summary>BCP-47 tag the UI is shown in (Settings > Appearance). "" = follow the Windows display language; any other value is an id in Loc.Locales - see that class for what exists. Read once at startup, like Theme.</summary>
    public string Language { get; init; } = "";

    /// <summary>Auto-detected on a low-spec machine (under 12 GB RAM) and turns off the decorative depth motion, ahead of animation reduction. Re-detected each launch; persisted so Settings shows it.</summary>
    public bool LowEndMode { get; init; }

    /// <summary>How the app's own motion is shown: like Windows, on or off. Set by the Animations choice in Settings. Persisted per device and applied before the first frame, so the choice holds from the first paint.</summary>
    public AppAnimations Animations { get; init; } = AppAnimations.LikeWindows;

    /// <summary>The Christmas background doodles are off: no falling snowflakes, no hanging stockings - the app stays as it is the rest of the year. Read once at startup, like Theme and LowEndMode - takes effect next launch.</summary>
    public bool ChristmasLookOff { get; init; } = false;

    /// <summary>The Windows build and update revision ("Build.Ubr") seen on the last run, so a Windows update since then can be told apart from a tweak changed back for another reason. Null before that check first runs.</summary>
    public string? LastWindowsBuild { get; init; }

    /// <summary>The changed-back tweaks the banner was last dismissed for, as their sorted ids joined by commas; the banner shows again once the set differs. Null before any dismissal.</summary>
    public string? ChangedBackDismissed { get; init; }

    /// <summary>Automatically re-apply a tweak that a Windows update set back, once per tweak and Windows build. Persisted per-device because the settings it re-applies are themselves per-device. The value's consequence is decided where the value is read (ChangedBackWatcher.ReapplyAutomaticallyAsync), not projected into a second field here.</summary>
    public bool AutoReapply { get; init; } = true;

    /// <summary>The game settings saved from Game Settings, as the option value keyed by tweak id - lets them be saved again after a game sets them back.</summary>
    public IReadOnlyDictionary<string, string> GameSettingsSaved { get; init; } = new Dictionary<string, string>();

    /// <summary>The games-reset banner's tweaks when it was last dismissed, as their sorted ids joined by commas; blank until dismissed.</summary>
    public string GameResetDismissed { get; init; } = "";

    /// <summary>The GPU and installed driver ("gpu@driver") the out-of-date driver notice was last dismissed for; blank until dismissed.</summary>
    public string DriverNoticeDismissed { get; init; } = "";

    /// <summary>Whether the global measurement hotkey is armed - asked-and-answered, so the capture button is a setting, not a command. Off by default: the press is global and silent, and taking the key is not something to do without being asked.</summary>
    public bool MeasureHotkey { get; init; }

    /// <summary>The hotkey chosen behind the Measure a spot capture button: "" until one is - there is no good universal default to reserve system-wide - else as HotkeyBinding.FromText reads it back, normalized, so a name Windows no longer recognizes fails back to "" like nothing was saved rather than throwing on restore.</summary>
    public string MeasureHotkeyKeys { get; init; } = "";

    /// <summary>The on-top crosshair overlay's shape, colour, size and per-game enables - Core's type written as-is rather than re-shaped here.</summary>
    public CrosshairSettings Crosshair { get; init; } = new();

    /// <summary>Whether the background cleaner schedule is on - asked-and-answered, so it's recorded that it was asked. Off by default.</summary>
    public bool AutoClean { get; init; }

    /// <summary>When the scheduled background clean last ran; null = never.</summary>
    public DateTimeOffset? AutoCleanLastUtc { get; init; }

    /// <summary>What auto-reapply has put back.</summary>
    public IReadOnlyList<string> AutoReapplied { get; init; } = Array.Empty<string>();

    /// <summary>Whether the app checks for a newer version once a day, just before a call home it already makes.</summary>
    /// <remarks>On by default - the check is read-only and fails silently, so the default changes nothing about what the app sends. The field's consequence lives where UpdateViewModel asks whether checks are allowed, not a second projection here.</remarks>
    public bool CheckForUpdates { get; init; } = true;

    /// <summary>The NVIDIA driver the app last applied a level-2 ("new NVIDIA Control Panel") identifier flip against - kept so a later driver update can be noticed. Blank = never flipped (or read with no driver detected), which the driver-change check deliberately skips. Compared only when an NVIDIA driver is detected now - a current value of "" never reads as a change.</summary>
    public string GpuDriverAtApply { get; init; } = "";

    /// <summary>The NVIDIA driver whose change the driver-change notice was last dismissed against - a different value than GpuDriverAtApply means a new update has landed since, so the notice shows again.</summary>
    public string GpuDriverDismissed { get; init; } = "";

    /// <summary>The version of the AI assistant's consent screen the user last agreed to - 0 until they have.</summary>
    public int AiConsentVersion { get; init; }

    /// <summary>Whether the user has ticked "also include my PC summary" on the AI assistant's consent screen. On by default. When on, only a fixed low-sensitivity subset is sent (see AppShell.AssistantPcSummary) - never a serial number or similar identifier - and the consent screen states that plainly.</summary>
    public bool AiSendPcSummary { get; init; } = true;

    /// <summary>A devtools admin token, Settings > Developer tab only. Blank is the default and means no grant: the backend recognises no token and its extra rules never open.</summary>
    public string AiDevToken { get; init; } = "";

    /// <summary>A random per-install id, generated the first time the assistant runs - never shown to the user, never a name or hardware detail, just enough to tell one machine's usage from another's on the usage page. Persists across launches and settings syncs on the same machine (part of this file); a fresh install generates a new one.</summary>
    public string AiInstallId { get; init; } = "";

    /// <summary>The free-ai quota last answered to this install, persisted across launches - read back after a restart so the signed-in line reappears at once, rather than on the first reply of the day. The server remains the only thing that gates; this is purely presentation's memory of the last answer it saw.</summary>
    public AiQuota? AiQuota { get; init; }

    /// <summary>Acknowledgements for the running build, keyed "Id=Status". Recording the pair rather than just the id means the flag lifting and the same flag coming back later read as different things: a dismissal never outlives the state it was given in.</summary>
    public IReadOnlyList<string> AiKnownOn { get; init; } = [];

    /// <summary>The navigation menu's groups the user has collapsed, by group key.</summary>
    public IReadOnlyList<string> CollapsedNavGroups { get; init; } = [];

    /// <summary>Whether the recorded terms version is the current one.</summary>
    [JsonIgnore]
    public bool EulaAccepted => AcceptedEulaVersion >= CurrentEulaVersion;
}
