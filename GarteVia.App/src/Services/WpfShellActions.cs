/*
 * Carries out shell-level actions for the app: starting mail, web, Store and settings URIs through
 * the shell, starting Explorer and msiexec by full path, copying to the clipboard, and shutting
 * down or restarting. Some methods start their target only if it passes a check, such as an https
 * scheme, a Store scheme, a known settings link or a match with the catalog row, and otherwise
 * return without doing anything. Each Process object is disposed at once, which releases the
 * handle without ending the launched program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Resources;
using GarteVia.Platform.Files;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class WpfShellActions : IShellActions
{
    private readonly AppPaths _paths;
    public WpfShellActions(AppPaths paths) => _paths = paths;

    /// <summary>
    /// The address is appended as given, without escaping.
    /// </summary>
    public void OpenMail(string address) => Process.Start(new ProcessStartInfo("mailto:" + address) { UseShellExecute = true })?.Dispose();

    // The subject is escaped so that a `&` or a space does not end the `mailto:` URI early.
    public void OpenMail(string address, string subject)
        => Process.Start(new ProcessStartInfo("mailto:" + address + "?subject=" + Uri.EscapeDataString(subject)) { UseShellExecute = true })?.Dispose();

    public void OpenLogsFolder()
    {
        // The data root and the logs folder are created first, so the folder exists before
        // Explorer is pointed at it.
        DataDirectory.CreateRootIfMissing(_paths);
        Directory.CreateDirectory(_paths.Logs.Value);
        // Explorer is started by full path from the Windows folder with shell execution off. The
        // quotes keep a path with spaces as one argument.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + _paths.Logs.Value + "\"")
        { UseShellExecute = false })?.Dispose();
    }

    public void Exit() => System.Windows.Application.Current.Shutdown(0);

    // Another process may hold the clipboard open; retry a few times before giving up.
    public bool CopyText(string text)
    {
        // Makes five attempts, each failure followed by a 50 ms sleep, so five failures cost about
        // 250 ms, including the sleep after the last one. Exceptions other than COMException are
        // not caught here.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(50);
            }
        }
        return false;
    }

    public void RestartApp()
    {
        // The new instance is started before shutdown is requested, so both processes run for a
        // short time.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false })?.Dispose();
        System.Windows.Application.Current.Shutdown(0);
    }

    // Only a shortcut equal to the catalog's own row for its id is started.
    public void OpenShortcut(ShortcutItem shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        var row = ResourceCatalog.Shortcut(shortcut.Id);
        if (row is null || row != shortcut) return;
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // `ms-settings:` is a URI, not a file under System32.
        string target = row.FileName.StartsWith("ms-settings:", StringComparison.Ordinal) ? row.FileName : Path.Combine(system, row.FileName);
        // Non-URI file names are combined with the system folder, which is also the working
        // directory. A row naming X therefore starts X from that folder.
        Process.Start(new ProcessStartInfo(target, row.Arguments) { UseShellExecute = true, WorkingDirectory = system })?.Dispose();
    }

    public void OpenWebsite(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Only https URIs are opened. An http link or any other scheme is ignored without an
        // error.
        if (url.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// The /select switch opens the containing folder with the file highlighted. The quotes keep a
    /// path with spaces as one argument.
    /// </summary>
    public void ShowInFolder(WinPath file) => Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select,\"" + file.Value + "\"")
    { UseShellExecute = false })?.Dispose();

    /// <summary>
    /// Opens the file with its registered handler through shell execution. No check is made on the
    /// path here.
    /// </summary>
    public void OpenFile(WinPath file) => Process.Start(new ProcessStartInfo(file.Value) { UseShellExecute = true })?.Dispose();

    // Only links that appear in the known manual-setting list are opened.
    public void OpenSettingsPage(string? link)
    {
        if (link is not null && ManualSetting.Links.Contains(link))
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose();
    }

    public void OpenInstalledApps() => Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true })?.Dispose();

    public void StartMsiUninstall(Guid productCode)
        => Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), "/x " + productCode.ToString("B").ToUpperInvariant()) { UseShellExecute = false })?.Dispose();

    public void OpenStorePage(Uri storeLink)
    {
        ArgumentNullException.ThrowIfNull(storeLink);
        // The scheme comparison ignores case. Any other scheme is ignored.
        if (string.Equals(storeLink.Scheme, "ms-windows-store", StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo(storeLink.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
