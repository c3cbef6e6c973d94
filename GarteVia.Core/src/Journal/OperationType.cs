namespace GarteVia.Core.Journal;

/// <summary>What a journalled operation did.</summary>
public enum OperationType
{
    Apply,
    Revert,
    Action,
    Transient,
}
