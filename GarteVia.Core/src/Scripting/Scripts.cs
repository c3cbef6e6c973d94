/*
 * Holds the fixed PowerShell script bodies that read or change network adapters, DNS, devices,
 * drives, Network Discovery firewall rules, Appx packages and autostart entries. Each one is a
 * PowerShellScript built from a name and a body. Scripts take their inputs from $ctArgs and emit a
 * pscustomobject, or an array of them, as their result. Write scripts that target a single item
 * first look it up by a unique key and throw unless exactly one match exists; several then read
 * the state back, so the result shows what actually took effect. All collects the scripts, and
 * IsReadOnly checks a script's name against ReadOnlyNames. A new script therefore belongs in All,
 * and also in ReadOnlyNames if it only reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarteVia.Core.Scripting;

// Every fixed script the app runs, kept in one list.
public static class Scripts
{
    /// <summary>
    /// Returns the running PowerShell version as a string, together with its edition.
    /// </summary>
    public static PowerShellScript Version { get; } = new("version",
        "[pscustomobject]@{ psVersion = $PSVersionTable.PSVersion.ToString(); edition = $PSVersionTable.PSEdition }");

    /// <summary>
    /// Picks the IPv4 and IPv6 default routes by sorting on RouteMetric and then InterfaceMetric
    /// and taking the first entry. With no route, the index and gateway come back null. The gateway
    /// is taken only from the IPv4 route. Hidden adapters are listed too, each flattened to plain
    /// strings, ints and bools.
    /// </summary>
    public static PowerShellScript NetworkSnapshot { get; } = new("network-snapshot", """
$routes = @(Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Sort-Object RouteMetric, InterfaceMetric)
$v6routes = @(Get-NetRoute -DestinationPrefix '::/0' -ErrorAction SilentlyContinue | Sort-Object RouteMetric, InterfaceMetric)
$adapters = @(Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | ForEach-Object {
    [pscustomobject]@{
        interfaceGuid        = [string]$_.InterfaceGuid
        interfaceIndex       = [int]$_.ifIndex
        name                 = [string]$_.Name
        description          = [string]$_.InterfaceDescription
        status               = [string]$_.Status
        pnpDeviceId          = [string]$_.PnPDeviceID
        ndisPhysicalMedium   = [int]$_.NdisPhysicalMedium
        virtual              = [bool]$_.Virtual
        hardwareInterface    = [bool]$_.HardwareInterface
        hidden               = [bool]$_.Hidden
        linkSpeed            = [string]$_.LinkSpeed
    }
})
[pscustomobject]@{
    defaultRouteInterfaceIndex   = if ($routes.Count -gt 0) { [int]$routes[0].ifIndex } else { $null }
    defaultRouteV6InterfaceIndex = if ($v6routes.Count -gt 0) { [int]$v6routes[0].ifIndex } else { $null }
    defaultGateway               = if ($routes.Count -gt 0) { [string]$routes[0].NextHop } else { $null }
    adapters                     = $adapters
}
""");

    /// <summary>
    /// Finds the adapter whose InterfaceGuid equals $ctArgs.guid. When there is not exactly one
    /// match it returns present = false instead of throwing, unlike the setters. Advanced
    /// properties are filtered to $ctArgs.keywords with case-sensitive -ccontains. A property's
    /// value is the first element of RegistryValue, or null when that is empty. Both power fields
    /// are null when no power-management data is returned.
    /// </summary>
    public static PowerShellScript AdapterRead { get; } = new("adapter-read", """
$a = @(Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | Where-Object { [string]$_.InterfaceGuid -eq $ctArgs.guid })
if ($a.Count -ne 1) { return [pscustomobject]@{ present = $false } }
$a = $a[0]
$advanced = @(Get-NetAdapterAdvancedProperty -Name $a.Name -AllProperties -ErrorAction SilentlyContinue |
    Where-Object { $ctArgs.keywords -ccontains [string]$_.RegistryKeyword } | ForEach-Object {
    [pscustomobject]@{
        keyword = [string]$_.RegistryKeyword
        value   = if ($_.RegistryValue) { [string]@($_.RegistryValue)[0] } else { $null }
        display = [string]$_.DisplayValue
        default = [string]$_.DefaultRegistryValue
        valid   = @($_.ValidRegistryValues | ForEach-Object { [string]$_ })
        names   = @($_.ValidDisplayValues | ForEach-Object { [string]$_ })
    }
})
$pm = Get-NetAdapterPowerManagement -Name $a.Name -ErrorAction SilentlyContinue
[pscustomobject]@{
    present  = $true
    advanced = $advanced
    power    = [pscustomobject]@{
        SelectiveSuspend        = if ($pm) { [string]$pm.SelectiveSuspend } else { $null }
        DeviceSleepOnDisconnect = if ($pm) { [string]$pm.DeviceSleepOnDisconnect } else { $null }
    }
}
""");

    /// <summary>
    /// Requires exactly one adapter and exactly one advanced property whose RegistryKeyword matches
    /// $ctArgs.keyword case-sensitively, and throws otherwise. The value is cast to a string before
    /// it is set. -NoRestart leaves the adapter running; AdapterRestart is the separate script that
    /// restarts it.
    /// </summary>
    public static PowerShellScript AdapterSetAdvanced { get; } = new("adapter-set-advanced", """
$a = @(Get-NetAdapter -IncludeHidden | Where-Object { [string]$_.InterfaceGuid -eq $ctArgs.guid })
if ($a.Count -ne 1) { throw 'Adapter not found' }
$p = @(Get-NetAdapterAdvancedProperty -Name $a[0].Name -AllProperties | Where-Object { [string]$_.RegistryKeyword -ceq $ctArgs.keyword })
if ($p.Count -ne 1) { throw 'Keyword not found' }
$p[0] | Set-NetAdapterAdvancedProperty -RegistryValue ([string]$ctArgs.value) -NoRestart
[pscustomobject]@{ ok = $true }
""");

    /// <summary>
    /// The value is checked against Enabled/Disabled before the feature is dispatched, so a bad
    /// value throws even when the feature is valid. Both -notin and switch compare
    /// case-insensitively. Only the two named features can be set; any other name hits the default
    /// branch and throws.
    /// </summary>
    public static PowerShellScript AdapterSetPower { get; } = new("adapter-set-power", """
$a = @(Get-NetAdapter -IncludeHidden | Where-Object { [string]$_.InterfaceGuid -eq $ctArgs.guid })
if ($a.Count -ne 1) { throw 'Adapter not found' }
if ($ctArgs.value -notin @('Enabled', 'Disabled')) { throw 'Bad value' }
switch ($ctArgs.feature) {
    'SelectiveSuspend'        { Set-NetAdapterPowerManagement -Name $a[0].Name -SelectiveSuspend $ctArgs.value -NoRestart }
    'DeviceSleepOnDisconnect' { Set-NetAdapterPowerManagement -Name $a[0].Name -DeviceSleepOnDisconnect $ctArgs.value -NoRestart }
    default { throw 'Feature not allowed' }
}
[pscustomobject]@{ ok = $true }
""");

    /// <summary>
    /// Restarts the adapter, then polls once a second for up to 45 tries, which is roughly 45
    /// seconds plus cmdlet time. It stops early once the adapter is Up and also has an IPv4 default
    /// route on that alias. connected is false if both conditions never hold together within the
    /// limit.
    /// </summary>
    public static PowerShellScript AdapterRestart { get; } = new("adapter-restart", """
$a = @(Get-NetAdapter -IncludeHidden | Where-Object { [string]$_.InterfaceGuid -eq $ctArgs.guid })
if ($a.Count -ne 1) { throw 'Adapter not found' }
$name = $a[0].Name
Restart-NetAdapter -Name $name -Confirm:$false
$connected = $false
for ($i = 0; $i -lt 45 -and -not $connected; $i++) {
    Start-Sleep -Seconds 1
    $up = (Get-NetAdapter -Name $name -ErrorAction SilentlyContinue).Status -eq 'Up'
    $route = @(Get-NetRoute -InterfaceAlias $name -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue).Count -gt 0
    $connected = $up -and $route
}
[pscustomobject]@{ connected = $connected }
""");

    /// <summary>
    /// Needs exactly one MSPower_DeviceEnable instance with the given InstanceName. The PnP
    /// instance id is derived by stripping a trailing underscore and digits; for example,
    /// 'ABC\DEF_0' becomes 'ABC\DEF'. It then polls 10 times at 500 ms, about 5 seconds, until that
    /// device reports Status OK. started stays false otherwise.
    /// </summary>
    public static PowerShellScript DevicePowerSet { get; } = new("device-power-set", """
$e = @(Get-CimInstance -Namespace root\wmi -ClassName MSPower_DeviceEnable | Where-Object { $_.InstanceName -eq $ctArgs.instanceName })
if ($e.Count -ne 1) { throw 'Device not found' }
Set-CimInstance -InputObject $e[0] -Property @{ Enable = [bool]$ctArgs.enabled }
$id = $ctArgs.instanceName -replace '_\d+$', ''
$ok = $false
for ($i = 0; $i -lt 10 -and -not $ok; $i++) {
    Start-Sleep -Milliseconds 500
    $ok = (Get-PnpDevice -InstanceId $id -ErrorAction SilentlyContinue).Status -eq 'OK'
}
[pscustomobject]@{ started = $ok }
""");

    /// <summary>
    /// The family must be exactly IPv4 or IPv6, since -cnotin is case-sensitive. A null servers
    /// value resets the interface to automatic DNS. An empty list is not a reset: it throws 'No
    /// servers'. Each server is parsed as an IP address and must match the family, so '::1' with
    /// IPv4 throws 'Wrong address family'. Addresses are passed on in their normalized string form.
    /// </summary>
    public static PowerShellScript DnsSet { get; } = new("dns-set", """
$a = @(Get-NetAdapter -IncludeHidden | Where-Object { [string]$_.InterfaceGuid -eq $ctArgs.guid })
if ($a.Count -ne 1) { throw 'Adapter not found' }
if ($ctArgs.family -cnotin @('IPv4', 'IPv6')) { throw 'Bad family' }
$i = @(Get-DnsClientServerAddress -InterfaceIndex $a[0].ifIndex -AddressFamily $ctArgs.family)
if ($i.Count -ne 1) { throw 'Interface not found' }
if ($null -eq $ctArgs.servers) {
    $i[0] | Set-DnsClientServerAddress -ResetServerAddresses
} else {
    $want = if ($ctArgs.family -eq 'IPv4') { 'InterNetwork' } else { 'InterNetworkV6' }
    $list = @($ctArgs.servers | ForEach-Object {
        $ip = [ipaddress][string]$_
        if ([string]$ip.AddressFamily -ne $want) { throw 'Wrong address family' }
        $ip.IPAddressToString
    })
    if ($list.Count -eq 0) { throw 'No servers' }
    $i[0] | Set-DnsClientServerAddress -ServerAddresses $list
}
[pscustomobject]@{ ok = $true }
""");

    /// <summary>
    /// Clears the client DNS cache and always reports ok when the cmdlet returns.
    /// </summary>
    public static PowerShellScript DnsFlush { get; } = new("dns-flush", """
Clear-DnsClientCache
[pscustomobject]@{ ok = $true }
""");

    /// <summary>
    /// Loads the WinRT NetworkInformation type into PowerShell and reads the cost type of the
    /// current internet connection profile. With no profile it returns 'Unknown'.
    /// </summary>
    public static PowerShellScript ConnectionCost { get; } = new("connection-cost", """
$type = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]
$profile = $type::GetInternetConnectionProfile()
$cost = if ($profile) { [string]$profile.GetConnectionCost().NetworkCostType } else { 'Unknown' }
[pscustomobject]@{ cost = $cost }
""");

    /// <summary>
    /// Returns the current reserved storage state as a string.
    /// </summary>
    public static PowerShellScript ReservedStorageRead { get; } = new("reserved-storage-read", """
$s = Get-WindowsReservedStorageState
[pscustomobject]@{ state = [string]$s.ReservedStorageState }
""");

    // State is one of the enum words, never a user-supplied string.
    public static PowerShellScript ReservedStorageSet { get; } = new("reserved-storage-set", """
$state = if ($ctArgs.enabled) { 'Enabled' } else { 'Disabled' }
Set-WindowsReservedStorageState -State $state | Out-Null
$s = Get-WindowsReservedStorageState
[pscustomobject]@{ state = [string]$s.ReservedStorageState }
""");

    // Present PnP devices whose instance id starts with the given prefix.
    public static PowerShellScript DevicesRead { get; } = new("devices-read", """
$prefix = [string]$ctArgs.prefix
if ($prefix.Length -lt 8) { throw 'Prefix too short' }
@(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.InstanceId.StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase) } | ForEach-Object {
    [pscustomobject]@{
        instanceId   = [string]$_.InstanceId
        friendlyName = [string]$_.FriendlyName
        enabled      = [int]$_.ConfigManagerErrorCode -ne 22
    }
})
""");

    /// <summary>
    /// -ErrorAction Stop makes an unknown instance id throw at lookup. After enabling or disabling,
    /// the device is queried again, so enabled reflects the new state. Any ConfigManagerErrorCode
    /// other than 22 counts as enabled, the same rule DevicesRead uses.
    /// </summary>
    public static PowerShellScript DeviceSetEnabled { get; } = new("device-set-enabled", """
$d = @(Get-PnpDevice -InstanceId ([string]$ctArgs.instanceId) -ErrorAction Stop)
if ($d.Count -ne 1) { throw 'Device not found' }
if ($ctArgs.enabled) { Enable-PnpDevice -InstanceId $d[0].InstanceId -Confirm:$false -ErrorAction Stop }
else { Disable-PnpDevice -InstanceId $d[0].InstanceId -Confirm:$false -ErrorAction Stop }
$now = Get-PnpDevice -InstanceId $d[0].InstanceId
[pscustomobject]@{ enabled = [int]$now.ConfigManagerErrorCode -ne 22 }
""");

    /// <summary>
    /// Maps each physical disk's DeviceId to its MediaType, then looks up each volume's disk Number
    /// as a string in that map. Only fixed NTFS or ReFS volumes that have a drive letter are
    /// listed. If the partition or disk lookup fails, or the number is missing from the map, media
    /// stays 'Unspecified'.
    /// </summary>
    public static PowerShellScript DrivesRead { get; } = new("drives-read", """
$media = @{}
foreach ($p in @(Get-PhysicalDisk -ErrorAction SilentlyContinue)) { $media[[string]$p.DeviceId] = [string]$p.MediaType }
@(Get-Volume -ErrorAction SilentlyContinue | Where-Object { $_.DriveLetter -and $_.DriveType -eq 'Fixed' -and ($_.FileSystem -eq 'NTFS' -or $_.FileSystem -eq 'ReFS') } | ForEach-Object {
    $letter = [string]$_.DriveLetter
    $type = 'Unspecified'
    try {
        $disk = Get-Partition -DriveLetter $letter -ErrorAction Stop | Get-Disk -ErrorAction Stop
        if ($media.ContainsKey([string]$disk.Number)) { $type = $media[[string]$disk.Number] }
    } catch { }
    [pscustomobject]@{
        letter     = $letter
        label      = [string]$_.FileSystemLabel
        fileSystem = [string]$_.FileSystem
        sizeBytes  = [uint64]$_.Size
        media      = $type
        volumeId   = [string]$_.Path
    }
})
""");

    // Network Discovery rules, matched by their group rather than by display name.
    public static PowerShellScript FirewallDiscoveryRead { get; } = new("firewall-discovery-read", """
@(Get-NetFirewallRule -Group '@FirewallAPI.dll,-32752' -PolicyStore PersistentStore -ErrorAction SilentlyContinue | ForEach-Object {
    [pscustomobject]@{
        name        = [string]$_.Name
        displayName = [string]$_.DisplayName
        profile     = [string]$_.Profile
        enabled     = ([string]$_.Enabled -eq 'True')
    }
})
""");

    /// <summary>
    /// Two guards apply before any change. The name must start with NETDIS- (case-insensitive), and
    /// the rule must be the only match in PersistentStore and carry the same group string
    /// FirewallDiscoveryRead filters on. The rule is read back after the set, so enabled is its
    /// actual state.
    /// </summary>
    public static PowerShellScript FirewallRuleSet { get; } = new("firewall-rule-set", """
$name = [string]$ctArgs.name
if (-not $name.StartsWith('NETDIS-', [StringComparison]::OrdinalIgnoreCase)) { throw 'Only Network Discovery rules can be changed' }
$rule = @(Get-NetFirewallRule -Name $name -PolicyStore PersistentStore -ErrorAction Stop)
if ($rule.Count -ne 1 -or [string]$rule[0].Group -ne '@FirewallAPI.dll,-32752') { throw 'Not a Network Discovery rule' }
Set-NetFirewallRule -Name $name -PolicyStore PersistentStore -Enabled $(if ($ctArgs.enabled) { 'True' } else { 'False' }) -ErrorAction Stop
$now = Get-NetFirewallRule -Name $name -PolicyStore PersistentStore
[pscustomobject]@{ enabled = ([string]$now.Enabled -eq 'True') }
""");

    /// <summary>
    /// Lists Main and Bundle packages only. isSystem is true when SignatureKind is System; together
    /// with nonRemovable and isFramework it mirrors the checks AppxRemove enforces.
    /// </summary>
    public static PowerShellScript AppxList { get; } = new("appx-list", """
@(Get-AppxPackage -PackageTypeFilter Main,Bundle -ErrorAction SilentlyContinue | ForEach-Object {
    [pscustomobject]@{
        name            = [string]$_.Name
        fullName        = [string]$_.PackageFullName
        familyName      = [string]$_.PackageFamilyName
        nonRemovable    = [bool]$_.NonRemovable
        isFramework     = [bool]$_.IsFramework
        isSystem        = ([string]$_.SignatureKind -eq 'System')
        installLocation = [string]$_.InstallLocation
    }
})
""");

    /// <summary>
    /// The full name must match exactly one Main or Bundle package. The script refuses any package
    /// that is non-removable, a framework or System-signed, and throws 'Part of Windows'. removed
    /// is checked afterwards against all installed packages with no type filter.
    /// </summary>
    public static PowerShellScript AppxRemove { get; } = new("appx-remove", """
$full = [string]$ctArgs.fullName
$p = @(Get-AppxPackage -PackageTypeFilter Main,Bundle | Where-Object { $_.PackageFullName -eq $full })
if ($p.Count -ne 1) { throw 'Package not found' }
if ($p[0].NonRemovable -or $p[0].IsFramework -or [string]$p[0].SignatureKind -eq 'System') { throw 'Part of Windows' }
Remove-AppxPackage -Package $full -ErrorAction Stop
[pscustomobject]@{ removed = (@(Get-AppxPackage | Where-Object { $_.PackageFullName -eq $full }).Count -eq 0) }
""");

    // Third-party logon and boot tasks; tasks under \Microsoft\ are skipped.
    public static PowerShellScript AutorunTasks { get; } = new("autorun-tasks", """
@(Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object {
    -not $_.TaskPath.StartsWith('\Microsoft\', [StringComparison]::OrdinalIgnoreCase) -and
    @($_.Triggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskLogonTrigger' -or $_.CimClass.CimClassName -eq 'MSFT_TaskBootTrigger' }).Count -gt 0
} | ForEach-Object {
    $exec = @($_.Actions | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskExecAction' }) | Select-Object -First 1
    $exe = if ($exec) { [Environment]::ExpandEnvironmentVariables([string]$exec.Execute).Trim('"') } else { '' }
    $company = ''
    try { if ($exe -and (Test-Path -LiteralPath $exe)) { $company = [string](Get-Item -LiteralPath $exe).VersionInfo.CompanyName } } catch { }
    [pscustomobject]@{
        name      = [string]$_.TaskName
        location  = [string]$_.TaskPath
        command   = if ($exec) { ([string]$exec.Execute + ' ' + [string]$exec.Arguments).Trim() } else { '' }
        publisher = $company
        enabled   = ([string]$_.State -ne 'Disabled')
    }
})
""");

    /// <summary>
    /// Takes the executable from a quoted path, or else from the first token that ends in .exe. The
    /// company stays empty when the file cannot be resolved or read. Services whose company starts
    /// with Microsoft are left out, while an empty company is kept. location carries the service's
    /// short name. enabled is always true because only Auto-start services are queried.
    /// </summary>
    public static PowerShellScript AutorunServices { get; } = new("autorun-services", """
@(Get-CimInstance Win32_Service -Filter "StartMode='Auto'" -ErrorAction SilentlyContinue | ForEach-Object {
    $path = [string]$_.PathName
    $exe = if ($path -match '^"([^"]+)"') { $Matches[1] } elseif ($path -match '^(\S+?\.exe)') { $Matches[1] } else { $null }
    $company = ''
    try { if ($exe -and (Test-Path -LiteralPath $exe)) { $company = [string](Get-Item -LiteralPath $exe).VersionInfo.CompanyName } } catch { }
    if (-not $company.StartsWith('Microsoft', [StringComparison]::OrdinalIgnoreCase)) {
        [pscustomobject]@{
            name      = [string]$_.DisplayName
            location  = [string]$_.Name
            command   = $path
            publisher = $company
            enabled   = $true
        }
    }
})
""");

    // Names of the scripts that only read.
    public static IReadOnlySet<string> ReadOnlyNames { get; } = new HashSet<string>(
        [
            "version", "network-snapshot", "adapter-read", "connection-cost", "reserved-storage-read",
            "devices-read", "drives-read", "firewall-discovery-read", "appx-list", "autorun-tasks", "autorun-services",
        ], System.StringComparer.Ordinal);

    /// <summary>
    /// Holds the 21 scripts. ReadOnlyNames names 11 of them, so the other 10 change system state.
    /// </summary>
    public static IReadOnlyList<PowerShellScript> All { get; } =
    [
        Version, NetworkSnapshot, AdapterRead, AdapterSetAdvanced, AdapterSetPower, AdapterRestart, DevicePowerSet, DnsSet, DnsFlush,
        ConnectionCost, ReservedStorageRead, ReservedStorageSet,
        DevicesRead, DeviceSetEnabled, DrivesRead, FirewallDiscoveryRead, FirewallRuleSet, AppxList, AppxRemove,
        AutorunTasks, AutorunServices,
    ];

    public static bool IsReadOnly(PowerShellScript script)
    {
        // A null script throws ArgumentNullException instead of returning false.
        ArgumentNullException.ThrowIfNull(script);
        // Matches by name with ordinal, case-sensitive comparison. Any script whose name is absent
        // from ReadOnlyNames counts as not read-only, including a newly added script that was
        // never listed there.
        return ReadOnlyNames.Contains(script.Name);
    }
}
