namespace GarteVia.Presentation.Services;

/// <summary>
/// A file the user picked.
/// </summary>
/// <param name="TooBig">Set when the file exceeded the allowed size.</param>
public sealed record PickedFile(string Name, byte[] Content, bool TooBig = false);

/// <summary>
/// Opens a standard file picker. Behind an interface because the picker is tied to the main window's handle, and the view-model must be constructible from a test.
/// </summary>
public interface IFilePicker
{
	/// <summary>Lets the user choose a .exe, or a shortcut to one. Null when the dialog was cancelled.</summary>
	Task<string?> PickProgramAsync();

	/// <summary>
	/// Lets the user choose a file matching <paramref name="filter"/>, for example <c>(*.ttf;*.otf)|*.ttf;*.otf</c>. Null when nothing was picked.
	/// </summary>
	public Task<PickedFile?> PickFileAsync(string title, string filter, long maxBytes) => Task.FromResult<PickedFile?>(null);
}
