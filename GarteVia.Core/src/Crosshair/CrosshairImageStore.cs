using System.Security.Cryptography;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Crosshair;

public sealed record CrosshairImageImport(string? Id, int Width, int Height, string? Error)
{
    public static CrosshairImageImport Refused(string error) => new(null, 0, 0, error);
}

public sealed class CrosshairImageStore(IAppDataStore store, AppPaths paths)
{
    public const int MaxStoredSide = 144;

    // What `Raster` keeps across its many calls: at most 48 images.
    private const int MaxRasters = 48;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, CrosshairPixels?> _pictures = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Id, int Width, int Height, int Rotation), CrosshairPixels> _rasters = [];
    private readonly Queue<(string Id, int Width, int Height, int Rotation)> _rasterOrder = [];

    /// <summary>Only ids we make ourselves; a hand-edited settings file can't point anywhere else.</summary>
    public static bool IsId(string? id) => id is { Length: 64 } && id.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Steps run decode, visibility check, trim, shrink, encode, hash; the id is the hash of the
    /// re-encoded bytes, so identical results share one file.
    /// </summary>
    public CrosshairImageImport Import(ReadOnlySpan<byte> file)
    {
        var decoded = CrosshairPng.Decode(file, out var error);
        if (decoded is null)
            return CrosshairImageImport.Refused(error);
        if (!decoded.HasVisiblePixel)
            return CrosshairImageImport.Refused(Localization.Loc.T("That image is see-through everywhere, so there's nothing to draw."));

        var trimmed = Fit(TrimEvenly(decoded));
        var png = CrosshairPng.Encode(trimmed);
        var id = IdOf(png);

        var path = PathOf(id);
        // Rewrites the file when it is missing or its content no longer hashes to its name.
        if (!store.Exists(path) || ReadPng(id) is null)
            store.WriteAllBytesAtomic(path, png);

        // Caches the trimmed pixels directly so the first Picture call needs no disk read.
        using (_lock.EnterScope()) _pictures[id] = trimmed;
        return new CrosshairImageImport(id, trimmed.Width, trimmed.Height, null);
    }

    /// <summary>The bytes of <paramref name="id"/>'s picture, hash-verified.</summary>
    public byte[]? ReadPng(string? id)
    {
        if (!IsId(id)) return null;
        var bytes = store.ReadAllBytes(PathOf(id));
        // A file whose bytes no longer hash to its name is treated as absent.
        return bytes is not null && IdOf(bytes) == id ? bytes : null;
    }

    /// <summary>The decoded picture, verified and read at most once; a missing or bad file is remembered as null.</summary>
    public CrosshairPixels? Picture(string? id)
    {
        if (!IsId(id)) return null;
        using (_lock.EnterScope())
        {
            // A cached null is returned too, so a missing file is not read again.
            if (_pictures.TryGetValue(id, out var cached)) return cached;
        }

        // Read and decode run outside the lock; two threads may both decode, and the later result
        // overwrites.
        var bytes = ReadPng(id);
        var decoded = bytes is not null ? CrosshairPng.Decode(bytes, out _) : null;
        using (_lock.EnterScope()) _pictures[id] = decoded;
        return decoded;
    }

    public (int Width, int Height)? SizeOf(string? id)
    {
        var p = Picture(id);
        return p is null ? null : (p.Width, p.Height);
    }

    /// <summary>
    /// One image at one size and rotation, memoized.
    /// </summary>
    public CrosshairPixels? Raster(string? id, int width, int height, int rotation)
    {
        var picture = Picture(id);
        if (picture is null || width < 1 || height < 1) return null;

        // Normalizes any integer, so -90 becomes 270 and 450 becomes 90, letting equal angles
        // share one cache entry.
        rotation = (rotation % 360 + 360) % 360;
        var key = (id!, width, height, rotation);
        using (_lock.EnterScope())
        {
            if (_rasters.TryGetValue(key, out var cached)) return cached;
        }

        var scaled = CrosshairPng.Resize(picture, width, height);
        var (wide, tall) = CrosshairGeometry.ImageBox(width, height, rotation);
        // Rotation produces a wide by tall box from ImageBox rather than width by height.
        var rotated = rotation == 0 ? scaled : CrosshairPng.Rotate(scaled, rotation, wide, tall);
        using (_lock.EnterScope())
        {
            // TryAdd keeps whichever thread stored first; each key is queued once, so the oldest
            // entry is evicted first when past 48.
            if (_rasters.TryAdd(key, rotated))
            {
                _rasterOrder.Enqueue(key);
                while (_rasterOrder.Count > MaxRasters) _rasters.Remove(_rasterOrder.Dequeue());
            }
        }

        return rotated;
    }

    private WinPath PathOf(string id) => paths.CrosshairImages.Append(id + ".png");
    private static string IdOf(ReadOnlySpan<byte> png) => Convert.ToHexStringLower(SHA256.HashData(png));

    /// <summary>
    /// Trims the same number of empty columns from left and right, and of empty rows from top and
    /// bottom, so the centre stays put. A picture with nothing to trim comes back as the same instance.
    /// </summary>
    internal static CrosshairPixels TrimEvenly(CrosshairPixels p)
    {
        // 0-indexed inclusive bounds of the ink, per axis
        int left = p.Width, right = -1, top = p.Height, bottom = -1;
        for (var y = 0; y < p.Height; y++)
            for (var x = 0; x < p.Width; x++)
                if (p[x, y].Alpha != 0)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }

        // Trimming takes the smaller margin of each pair; with ink at columns 2..7 of 12, left is
        // 2 and right is 4, so 2 columns go from each side.
        var inset = Math.Min(left, p.Width - 1 - right);
        var drop = Math.Min(top, p.Height - 1 - bottom);
        // right < 0 means no visible pixel at all; such a picture is returned unchanged.
        if (right < 0 || inset == 0 && drop == 0) return p;

        var width = p.Width - 2 * inset;
        var height = p.Height - 2 * drop;
        // Rows are contiguous in RGBA, so each is one block; the outside ones are never touched.
        var rgba = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            Array.Copy(p.Rgba, ((y + drop) * p.Width + inset) * 4, rgba, y * width * 4, width * 4);
        return new CrosshairPixels(width, height, rgba);
    }

    /// <summary>Scales down proportionally so the longest side is at most <see cref="MaxStoredSide"/>.</summary>
    private static CrosshairPixels Fit(CrosshairPixels p)
    {
        var longest = Math.Max(p.Width, p.Height);
        if (longest <= MaxStoredSide) return p;
        var scale = (double)MaxStoredSide / longest;
        // Example: 300×150 scales by 0.48 to 144×72; Math.Max keeps a thin side from rounding to
        // zero.
        return CrosshairPng.Resize(p, Math.Max(1, (int)Math.Round(p.Width * scale)), Math.Max(1, (int)Math.Round(p.Height * scale)));
    }

    /// <summary>Deletes every stored image <paramref name="keep"/> doesn't name.</summary>
    public int CleanUp(IEnumerable<string> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        // Invalid ids in keep are ignored; files not named as ids are never deleted.
        var kept = new HashSet<string>(keep.Where(IsId), StringComparer.Ordinal);
        var removed = 0;
        IReadOnlyList<WinPath> files;
        try { files = store.ListFiles(paths.CrosshairImages, ".png"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }

        foreach (var file in files)
        {
            var name = file.Name;
            var id = name.EndsWith(".png", StringComparison.Ordinal) ? name[..^4] : null;
            if (!IsId(id) || kept.Contains(id!)) continue;
            try
            {
                if (!store.Delete(file)) continue;
                removed++;
                // Only the picture cache is cleared; cached rasters of the id remain until
                // evicted.
                using (_lock.EnterScope()) _pictures.Remove(id!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return removed;
    }
}
