namespace GarteVia.Core.Engine;

/// <summary>How a whole engine run ended.</summary>
public enum EngineRunStatus
{
    Completed,
    CompletedWithIssues,
    NothingToDo,
    Cancelled,
    Busy,
    SafeMode,
    NotElevated,
    RecoveryPending,
    ServerEdition,
    BackupFailed,
    RiskNotAllowed,
}
