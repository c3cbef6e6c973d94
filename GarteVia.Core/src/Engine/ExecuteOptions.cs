namespace GarteVia.Core.Engine;

/// <summary>How a plan is carried out.</summary>
public sealed record ExecuteOptions(bool RestoreChanged, bool PreviewShown)
{
    public static ExecuteOptions Default { get; } = new(false, false);
}
