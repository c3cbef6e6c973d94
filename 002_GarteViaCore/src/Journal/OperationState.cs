namespace GarteVia.Core.Journal;

/// <summary>Where one journalled operation stands.</summary>
public enum OperationState
{
    Pending,
    InProgress,
    Completed,
    Failed,
    RolledBack,
    RollbackFailed,
    NeedsAttention,
    Reverted,
}
