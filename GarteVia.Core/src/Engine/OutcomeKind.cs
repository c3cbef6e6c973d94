namespace GarteVia.Core.Engine;

/// <summary>What happened to one tweak in a run.</summary>
public enum OutcomeKind
{
    Applied,
    AlreadyInState,
    NotSupported,
    Cancelled,
    Skipped,
    RolledBack,
    RollbackFailed,
    Reverted,
    RevertFailed,
    Recovered,
    KeptNewerValue,
    Failed,
    NeedsAttention,
}
