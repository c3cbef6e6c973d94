using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;

namespace GarteVia.Core.Engine;

/// <summary>The engine's own internal targets, shared as single instances so
/// every user of them sees the same <see cref="ChangeSpec"/>.</summary>
public static class EngineTargets
{
    /// <summary>The restore-point creation frequency value, set to 0.</summary>
    public static RegistryValueChange RestorePointThrottle { get; } = new(
        RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore",
            RegistryViewKind.Native64),
        "SystemRestorePointCreationFrequency",
        new RegistryValue.DWord(0));

    /// <summary>Every engine-internal target, as a pattern.</summary>
    public static IReadOnlyList<TargetPattern> All { get; } =
        [TargetPattern.For(RestorePointThrottle)];
}
