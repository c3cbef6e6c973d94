using System.Diagnostics;
using GarteVia.Core.Actions;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Actions;

public sealed class NetworkRepairTools : INetworkRepairTools
{
    private readonly IPowerShellRunner _powerShell;

    public NetworkRepairTools(IPowerShellRunner powerShell) => _powerShell = powerShell;

    public void FlushDnsCache() => _powerShell.Run(Scripts.DnsFlush, timeout: TimeSpan.FromSeconds(30));

    public bool ResetWinsock()
    {
        // Full path to the system netsh.exe, so a copy elsewhere on PATH is not picked up.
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
        // Reading stdout before waiting keeps netsh from blocking on a full pipe buffer.
        process.StandardOutput.ReadToEnd();
        // Sixty seconds; on timeout the whole process tree is killed and the reset counts as
        // failed.
        if (!process.WaitForExit(60_000))
        {
            process.Kill(entireProcessTree: true);
            return false;
        }
        return process.ExitCode == 0;
    }
}
