using System.Text;
using GarteVia.Core.Abstractions;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Which season note was last shown, kept in a file of its own (<see cref="AppPaths.SeasonGreeting"/>).
/// </summary>
public sealed class SeasonGreetingMemory(IAppDataStore store, WinPath? file)
{
	/// <summary>The memory's file, with "-test" added for a test build.</summary>
	public static WinPath? FileFor(AppPaths paths, bool test)
	{
		ArgumentNullException.ThrowIfNull(paths);
		// The test build's file sits next to the real one, so a test run does not mark the real
		// greeting as shown.
		return paths.SeasonGreeting is { } file && test ? WinPath.Parse(file.Value + "-test") : paths.SeasonGreeting;
	}

	/// <summary>False when there is no file to keep the note in.</summary>
	public bool CanRemember => file is not null;

	/// <summary>Has this season note already been shown on this computer. The key names the day itself, so a later one is a new key.</summary>
	public bool Played(string key)
	{
		if (file is not { } f)
		{
			// With no file or a failed read, the note counts as shown, so an unknown state never
			// brings it up every launch.
			return true;
		}

		try
		{
			var bytes = store.ReadAllBytes(f);
			// Only the last key is kept, so a match means this exact day and year; a missing file
			// means not yet shown.
			return bytes is not null && Encoding.UTF8.GetString(bytes).Trim() == key;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return true;
		}
	}

	/// <summary>Keep a note as shown. False when there is no file or it could not be written.</summary>
	public bool Remember(string key)
	{
		if (file is not { } f)
		{
			return false;
		}

		try
		{
			// Writing atomically replaces the previous key, so a broken write never leaves half a
			// key.
			store.WriteAllBytesAtomic(f, Encoding.UTF8.GetBytes(key));
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}
}
