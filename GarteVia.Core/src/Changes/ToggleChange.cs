namespace GarteVia.Core.Changes;

/// <summary>
/// A single on/off Windows switch.
/// </summary>
/// <remarks>
/// Several tweaks are nothing more than a switch, and <i>how</i> the switch is flipped is all
/// that differs between them.
/// Rather than repeat the read/apply/restore/describe plumbing for each one,
/// <see cref="ToggleHandler{TSpec}"/> writes it once.
/// </remarks>
/// <param name="Enabled">Whether the switch is on once applied.</param>
public abstract record ToggleChange(bool Enabled) : ChangeSpec;
