using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Journal;

/// <summary>
/// The apply/rollback record every tweak's file lives by.
/// </summary>
public sealed class JournalDocument
{
    /// <summary>
    /// Raise this when the stored shape changes; Schema defaults to it on new documents.
    /// </summary>
    public const int CurrentSchema = 1;

    public int Schema { get; set; } = CurrentSchema;
    public required string SessionId { get; set; }
    public int Ordinal { get; set; }
    public required string AppVersion { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string? UserSid { get; set; }

    /// <summary>
    /// Revision is held apart from Ordinal and Schema; nothing shown here changes it.
    /// </summary>
    public int Revision { get; set; }
    public List<JournalOperation> Operations { get; set; } = new();
}

public sealed class JournalOperation
{
    /// <summary>
    /// Reverts on another operation refers to this value.
    /// </summary>
    public required string Id { get; set; }
    public OperationType Type { get; set; }
    public string? TweakId { get; set; }
    public int DefinitionVersion { get; set; }
    public OperationState State { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public List<JournalEntry> Entries { get; set; } = new();

    /// <summary>
    /// Operation ids this operation reverts.
    /// </summary>
    public List<string> Reverts { get; set; } = new();
}

/// <summary>
/// One reversible line: a value path, an action, a service, a rule – whatever <see cref="Kind"/> says. Kind and
/// Target stay plain text the journal never interprets, so the format does not grow a schema for every kind.
/// </summary>
public sealed class JournalEntry
{
    /// <summary>
    /// Seq orders the entries inside one operation.
    /// </summary>
    public int Seq { get; set; }
    public required string Kind { get; set; }
    public required string Target { get; set; }
    /// <summary>
    /// Spec and Original are kept as raw JSON, interpreted only by whatever handles the Kind.
    /// </summary>
    public required JsonNode Spec { get; set; }
    public required JsonNode Original { get; set; }
    public EntryState State { get; set; }
    public string? UserSid { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// The states that still demand a human, in one place: Applied and Pending are obvious, but a failed rollback
    /// or revert, or one still under way, is outstanding too.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOutstanding => State is EntryState.Pending or EntryState.Applied or EntryState.RollbackFailed
        or EntryState.Reverting or EntryState.RevertFailed;
}

/// <summary>
/// A journal could not be written because of a conflict.
/// </summary>
public sealed class JournalConflictException(string message) : IOException(message);

/// <summary>
/// One journal file on disk and what it decoded to.
/// </summary>
public sealed record JournalFile(WinPath Path, JournalDocument Document);

/// <summary>
/// Files that failed to decode are listed here by path instead of failing the whole load.
/// </summary>
public sealed record JournalLoadResult(IReadOnlyList<JournalFile> Files, IReadOnlyList<WinPath> Unreadable);
