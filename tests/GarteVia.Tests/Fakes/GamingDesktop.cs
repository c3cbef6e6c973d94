/*
 * One shared set of facts for an elevated gaming desktop with one user. Tests copy it with a
 * with-expression, so each test states only the fact it changes.
 */
using GarteVia.Core.SystemModel;

namespace GarteVia.Tests.Fakes;

/// <summary>What a Windows 11 gaming desktop reports about itself, for tests to vary with <c>with</c>.</summary>
public static class GamingDesktop
{
    /// <summary>
    /// The process user and the interactive user share one SID and one name. Memory is 32 GiB,
    /// written as 32 shifted left by 30.
    /// </summary>
    public static SystemFacts Facts { get; } = new()
    {
        Os = new OsFacts { Build = 26100, Ubr = 1, DisplayVersion = "24H2", EditionId = "Professional" },
        Cpu = new CpuFacts { Manufacturer = "AuthenticAMD", Name = "AMD Ryzen 7 7800X3D", Cores = 8, LogicalProcessors = 16 },
        Session = new SessionFacts
        {
            IsElevated = true, ProcessUserSid = "S-1-5-21-1", ProcessUserName = "player",
            InteractiveUserSid = "S-1-5-21-1", InteractiveUserName = "player",
        },
        Gpus = [new GpuFacts { Name = "NVIDIA GeForce RTX 4070", PnpDeviceId = @"PCI\VEN_10DE&DEV_2786", DriverVersion = "32.0.15.6094" }],
        TotalPhysicalMemoryBytes = 32UL << 30,
        ChassisTypes = [3],
        ActivePowerSchemeName = "High performance",
        PrimaryRefreshRateHz = 144,
    };
}
