using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// One cell of the plan-comparison table: a tick (included) or a cross (not included), or
/// <see cref="Text"/> for cells that hold words or numbers. This type carries no colour or layout;
/// drawing it is the GUI's job.
/// </summary>
public sealed record PlanCell(bool Included, string? Text = null)
{
    /// <summary>A plain word(s), like <c>"Unlimited"</c>.</summary>
    public static PlanCell Word(string text) => new(true, text);
    /// <summary>Included in the plan.</summary>
    public static PlanCell Yes { get; } = new(true);
    /// <summary>Not included in the plan.</summary>
    public static PlanCell No { get; } = new(false);
    /// <summary>Whether this cell is plain text rather than a tick or a cross.</summary>
    public bool IsText => Text is not null;
    /// <summary>The cell as plain text: its <see cref="Text"/>, or a tick or a cross.</summary>
    public string Plain => Text ?? (Included ? "✓" : "✗");
}
