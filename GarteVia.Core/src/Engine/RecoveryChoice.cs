namespace GarteVia.Core.Engine;

/// <summary>What to do with an interrupted earlier run.</summary>
public enum RecoveryChoice
{
    KeepAsIs,
    RestoreOriginal,
}
