using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;

namespace GarteVia.Core.Engine;

/// <summary>Which Windows services the engine may tweak, and which it must
/// never touch. All matching is case-insensitive.</summary>
public static class ServiceRules
{
    /// <summary>Services the app knows how to tweak. An allowlist:
    /// <see cref="ForbiddenTargets.IsForbidden(ChangeSpec)"/> blocks writing
    /// <c>REGISTRY.VALUE:HKLM\SYSTEM\CURRENTCONTROLSET\SERVICES\&lt;name&gt;\START</c>
    /// for any name outside this table.</summary>
    public static IReadOnlyDictionary<string, string> Tweakable { get; } = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["DiagTrack"]              = "Connected User Experiences and Telemetry",
        ["dmwappushservice"]       = "Device Management WAP Push message Routing Service",
        ["WSearch"]                = "Windows Search (indexing)",
        ["SysMain"]                = "SysMain (SuperFetch / prefetch, memory compression)",
        ["bthserv"]                = "Bluetooth Support Service",
        ["BTAGService"]            = "Bluetooth Audio Gateway Service",
        ["BthAvctpSvc"]            = "AVCTP service (Bluetooth media controls)",
        ["XblAuthManager"]         = "Xbox Live Auth Manager",
        ["XblGameSave"]            = "Xbox Live Game Save",
        ["XboxNetApiSvc"]          = "Xbox Live Networking Service",
        ["Spooler"]                = "Print Spooler",
        ["PrintNotify"]            = "Printer Extensions and Notifications",
        ["MapsBroker"]             = "Downloaded Maps Manager",
        ["RetailDemo"]             = "Retail Demo Service",
        ["lfsvc"]                  = "Geolocation Service",
        ["SensorService"]          = "Sensor Service",
        ["SensrSvc"]               = "Sensor Monitoring Service",
        ["SensorDataService"]      = "Sensor Data Service",
        ["OneSyncSvc"]             = "Sync Host (per-user service template)",
        ["WalletService"]          = "Wallet Service",
        ["wisvc"]                  = "Windows Insider Service",
        ["PcaSvc"]                 = "Program Compatibility Assistant Service",
        ["PhoneSvc"]               = "Phone Service",
    };

    /// <summary>Services the engine refuses to tweak under any scan.
    /// Beats <see cref="Tweakable"/>.</summary>
    public static IReadOnlySet<string> Protected { get; } = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "WdNisSvc", "WdNisDrv", "WdFilter", "WdBoot",
        "Sense", "SecurityHealthService", "wscsvc",
        "mpssvc", "BFE", "SgrmBroker", "SamSs", "KeyIso", "VaultSvc", "EFS",
        "CryptSvc", "WinHttpAutoProxySvc",
        "wuauserv", "UsoSvc", "WaaSMedicSvc", "BITS",
        "TrustedInstaller", "msiserver", "DoSvc",
        "RpcSs", "RpcEptMapper", "DcomLaunch",
        "LSM", "EventLog", "EventSystem", "Schedule",
        "Winmgmt", "Power", "ProfSvc",
        "UserManager", "BrokerInfrastructure",
        "CoreMessagingRegistrar", "SystemEventsBroker",
        "TimeBrokerSvc", "StateRepository",
        "gpsvc", "PlugPlay", "DeviceInstall", "DsmSvc",
        "Themes", "FontCache",
        "Audiosrv", "AudioEndpointBuilder", "W32Time",
        "TokenBroker", "camsvc",
        "Dhcp", "Dnscache", "NlaSvc", "nsi", "netprofm", "Netman", "Wcmsvc",
        "WlanSvc", "dot3svc", "iphlpsvc",
        "LanmanWorkstation",
        "mpsdrv", "Tcpip", "AFD", "NetBT",
        "AppXSvc", "ClipSVC", "InstallService", "LicenseManager",
        "wlidsvc", "StorSvc", "AppReadiness",
    };
}

/// <summary>A wildcard-capable target pattern compiled into a case-insensitive
/// regex. <c>*</c> matches anything except a registry-path separator
/// (<c>\</c>); <c>**</c> matches across separators. Literal characters are
/// escaped.</summary>
public sealed class TargetPattern
{
    private readonly System.Text.RegularExpressions.Regex _regex;

