/*
 * Runs three network repairs: a DNS cache flush through a PowerShell script, a Winsock reset by
 * starting netsh from the system folder, and a DHCP release and renew for one adapter through
 * iphlpapi. The DHCP path first reads the adapter's registry settings and skips addresses set by
 * hand. It then turns the adapter's TCP/IP device name into an interface index before releasing
 * and renewing. The methods share only the injected PowerShell runner and need no call order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GarteVia.Core.Actions;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Actions;

public sealed class NetworkRepairTools : INetworkRepairTools
{
    private readonly IPowerShellRunner _powerShell;

    // IP_ADAPTER_INDEX_MAP (ipexport.h): the adapter's index and its \DEVICE\TCPIP_{GUID} name.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterIndexMap
    {
        public uint Index;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
    }

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetAdapterIndex(string adapterName, out uint index);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint IpReleaseAddress(ref AdapterIndexMap adapter);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint IpRenewAddress(ref AdapterIndexMap adapter);

    public NetworkRepairTools(IPowerShellRunner powerShell) => _powerShell = powerShell;

    public void FlushDnsCache() => _powerShell.Run(Scripts.DnsFlush, timeout: TimeSpan.FromSeconds(30));

    public bool ResetWinsock()
    {
        // The full path to netsh means the search path never chooses which executable runs.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        startInfo.ArgumentList.Add("winsock");
        startInfo.ArgumentList.Add("reset");

        using var process = Process.Start(startInfo);
        if (process is null) return false;
        // Draining stdout before waiting stops netsh from blocking on a full pipe, which would
        // otherwise run out the 60-second wait.
        process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60_000))
        {
            // On timeout the whole process tree is killed and the reset reports failure.
            process.Kill(entireProcessTree: true);
            return false;
        }
        return process.ExitCode == 0;
    }

    public DhcpOutcome ReleaseAndRenew(Guid adapter)
    {
        // An address typed in by hand has no lease to renew.
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var settings = hklm.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapter:B}"))
        {
            // Any value other than a boxed int 1 (a missing key, a missing value, or 0) is treated
            // as a fixed address.
            if (settings?.GetValue("EnableDHCP") is not 1) return DhcpOutcome.FixedIp;
        }

        // The B format puts braces around the GUID, and the name is upper-cased to match the
        // device-name form.
        var map = new AdapterIndexMap { Name = $@"\DEVICE\TCPIP_{adapter:B}".ToUpperInvariant() };
        if (GetAdapterIndex(map.Name, out map.Index) != 0) return DhcpOutcome.Failed;
        // A release that fails (no lease held) doesn't stop the renewal, which waits for the DHCP
        // server's answer.
        IpReleaseAddress(ref map);
        return IpRenewAddress(ref map) == 0 ? DhcpOutcome.Renewed : DhcpOutcome.Failed;
    }
}
