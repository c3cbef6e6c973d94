using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Services;

/// <summary>
/// JPEGs embedded in the app for the wallpaper choices. Copied to the app's data folder and refreshed if the bundled file's content has changed.
/// </summary>
public static class WallpaperFiles
{
	/// <summary>
	/// Resource names are this prefix plus the file name, so a picture "x" is looked up as
	/// "Wallpapers.x.jpg".
	/// </summary>
	const string Prefix = "Wallpapers.";

	public static byte[]? Embedded(string fileName)
	{
		using var stream = typeof(WallpaperFiles).Assembly.GetManifestResourceStream(Prefix + fileName);
		// A missing resource yields null rather than throwing.
		if (stream is null)
			return null;
		using var buffer = new MemoryStream();
		// Copied whole into memory so the result can be compared byte for byte and written in one
		// call.
		stream.CopyTo(buffer);
		return buffer.ToArray();
	}

	/// <summary>Ensures each bundled picture exists in the app's data dir and matches the bundled bytes. Returns how many files were written.</summary>
	public static int EnsureOnDisk(IAppDataStore store, AppPaths paths)
	{
		ArgumentNullException.ThrowIfNull(store);
		ArgumentNullException.ThrowIfNull(paths);
		var written = 0;
		// Pictures whose resource is missing are skipped silently and not counted.
		foreach (var pic in Core.Tweaks.Catalog.WallpaperTweak.Pictures)
		{
			var target = AppPaths.WallpaperFile(paths.Root, pic.Value);
			var bytes = Embedded(pic.Value + ".jpg");
			if (bytes is null)
				continue;
			// A null read is taken as "file absent", so the bundled copy is written.
			var current = store.ReadAllBytes(target);
			// Identical content is left alone, so repeated runs write nothing and return 0.
			if (current is not null && current.AsSpan().SequenceEqual(bytes))
				continue;
			// Atomic write means a crash mid-copy never leaves a half-written wallpaper.
			store.WriteAllBytesAtomic(target, bytes);
			written++;
		}
		return written;
	}
}
