/*
 * Holds engine models: restore point classification, a sorted index over loaded journal entries,
 * and apply plan requests. JournalIndex flattens every entry of every operation in each loaded
 * file into an EntryRef and sorts them by session ordinal, operation position and entry sequence.
 * It then answers queries for outstanding apply entries, pending operations and lookup by
 * composite id.
 */
using System.Text.Json;
using GarteVia.Core.Journal;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed record RestorePointInfo(long Sequence, string Description, DateTimeOffset CreatedUtc, int Type)
{
    /// <summary>
    /// Descriptions starting with the tool's own prefix win over Type, so a tool point with a
    /// system type code still counts as GarteVia; other listed type codes count as System,
    /// anything else as Other.
    /// </summary>
    public RestorePointKind Kind => Description.StartsWith("Combo's Tweaks", StringComparison.OrdinalIgnoreCase)
        ? RestorePointKind.GarteVia
        : Type is 0 or 1 or 7 or 10 or 17 or 18
            ? RestorePointKind.System
            : RestorePointKind.Other;
}

/// <summary>Reference to one journal entry inside a journal file.</summary>
internal sealed record EntryRef(JournalFile File, JournalOperation Operation, int OperationIndex, JournalEntry Entry)
{
    /// <summary>
    /// Tuples compare element by element, so this orders by file ordinal first, then operation
    /// position in the document, then entry Seq; for example (1,0,5) sorts before (1,2,0).
    /// </summary>
    public (int Session, int Operation, int Seq) Order =>
        (File.Document.Ordinal, OperationIndex, Entry.Seq);

    /// <summary>
    /// Joins session id, operation id and entry sequence with slashes; Find matches this string
    /// ordinally.
    /// </summary>
    public string Id => $"{File.Document.SessionId}/{Operation.Id}/{Entry.Seq}";

    public static int Compare(EntryRef a, EntryRef b) => a.Order.CompareTo(b.Order);
}

internal sealed class JournalIndex
{
    public JournalIndex(JournalLoadResult loaded)
    {
        Loaded = loaded;
        Entries = loaded.Files
            .SelectMany(f => f.Document.Operations.SelectMany((op, i) =>
                op.Entries.Select(e => new EntryRef(f, op, i, e))))
            .ToList();
        // Sorting here puts Entries, and so Outstanding results, in journal order, and makes Find
        // return the earliest matching entry.
        Entries.Sort(EntryRef.Compare);
    }

    public JournalLoadResult Loaded { get; }

    public List<EntryRef> Entries { get; }

    public IEnumerable<JournalFile> Files => Loaded.Files;

    /// <summary>
    /// A null tweakId matches every tweak; only outstanding entries of Apply operations are
    /// returned.
    /// </summary>
    public IEnumerable<EntryRef> Outstanding(string? tweakId = null) =>
        Entries.Where(e => e.Operation.Type == OperationType.Apply
                           && e.Entry.IsOutstanding
                           && (tweakId is null || string.Equals(e.Operation.TweakId, tweakId, StringComparison.Ordinal)));

    /// <summary>
    /// Action operations are always excluded; Transient ones appear only when includeTransient is
    /// true.
    /// </summary>
    public IEnumerable<(JournalFile File, JournalOperation Operation)> PendingOperations(bool includeTransient) =>
        Files.SelectMany(f => f.Document.Operations
            .Where(o => o.State == OperationState.Pending
                        && o.Type != OperationType.Action
                        && (includeTransient || o.Type != OperationType.Transient))
            .Select(o => (f, o)));

    public EntryRef? Find(string id) => Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));
}

public abstract record PlanRequest;

public sealed record ApplyRequest(
    IReadOnlyList<TweakId> Tweaks,
    string? ProfileId = null,
    IReadOnlyDictionary<TweakId, string>? Options = null) : PlanRequest
{
    /// <summary>
    /// Returns null when Options is absent or has no value for id.
    /// </summary>
    public string? OptionFor(TweakId id) =>
        Options is not null && Options.TryGetValue(id, out var v) ? v : null;
}
