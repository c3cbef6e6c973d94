namespace GarteVia.Core.Cli;

/// <summary>The command line's exit codes, as the help text lists them.</summary>
public static class Codes
{
    public const int Ok = 0;
    public const int RunFailed = 1;
    public const int BadArguments = 2;
    public const int Blocked = 3;
    public const int NoRestorePoint = 4;
    public const int AlreadyRunning = 6;
    public const int BlockedByPlan = 7;
    public const int UnknownError = 10;
    public const int RebootRequired = 3010;
}
