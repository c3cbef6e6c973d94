namespace GarteVia.Core.Engine;

/// <summary>How much an undo covers.</summary>
public enum RevertScope
{
    Session,
    Tweak,
    TweakList,
    UndoEverything,
}
