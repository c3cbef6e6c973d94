using System.Globalization;
using System.Text.Json.Nodes;

using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// A DWORD Driver Profile setting: globally when the target is global,
/// otherwise for the executable listed in that program's NVIDIA profile (those are the
/// settings inside the NVIDIA Control Panel's "Program Settings" tree).
/// </summary>
/// <param name="Value">
/// The DWORD to set, or null to remove the setting so NVIDIA's own default applies.
/// </param>
/// <param name="SettingName">
/// The driver's display string for the setting, shown (translated) where the change is described.
/// </param>
public sealed record NvidiaDrsChange(
    DrsTarget Target,
    uint SettingId,
    uint? Value,
    string SettingName) : ChangeSpec
{
    public const string KindName = "nvidia.drs";
    /// <summary>
    /// Names that start with this prefix mark profiles this tool created, and those are the ones it
    /// may delete again.
    /// </summary>
    public const string CreatedProfilePrefix = "Combo's Tweaks – ";

    public override string Kind => KindName;

    /// <summary>
    /// The key is uppercased so program paths that differ only in case map to the same target. For
    /// example, setting 0x1057EB71 on the global profile becomes "NVIDIA.DRS:GLOBAL/0x1057EB71".
    /// </summary>
    public override string TargetKey =>
        string.Create(CultureInfo.InvariantCulture,
            $"{KindName}:{(Target.IsGlobal ? "GLOBAL" : "PROGRAM/" + Target.Program)}/0x{SettingId:X8}")
        .ToUpperInvariant();

    /// <summary>
    /// The display name of the profile this change creates for a program that doesn't have one.
    /// Distinctly ours, so the record knows it may delete the profile again.
    /// </summary>
    public string CreateProfileName =>
        CreatedProfilePrefix + (Target.OwnProfile ? Target.Program : Target.DisplayName);
}
