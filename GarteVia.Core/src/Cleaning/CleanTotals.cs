namespace GarteVia.Core.Cleaning;

/// <summary>What a pass over one or more places, or a whole plan, removes between them.</summary>
public sealed record CleanTotals(
    int Files,
    long Bytes,
    int InUse,
    int SkippedRecent,
    int SkippedLinks,
    int SkippedOther)
{
    /// <summary>
    /// Identity for Add, so totals can be folded starting from here.
    /// </summary>
    public static CleanTotals Zero { get; } = new(0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Adds every count field by field; no overflow check is made.
    /// </summary>
    public CleanTotals Add(CleanTotals o) => new(
        Files + o.Files,
        Bytes + o.Bytes,
        InUse + o.InUse,
        SkippedRecent + o.SkippedRecent,
        SkippedLinks + o.SkippedLinks,
        SkippedOther + o.SkippedOther);
}
