namespace GarteVia.Core.Debloat;

/// <summary>
/// Where a startup entry was found: a registry run key, a logon task, the startup folder or an automatic service.
/// </summary>
public enum AutorunKind
{
    RunKey,

    UserRunKey,

    RunOnceKey,

    LogonTask,

    StartupFolder,

    Service,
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
