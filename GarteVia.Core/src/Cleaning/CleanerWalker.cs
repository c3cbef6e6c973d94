using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Walks a folder for what may be deleted, and deletes it.</summary>
/// <remarks>
/// Anything changed in the last 24 hours is kept, links are never followed or removed, and a file in
/// use is left alone. The root itself stays; folders under it go once they are empty.
/// </remarks>
public sealed class CleanerWalker(IFileReader files, IFileWriter writer, TimeProvider time)
{
    /// <summary>How recently a file may have changed and still be kept.</summary>
    public static readonly TimeSpan KeepRecent = TimeSpan.FromHours(24);

    /// <summary>What cleaning <paramref name="root"/> would remove; nothing is deleted.</summary>
    public CleanTotals Scan(WinPath root) => Walk(root, delete: false, stillSafe: null);

    /// <summary>
    /// Deletes what may go under <paramref name="root"/>; stops as soon as <paramref name="stillSafe"/>
    /// says no.
    /// </summary>
    public CleanTotals Clean(WinPath root, Func<bool>? stillSafe = null) => Walk(root, delete: true, stillSafe);

    private CleanTotals Walk(WinPath folder, bool delete, Func<bool>? stillSafe)
    {
        IReadOnlyList<FsEntry> children;
        try
        {
            children = files.ListChildren(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable folder holds nothing to remove.
            return CleanTotals.Zero;
        }

        var cutoff = time.GetUtcNow() - KeepRecent;
        var nested = CleanTotals.Zero;
        int count = 0, inUse = 0, recent = 0, links = 0, other = 0;
        long bytes = 0;
        foreach (var entry in children)
        {
            if (delete && stillSafe is not null && !stillSafe()) break;

            if (entry.IsReparsePoint)
            {
                links++;
                continue;
            }

            if (entry.Kind == FsEntryKind.Directory)
            {
                nested = nested.Add(Walk(entry.Path, delete, stillSafe));
                // The folder's own time is the one read before it was walked; a folder changed
                // recently is kept even when it is now empty.
                if (delete && entry.LastWriteUtc <= cutoff) TryDeleteEmpty(entry.Path);
                continue;
            }

            if (entry.LastWriteUtc > cutoff)
            {
                recent++;
                continue;
            }

            if (delete)
            {
                try
                {
                    writer.DeleteFile(entry.Path);
                }
                catch (IOException)
                {
                    inUse++;
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    other++;
                    continue;
                }
            }

            count++;
            bytes += entry.Length;
        }

        return nested.Add(new CleanTotals(count, bytes, inUse, recent, links, other));
    }

    private void TryDeleteEmpty(WinPath folder)
    {
        try
        {
            if (files.ListChildren(folder).Count == 0) writer.DeleteFolder(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Something in it is still in use, or came back; the folder stays.
        }
    }
}
