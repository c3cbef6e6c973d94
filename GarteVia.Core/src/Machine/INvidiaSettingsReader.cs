using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Machine;

/// <summary>
/// Reads NVIDIA driver profile settings for one program. Never writes.
/// </summary>
public interface INvidiaSettingsReader
{
    /// <summary>Why preview cannot be trusted on this machine, or null if it can.</summary>
    string? Unavailable { get; }
    /// <summary>What the setting stands at for that program, for that graphics processor.</summary>
    DrsReading Read(DrsTarget target, uint settingId);
    /// <summary>Profiles the user has already set, with what they set.</summary>
    IReadOnlyList<DrsUserSetting> UserSettings(uint settingId);
}