    public TargetPattern(string pattern)
    {
        // An empty or blank pattern would compile to "^$" and match only an empty key, so it is
        // rejected here.
        ArgumentException.ThrowIfNullOrWhiteSpace(pattern);
        Pattern = pattern;

        // The pattern is upper-cased before escaping, and the regex also ignores case. Input keys
        // therefore match in any casing without being normalised first.
        var escaped = System.Text.RegularExpressions.Regex.Escape(pattern.ToUpperInvariant());
        // Escape produced e.g. "HKLM\\SOFTWARE\\\*\*"; convert ** and * to regex wildcards.
        var wildcard = escaped
            .Replace(@"\*\*", "\x01", StringComparison.Ordinal)   // placeholder for **
            .Replace(@"\*", @"[^\\]*", StringComparison.Ordinal)  // * = anything except '\'
            .Replace("\x01", ".*", StringComparison.Ordinal);     // ** = anything
        // Anchoring at both ends makes a pattern with no wildcard an exact whole-key match.
        // Without the anchors it could match a longer key that only starts with it.
        _regex = new System.Text.RegularExpressions.Regex(
            "^" + wildcard + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    public string Pattern { get; }

    /// <summary>Compiles <paramref name="spec"/>.TargetKey as a pattern.</summary>
    public static TargetPattern For(ChangeSpec spec) => new(spec.TargetKey);

    /// <summary>
    /// Only the regex decides a match. Pattern is kept for display and is not used for matching.
    /// </summary>
    public bool Matches(string targetKey) => _regex.IsMatch(targetKey);

    public override string ToString() => Pattern;
}

/// <summary>Refuses any ChangeSpec targeting the things this app must never
/// rewrite. A blocked change isn't applied.
///
/// <para>Matching is a <em>wildcard-aware pattern</em> over the full target
/// key — see <see cref="TargetPattern"/> — regardless of capitalisation.
/// The match is intentionally coarse because the cost of a false negative
/// is breaking the user's antivirus / firewall.</para>
/// </summary>
public static class ForbiddenTargets
{
    /// <summary>
    /// Every registry pattern and key begins with this kind prefix, so a non-registry target such
    /// as "BCD.ELEMENT:..." can never match a registry pattern.
    /// </summary>
    private const string Reg = "REGISTRY.VALUE:";
    /// <summary>
    /// The trailing backslash makes the service name start right after the prefix. For example, a
    /// key ending "...\SERVICES\Spooler\START" yields "Spooler".
    /// </summary>
    private const string ServicesPrefix = Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\SERVICES\";

    /// <summary>The Start value of service <paramref name="service"/>.
    /// Colocated with <see cref="ServiceOf"/> so the producer and the
    /// guard's parser can never drift apart on format.</summary>
    public static string ServiceStartTarget(string service) =>
        (ServicesPrefix + service + @"\START").ToUpperInvariant();

    /// <summary>The service name if <paramref name="targetKey"/> is an exact
    /// <c>…\SERVICES\&lt;name&gt;\Start</c> target (no wildcard, no extra
    /// path) — the only shape <see cref="ServiceStartTarget"/> produces.
    /// Anything else returns null.</summary>
    private static string? ServiceOf(string targetKey)
    {
        // Both tests ignore case, so keys built by ServiceStartTarget, which upper-cases them, and
        // mixed-case keys parse the same way.
        if (!targetKey.StartsWith(ServicesPrefix, StringComparison.OrdinalIgnoreCase) ||
            !targetKey.EndsWith(@"\START", StringComparison.OrdinalIgnoreCase))
            return null;
        // The range cuts off the prefix and the "\START" suffix. Both are tested with
        // OrdinalIgnoreCase, so their lengths match any casing of the key. For example,
        // "...\SERVICES\Spooler\Start" gives "Spooler".
        var name = targetKey[ServicesPrefix.Length..^@"\START".Length];
        // An empty name, a nested path or a '*' gives null. A broad key such as
        // ...\SERVICES\*\START can then never qualify as a tweakable or repairable service.
        return name.Length == 0 || name.Contains('\\') || name.Contains('*') ? null : name;
    }

    /// <summary>The canonical name of the repairable service targeted by
    /// <paramref name="targetKey"/>, or null.</summary>
    private static string? RepairableService(string targetKey)
    {
        var name = ServiceOf(targetKey);
        if (name is null)
            return null;
        // The table's own key is returned so the caller can index RepairableServiceDefaults with
        // it. Any non-null result is therefore a key of that table.
        return RepairableServiceDefaults.Keys.FirstOrDefault(
            s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if <paramref name="targetKey"/> is the Start value of a
    /// tweakable, non-protected service.</summary>
    private static bool IsTweakableService(string targetKey)
    {
        var name = ServiceOf(targetKey);
        // Protected is checked as well because Tweakable and Protected are separate tables. A name
        // placed in both stays blocked.
        return name is not null && ServiceRules.Tweakable.ContainsKey(name) && !ServiceRules.Protected.Contains(name);
    }

    /// <summary>
    /// Exceptions are tested before the forbidden patterns, so an exception always wins. A key that
    /// matches no pattern is allowed, which makes this a denylist everywhere except service Start
    /// values. Wildcards in the key are not expanded; the key is matched as literal text.
    /// </summary>
    public static bool IsForbidden(string targetKey) =>
        !OwnTimerHoldStartup.Matches(targetKey) &&
        !OwnAppStartup.Matches(targetKey) &&
        !DriverUpdatesPolicy.Matches(targetKey) &&
        RepairableService(targetKey) is null &&
        !IsTweakableService(targetKey) &&
        All.Any(p => p.Matches(targetKey));

    public static bool IsForbidden(ChangeSpec spec)
    {
        // A firewall rule can only be enabled or disabled. Enabling any rule is refused, and
        // disabling is allowed only for rules whose names start with "NETDIS-". TargetKey is not
        // checked for these changes.
        ArgumentNullException.ThrowIfNull(spec);

        // Only disabling the app's own firewall rules is allowed.
        if (spec is FirewallRuleChange rule)
            return rule.Enabled || !rule.Name.StartsWith(FirewallRuleChange.NetworkDiscoveryPrefix, StringComparison.OrdinalIgnoreCase);

        // The driver-update exclusion policy may only be switched on.
        if (DriverUpdatesPolicy.Matches(spec.TargetKey))
            return !(spec is RegistryValueChange { Desired: RegistryValue.DWord { Value: 1 } });

        // A target that is not the exact Start value of one named service goes to the string
        // check. A wildcard or nested path under SERVICES therefore never reaches the tweakable or
        // repairable rules.
        if (ServiceOf(spec.TargetKey) is null)
            return IsForbidden(spec.TargetKey);

        // A non-DWord desired value, or a change that is not a RegistryValueChange, leaves start
        // null, and then neither rule below lets it through.
        uint? start = spec is RegistryValueChange { Desired: RegistryValue.DWord dword } ? dword.Value : null;

        // Writing a repairable service back to its standard default is allowed.
        var repairable = RepairableService(spec.TargetKey);
        // Only a DWord write can pass this test; any other value type leaves start null, and null
        // never equals a default. A write that matches the default returns early, so a service
        // listed as Protected (Audiosrv, wuauserv, CryptSvc, WlanSvc and others) can still be
        // written back to its standard value.
        if (repairable is not null && start == RepairableServiceDefaults[repairable])
            return false;

        // Tweakable services may only be set to Manual (3) or Disabled (4).
        return !(IsTweakableService(spec.TargetKey) && start is 3 or 4);
    }

    /// <summary>Repairable services → their standard OS Start value.
    /// <see cref="ForbiddenTargets.IsForbidden(ChangeSpec)"/> allows a change
    /// that writes one of these services back to this default.</summary>
    public static IReadOnlyDictionary<string, uint> RepairableServiceDefaults { get; } =
        new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            // 2 = Auto, 3 = Manual, 1 = System driver, 0 = Boot, 4 = Disabled.
            ["Audiosrv"]            = 2,
            ["AudioEndpointBuilder"] = 2,
            ["bthserv"]             = 3, // Bluetooth Support Service (Manual).
            ["BTAGService"]         = 3,
            ["BthAvctpSvc"]         = 3,
            ["Spooler"]             = 2,
            ["PrintNotify"]         = 3,
            ["Fax"]                 = 3,
            ["FrameServer"]         = 3,
            ["XblAuthManager"]      = 3,
            ["XblGameSave"]         = 3,
            ["XboxNetApiSvc"]       = 3,
            ["XboxGipSvc"]          = 3,
            ["wuauserv"]            = 3, // Windows Update (Manual).
            ["BITS"]                = 3,
            ["CryptSvc"]            = 2, // Cryptographic Services (Auto).
            ["WlanSvc"]             = 2,
        };

    /// <summary>This app's own deferred-apply autostart value under the
    /// per-user <c>Run</c> key — a single named exception to the Run rows
    /// in <see cref="All"/>.</summary>
    public static TargetPattern OwnTimerHoldStartup { get; } = new(
        Reg + @"HKCU\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUN\" +
        "GarteVia.TimerHold".ToUpperInvariant());

    /// <summary>This app's own interactive-logon autostart value under the
    /// per-user <c>Run</c> key — scoped to one value name so no other
    /// <c>Run</c> value stays open by accident.</summary>
    public static TargetPattern OwnAppStartup { get; } = new(
        Reg + @"HKCU\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUN\" +
        "GarteVia".ToUpperInvariant());

    /// <summary>Compiled forbidden-target patterns.</summary>
    public static IReadOnlyList<TargetPattern> All { get; } =
    [
        // Use ** as the path-crossing wildcard (matches anything including
        // backslashes); single * is reserved for intra-segment matching.
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWS DEFENDER\**"),
        new(Reg + @"HKLM\SOFTWARE\POLICIES\MICROSOFT\WINDOWS DEFENDER\**"),
        // UAC and the Windows Firewall.
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\POLICIES\SYSTEM\ENABLELUA"),
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\POLICIES\SYSTEM\CONSENTPROMPTBEHAVIORADMIN"),
        new(Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\SERVICES\SHAREDACCESS\PARAMETERS\FIREWALLPOLICY\**"),
        new(Reg + @"HKLM\SOFTWARE\POLICIES\MICROSOFT\WINDOWSFIREWALL\**"),
        // Windows Update policy and pause settings.
        new(Reg + @"HKLM\SOFTWARE\POLICIES\MICROSOFT\WINDOWS\WINDOWSUPDATE\**"),
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWSUPDATE\UX\SETTINGS\FLIGHTSETTINGSMAXPAUSEDAYS"),
        // Defender autologgers.
        new(Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\CONTROL\WMI\AUTOLOGGER\DEFENDER*\**"),
        // Memory-management mitigations and paging files.
        new(Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\CONTROL\SESSION MANAGER\MEMORY MANAGEMENT\FEATURESETTINGSOVERRIDE*"),
        new(Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\CONTROL\SESSION MANAGER\MEMORY MANAGEMENT\PAGINGFILES"),

        // Every service's Start value; tweakable and repairable services are
        // let through by IsForbidden.
        new(Reg + @"HKLM\SYSTEM\CURRENTCONTROLSET\SERVICES\*\START"),

        // BCD (bootloader configuration store) elements.
        new("BCD.ELEMENT:CURRENT/0X260000A2"),
        new("BCD.ELEMENT:CURRENT/0X260000A4"),
        new("BCD.ELEMENT:CURRENT/0X250000A6"),

        // Autoruns. Only the app's own named Run values are exempt.
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUN\*"),
        new(Reg + @"HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUNONCE\*"),
        new(Reg + @"HKCU\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUN\*"),
        new(Reg + @"HKCU\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\RUNONCE\*"),
    ];

    /// <summary>The Windows Update policy that excludes drivers from quality
    /// updates; it may only be set to 1.</summary>
    public static TargetPattern DriverUpdatesPolicy { get; } = new(
        Reg + @"HKLM\SOFTWARE\POLICIES\MICROSOFT\WINDOWS\WINDOWSUPDATE\EXCLUDEWUDRIVERSINQUALITYUPDATE");
}
