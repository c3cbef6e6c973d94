namespace GarteVia.Core.Machine;

/// <summary>One NVIDIA driver setting's value in a profile.</summary>
/// <param name="ProfileName">The profile the value is set in.</param>
/// <param name="IsGlobal">True when the setting stands for the whole machine rather than only for the programs the profile names.</param>
/// <param name="Programs">The programs the profile names; empty for a global setting.</param>
/// <param name="Value">The value, in the driver's encoding.</param>
public sealed record DrsUserSetting(string ProfileName, bool IsGlobal, IReadOnlyList<string> Programs, uint Value);
