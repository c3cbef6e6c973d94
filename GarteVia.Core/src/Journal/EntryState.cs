namespace GarteVia.Core.Journal;

/// <summary>Where one journalled change stands.</summary>
public enum EntryState
{
    Pending,
    Applied,
    NotApplied,
    Reverting,
    Reverted,
    RevertFailed,
    RolledBack,
    RollbackFailed,
}
