using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// What the user wants brought back. Pure data: the plan turns it into concrete changes, so the preview,
/// the journal and this request can never disagree about what would happen.
///
/// The word "revert" is deliberately not the whole story. It means "restore what this app changed",
/// never "everything Windows does" (<see cref="RevertScope.UndoEverything"/> is the single,
/// separately-labelled exception), because users assume the least dangerous meaning.
/// </summary>
public sealed record RevertRequest(
    RevertScope Scope,
    TweakId? Tweak = null,
    string? TargetKey = null,
    string? SessionId = null,
    string? TargetPrefix = null,
    IReadOnlyList<TweakId>? TweakList = null,
    string? Source = null)
    : PlanRequest
{
    /// <summary>
    /// Only SessionId is set; the other filters stay null and do not narrow the session.
    /// </summary>
    public static RevertRequest ForSession(string sessionId) =>
        new(RevertScope.Session, SessionId: sessionId);

    /// <summary>
    /// No TargetKey or TargetPrefix, so this covers every target the tweak touched.
    /// </summary>
    public static RevertRequest For(TweakId id) =>
        new(RevertScope.Tweak, Tweak: id);

    /// <summary>Reverse a set of recipes (usually every tweak in one engage session).</summary>
    public static RevertRequest ForTweaks(IEnumerable<TweakId> ids, string source)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Source must be non-blank so the list-wide revert can always be attributed to where it
        // came from.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        // Distinct drops repeated ids, so a tweak listed twice is reversed once; the list is
        // materialised here, so later changes to the source sequence cannot alter the request.
        return new RevertRequest(RevertScope.TweakList, TweakList: [.. ids.Distinct()], Source: source);
    }

    /// <summary>Reverse one tweak on exactly its own targets (Splitter removing its row only, not the other rows).</summary>
    public static RevertRequest ForTarget(TweakId id, string targetKey) =>
        new(RevertScope.Tweak, Tweak: id, TargetKey: targetKey);

    /// <summary>
    /// Reverse one tweak on a group of rows. A PREFIX, not one key, because the value travels with the row's
    /// identity, so one row is up to three physical values; matching the exact key would heal 1 of 3.
    /// </summary>
    public static RevertRequest ForTargetPrefix(TweakId id, string targetPrefix)
    {
        // A blank prefix would match every row of the tweak, turning a one-row revert into a
        // whole-tweak revert, so it is rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPrefix);
        return new RevertRequest(RevertScope.Tweak, Tweak: id, TargetPrefix: targetPrefix);
    }

    /// <summary>The only scope that is allowed to mean "everything". Always prominent in the UI.</summary>
    public static RevertRequest Everything { get; } = new(RevertScope.UndoEverything);
}
