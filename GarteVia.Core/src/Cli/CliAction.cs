namespace GarteVia.Core.Cli;

/// <summary>What one run of the program was asked to do.</summary>
public enum CliAction
{
    Gui,
    Help,
    Version,
    Scan,
    Apply,
    RevertAll,
    DryRun,
    Report,
    ListTweaks,
    ListProfiles,
    ExportDiagnostics,
    FpsCap,
    TimerTest,
    TimerHold,
    TimerStatus,
    Status,
    CheckUpdate,
    NoAction,
}
