/*
 * Backs one row of the downloads list. When the item allows a direct download and a downloader was
 * supplied, StartAsync runs the download on a worker thread, shows the megabytes received in
 * Status, and then keeps the returned message, file and any page to open instead; otherwise it
 * only opens the item's website. IsBusy enables or disables StartCommand, File does the same for
 * the folder and installer commands, and Cancel acts on a token source that exists only while a
 * download runs.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>One official download and its verified file. Downloads only from the official source.</summary>
public sealed partial class DownloadRowViewModel : ObservableObject
{
    private readonly OfficialDownloads? _downloads;
    private readonly IShellActions _shell;
    private CancellationTokenSource? _cts;

    public DownloadRowViewModel(DownloadItem item, OfficialDownloads? downloads, IShellActions shell)
    {
        _downloads = downloads;
        _shell = shell;
        Item = item;
        Status = string.Empty;
    }

    public DownloadItem Item { get; }

    public string Name => Loc.T(Item.Name);

    public string Description => Loc.T(Item.Description);

    public string Category => Loc.T(Item.Category);

    public string Source => Loc.T($"From {Item.SourceDomain}");

    /// <summary>
    /// Needs both the item's flag and a downloader, so when _downloads is null every action opens
    /// the website instead, which is what lets StartAsync use _downloads with the null-forgiving
    /// operator.
    /// </summary>
    public bool CanDownload => Item.CanDownload && _downloads is not null;

    public string ActionText => CanDownload ? Loc.T("Download") : Loc.T("Open website");

    public string CheckText => CanDownload
        ? Loc.T(
            $"Checked: HTTPS from {Item.SourceDomain}, digital signature by {Item.Publisher?.TrimEnd('.')}. Saved to your Downloads folder; never started for you.")
        : Loc.T("The maker has no fixed download link, so this opens their official page.");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFile))]
    [NotifyCanExecuteChangedFor(nameof(OpenFolderCommand), nameof(RunInstallerCommand))]
    public partial WinPath? File { get; private set; }

    /// <summary>Whether a download has been saved, so its folder and installer can be opened.</summary>
    public bool HasFile => File is not null;

    private bool Idle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task StartAsync()
    {
        if (!CanDownload)
        {
            _shell.OpenWebsite(Item.Website);
            Status = Loc.T($"Opened {Item.Website.Host} in your browser.");
            return;
        }

        IsBusy = true;
        // Clearing the previous file disables the folder and installer commands until this attempt
        // returns a new one.
        File = null;
        Status = Loc.T("Downloading…");
        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> posts its reports through the captured context, so a report can arrive
            // after the download returns. The lock and the finished flag stop such a late report
            // from overwriting the final message set below.
            var gate = new Lock();
            var finished = false;
            var progress = new Progress<long>(bytes =>
            {
                using (gate.EnterScope())
                {
                    if (!finished)
                    {
                        // For example, 5,242,880 bytes shows as "Downloading… 5.0 MB".
                        Status = Loc.T($"Downloading… {bytes / (1024.0 * 1024.0):0.0} MB");
                    }
                }
            });

            DownloadOutcome outcome;
            try
            {
                // Passing the token to Task.Run as well means a cancel before the work starts also
                // ends in OperationCanceledException.
                outcome = await Task.Run(() => _downloads!.DownloadAsync(Item, progress, _cts.Token), _cts.Token);
            }
            finally
            {
                using (gate.EnterScope())
                {
                    finished = true;
                }
            }

            Status = outcome.Message;
            File = outcome.File;
            if (outcome.OpenInstead is { } open)
            {
                _shell.OpenWebsite(open);
            }
        }
        catch (OperationCanceledException)
        {
            Status = Loc.T("Cancelled. Nothing was kept.");
        }
        finally
        {
            // Runs after success, cancellation or any other exception, which still propagates.
            // Setting _cts to null afterwards turns a later Cancel into a no-op.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// File notifies this command when it changes, so the command is enabled only while HasFile is
    /// true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFile))]
    private void OpenFolder() => _shell.ShowInFolder(File!.Value);

    [RelayCommand(CanExecute = nameof(HasFile))]
    private void RunInstaller() => _shell.OpenFile(File!.Value);
}
