namespace GarteVia.Core.Journal;

/// <summary>Where one journalled operation stands.</summary>
public enum OperationState
{
    Pending,
    Completed,
    Failed,
    RolledBack,
    RollbackFailed,
}
