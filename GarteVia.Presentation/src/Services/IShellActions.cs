using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;

namespace GarteVia.Presentation.Services;

/// <summary>
/// The windows this app opens for the user: mail, its own logs folder, the Store and settings pages. Behind an interface so the view-model never names a window.
/// </summary>
public interface IShellActions
{
	/// <summary>
	/// Base mail entry point; the subject overload falls back to this one, dropping the subject,
	/// unless an implementation overrides it.
	/// </summary>
	void OpenMail(string address);

	/// <summary>Opens the app's own logs folder.</summary>
	void OpenLogsFolder();

	/// <summary>
	/// Opens a mail client addressed to <paramref name="address"/>, pre-filled with <paramref name="subject"/> when there is one — so a report announces what it is.
	/// </summary>
	public void OpenMail(string address, string subject) => OpenMail(address);

	/// <summary>
	/// Launches a fresh copy of this app, for the end of a restart-needed change. The caller is expected to <see cref="Exit"/> afterwards.
	/// </summary>
	public void RestartApp() { }

	/// <summary>
	/// Opens <paramref name="shortcut"/>'s target.
	/// </summary>
	public void OpenShortcut(ShortcutItem shortcut) { }

	/// <summary>
	/// Places <paramref name="text"/> on the clipboard. Returns whether the text was actually placed there.
	/// </summary>
	public bool CopyText(string text) => false;

	/// <summary>
	/// Opens <paramref name="url"/> in the default browser.
	/// </summary>
	public void OpenWebsite(Uri url) { }

	/// <summary>
	/// Reveals <paramref name="file"/> selected in File Explorer.
	/// </summary>
	public void ShowInFolder(WinPath file) { }

	/// <summary>
	/// Opens <paramref name="file"/> with its registered opener.
	/// </summary>
	public void OpenFile(WinPath file) { }

	/// <summary>
	/// Has no default body, so every implementation must supply it; RestartApp relies on the caller
	/// invoking this afterwards.
	/// </summary>
	public void Exit();

	/// <summary>
	/// Starts the uninstall of the installed product identified by <paramref name="productCode"/>.
	/// </summary>
	public void StartMsiUninstall(Guid productCode) { }
	/// <summary>Opens the Store page at <paramref name="storeLink"/>.</summary>
	public void OpenStorePage(Uri storeLink) { }

	/// <summary>Opens the system settings page at <paramref name="link"/>.</summary>
	public void OpenSettingsPage(string link) { }

	/// <summary>Opens the system's list of installed apps.</summary>
	public void OpenInstalledApps() { }
}
