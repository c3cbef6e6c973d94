namespace GarteVia.Core.Debloat;

/// <summary>
/// Where a startup entry was found: a registry run key, a logon task or the startup folder.
/// </summary>
public enum AutorunKind
{
    RunKey,

    UserRunKey,

    RunOnceKey,

    LogonTask,

    StartupFolder,
}

/// <summary>
/// One program that starts with Windows, as found on the machine.
/// </summary>
public sealed record OtherAutorun(
    string Name,
    string Command,
    AutorunKind Kind,
    string? Location,
    string? Publisher,
    bool Enabled);
