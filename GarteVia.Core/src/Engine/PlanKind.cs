namespace GarteVia.Core.Engine;

/// <summary>Whether a plan applies tweaks or undoes them.</summary>
public enum PlanKind
{
    Apply,
    Revert,
}
