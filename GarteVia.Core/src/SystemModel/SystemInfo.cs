using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.SystemModel;

public sealed record SystemInfo(
    OsInfo Os,
    CpuInfo Cpu,
    IReadOnlyList<GpuInfo> Gpus,
    MemoryInfo Memory,
    FormFactor FormFactor,
    PowerInfo Power,
    VirtInfo Virt,
    SecurityInfo Security,
    BootInfo Boot,
    SessionInfo Session,
    Architecture Arch,
    int? PrimaryRefreshRateHz,
    HagsInfo? Hags = null,
    NetworkInfo? Network = null)
{
    // Defaulted so callers don't all have to pass it explicitly.
    public IReadOnlyList<MonitorInfo> Monitors { get; init; } = Array.Empty<MonitorInfo>();

    /// <summary>
    /// Any form factor other than Desktop counts here, so new or unknown values lean toward laptop
    /// behaviour.
    /// </summary>
    public bool IsLaptopLike => FormFactor != FormFactor.Desktop;

    /// <returns>A localized reason tweaks can't run at all here, or null when they can. Windows
    /// Server passes only when <paramref name="ignoreServerGate"/> is set.</returns>
    public string? GlobalBlocker(bool ignoreServerGate = false)
    {
        // The checks run in order and the first match is returned, so a Server machine reports
        // only the Server reason even if it is also old.
        if (Os.IsServer && !ignoreServerGate) return Loc.T("Windows Server isn't supported. Combo's Tweaks is for Windows 10 and 11 PCs.");
        if (Os.IsSMode) return Loc.T("Windows in S mode can't run system tweaks.");
        // Builds below 19041 are blocked even when the server gate is ignored.
        if (Os.Build < SystemInfoBuilder.MinimumBuild) return Loc.T("This Windows version is too old. Windows 10 version 2004 (build 19041) or newer is needed.");
        return null;
    }
}
