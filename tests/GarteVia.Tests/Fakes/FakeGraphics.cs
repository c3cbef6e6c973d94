using GarteVia.Core.Machine;

namespace GarteVia.Tests.Fakes;

/// <summary>The NVIDIA driver, with values set in its Global profile only, and the monitors plugged in.</summary>
public sealed class FakeGraphics : INvidiaSettingsReader, IDisplayReader
{
    /// <summary>The Global profile's values, by setting id.</summary>
    public Dictionary<uint, uint> Global { get; } = [];

    public List<MonitorInfo> Screens { get; } = [];

    public string? Unavailable => null;

    public DrsReading Read(DrsTarget target, uint settingId) => target.IsGlobal && Global.TryGetValue(settingId, out var value)
        ? new(true, "Base Profile", true, DrsLocation.ThisProfile, value, false, null)
        : new(false, null, false, DrsLocation.Default, null, false, null);

    public IReadOnlyList<DrsUserSetting> UserSettings(uint settingId) => [];

    public IReadOnlyList<MonitorInfo> Monitors() => Screens;
}
