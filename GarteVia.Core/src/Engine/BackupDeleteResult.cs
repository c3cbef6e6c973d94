namespace GarteVia.Core.Engine;

/// <summary>How deleting a backup ended.</summary>
public enum BackupDeleteResult
{
    Deleted,
    NotFound,
    StillHasChanges,
    Busy,
}
