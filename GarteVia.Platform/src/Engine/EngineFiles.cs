using System.Security.Principal;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Platform.Files;
using GarteVia.Platform.Hardware;
using GarteVia.Platform.Network;
using GarteVia.Platform.Power;
using GarteVia.Platform.Registry;
using GarteVia.Platform.Scripting;
using GarteVia.Platform.Storage;

namespace GarteVia.Platform.Engine;

/// <summary>Connects the engine to this PC: the reader and the writer over every kind of setting.</summary>
public static class EngineFiles
{
    public static (MachineReader Reader, MachineWriter Writer) Connect(AppPaths paths)
    {
        // Per-user settings belong to whoever is signed in, also when this process was elevated
        // with another administrator's account.
        using var process = WindowsIdentity.GetCurrent();
        var mismatch = InteractiveUser.Find() is { } user && !string.Equals(user.Sid, process.User?.Value, StringComparison.OrdinalIgnoreCase);

        var powerShell = new PowerShellRunner();
        var time = TimeProvider.System;
        var registry = new RegistryReader(mismatch);
        // The adapter script reads only the driver settings some tweak names.
        var adapters = new NetworkAdapters(powerShell,
            [.. AdapterTweaks.CatalogKeywords.Union(AdapterTunerTweak.TunerKeywords, StringComparer.Ordinal)], time);
        var devices = new DeviceManager(powerShell);
        var boot = new BootElements();
        var dns = new DnsService(registry, powerShell);
        var games = new GameFiles(new KnownFolders(mismatch));
        var nvidia = new NvidiaSettings(paths, time);
        var tasks = new ScheduledTasks();
        var tcp = new TcpSettings();
        var storage = new ReservedStorage(powerShell);
        var firewall = new FirewallRules(powerShell, time);
        var ecc = new NvidiaEcc();

        return (new MachineReader(registry, new PowerReader(), adapters, devices, boot, dns, games, nvidia, new DisplayReader(), tasks, tcp, storage, firewall, ecc),
            new MachineWriter(new RegistryWriter(mismatch), new PowerWriter(), new LiveSettings(), adapters, devices, boot, dns, games, nvidia, tasks, tcp, storage, firewall, ecc));
    }
}
