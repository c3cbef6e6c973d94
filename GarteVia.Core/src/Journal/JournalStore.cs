using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Journal;

/// <summary>Keeps the backup files of sessions: loads them, saves them with a revision check and sets unreadable ones aside.</summary>
public sealed class JournalStore
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    private readonly IAppDataStore store;
    private readonly AppPaths paths;
    private readonly TimeProvider time;

    public JournalStore(IAppDataStore store, AppPaths paths, TimeProvider time)
    {
        this.store = store;
        this.paths = paths;
        this.time = time;
    }

    /// <summary>Where this install keeps its data, so screens describe the same folders the store uses.</summary>
    public AppPaths Paths => paths;

    /// <summary>Loads every backup. A file that cannot be read falls back to its previous copy; when neither reads, it is listed as unreadable.</summary>
    public JournalLoadResult LoadAll()
    {
        var files = new List<JournalFile>();
        var unreadable = new List<WinPath>();
        foreach (var found in store.ListFiles(paths.Backups, ".json"))
        {
            // When the file itself is missing or fails to parse, its ".prev" copy beside it is
            // tried before the file counts as unreadable.
            var document = TryRead(found) ?? TryRead(found.Parent!.Value.Append(found.Name + ".prev"));
            if (document == null)
            {
                unreadable.Add(found);
                continue;
            }

            files.Add(new JournalFile(found, document));
        }

        // Sorting by the ordinal in the document keeps sessions in creation order whatever order
        // the store lists the files in.
        return new JournalLoadResult(files.OrderBy(f => f.Document.Ordinal).ToList(), unreadable);
    }

    /// <summary>Starts a session. Nothing is stored until something must change and <see cref="Save"/> is called.</summary>
    public JournalFile CreateSession(string userSid)
    {
        // The next ordinal is one above the highest found in existing file names; a name without a
        // trailing number counts as 0, so the first session gets 1.
        var ordinal = store.ListFiles(paths.Backups, ".json").Select(OrdinalFromName).DefaultIfEmpty(0).Max() + 1;
        var now = time.GetUtcNow();
        var document = new JournalDocument
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Ordinal = ordinal,
            AppVersion = ProductInfo.Version,
            CreatedUtc = now,
            UserSid = userSid
        };

        // The invariant format keeps the name free of local digits, so OrdinalFromName can read
        // the number back, e.g. "20240101-120000-7.json" gives 7.
        var name = FormattableString.Invariant($"{now:yyyyMMdd-HHmmss}-{ordinal}.json");
        return new JournalFile(paths.Backups.Append(name), document);
    }

    /// <summary>Writes the document atomically after checking it still carries the revision this session read.</summary>
    public void Save(JournalFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        var document = file.Document;
        var onDisk = TryRead(file.Path);
        // A file that is missing or unreadable on disk is not a conflict, so a new session's first
        // save goes through.
        if (onDisk != null && onDisk.Revision != document.Revision)
        {
            throw new JournalConflictException($"Backup file {file.Path.Name} was changed by another Combo's Tweaks process.");
        }

        // The revision is raised before writing so the stored copy carries the new value; a later
        // save from a process still holding the old one then conflicts.
        document.Revision++;
        try
        {
            store.WriteAllBytesAtomic(file.Path, JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
        }
        catch
        {
            // A failed write puts the revision back, so retrying this save still matches what is
            // on disk.
            document.Revision--;
            throw;
        }
    }

    /// <summary>Removes a backup file.</summary>
    public bool Delete(JournalFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return store.Delete(file.Path);
    }

    /// <summary>Moves unreadable backup files aside and returns where they now are.</summary>
    public IReadOnlyList<WinPath> SetAsideUnreadable(JournalLoadResult loaded)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        return loaded.Unreadable.Select(store.SetAside).ToList();
    }

    private JournalDocument? TryRead(WinPath path)
    {
        var bytes = store.ReadAllBytes(path);
        if (bytes == null)
        {
            return null;
        }

        try
        {
            var document = JsonSerializer.Deserialize<JournalDocument>(bytes, JsonOptions);
            // Only schema 1 is accepted; any other schema, or a document that deserializes to
            // null, counts as unreadable.
            return document?.Schema == JournalDocument.CurrentSchema ? document : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int OrdinalFromName(WinPath path)
    {
        var name = path.Name;
        var dash = name.LastIndexOf('-');
        var dot = name.LastIndexOf('.');
        // NumberStyles.None rejects signs and spaces, so only plain digits between the last dash
        // and the last dot make an ordinal.
        return dash >= 0 && dot > dash && int.TryParse(name.AsSpan(dash + 1, dot - dash - 1), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var ordinal) ? ordinal : 0;
    }
}
