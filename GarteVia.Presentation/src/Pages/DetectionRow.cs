using GarteVia.Core.Detection;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// A single row on the Detection section, plus the small bits of display
/// logic (status word for assistive tech, the Lucide icon name) that live
/// next to the check itself rather than in the page markup.
/// </summary>
/// <param name="Check">The detection record this row is showing.</param>
/// <param name="LinkText">Text of the jump link shown beside the value; empty for detection-only rows.</param>
/// <param name="Target">Settings Catalog area to jump to; null for detection-only rows.</param>
public sealed record DetectionRow(DetectionCheck Check, string LinkText, string? Target)
{
    /// <summary>The area, straight from the check.</summary>
    public string Area => Check.Area;
    /// <summary>The value, straight from the check.</summary>
    public string Value => Check.Value;
    /// <summary>The advice line, straight from the check.</summary>
    public string Advice => Check.Advice;
    /// <summary>The status, straight from the check.</summary>
    public CheckStatus Status => Check.Status;

    /// <summary>Whether this row offers a jump.</summary>
    public bool HasLink => Target is not null;

    /// <summary>
    /// Localized status word for the accessible row name.
    /// </summary>
    public string StatusText => Check.Status switch
    {
        CheckStatus.Good => Loc.T("Good"),
        CheckStatus.Info => Loc.T("Info"),
        CheckStatus.Tip => Loc.T("Tip"),
        CheckStatus.Warning => Loc.T("Warning"),
        _ => Loc.T("Unknown"),
    };

    /// <summary>
    /// Lucide icon name matching the status.
    /// </summary>
    public string Icon => Check.Status switch
    {
        CheckStatus.Good => "circle-check",
        CheckStatus.Tip => "lightbulb",
        CheckStatus.Warning => "triangle-alert",
        CheckStatus.Info => "info",
        _ => "circle-question-mark",
    };
}
