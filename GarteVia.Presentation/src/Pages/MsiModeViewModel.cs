/*
 * Lists devices' MSI interrupt settings, read through the given registry reader, in Devices, with
 * a summary in Status. LoadAsync, run when the page is shown, and RefreshCommand both lead to
 * RefreshAsync, and IsLoading stops either from starting a second read while one is running. The
 * read runs through Background with a timeout. A timeout, or an I/O, access or invalid-operation
 * error, becomes a message in Status, and Devices keeps its previous list.
 */
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>View model for the page that lists your devices' MSI (interrupt) settings.</summary>
/// <remarks>
/// It only reads, so opening the page changes nothing.
/// </remarks>
public sealed partial class MsiModeViewModel : ObservableObject, ILoadsWhenShown
{
    private readonly IRegistryReader registry;

    public MsiModeViewModel(IRegistryReader registry)
    {
        this.registry = registry;
        Devices = [];
        Status = string.Empty;
    }

    public string Explanation => Loc.T("MSI (Message Signaled Interrupts) is how a device asks the processor for attention; most modern drivers already use it. This list only reads your devices' settings.");

    public string Honesty => Loc.T("Most PCs gain nothing here: graphics, NVMe and network drivers usually use MSI already.");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<MsiDevice> Devices { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    /// <summary>
    /// Showing the page again during a read returns a completed task instead of starting a second
    /// read.
    /// </summary>
    public Task LoadAsync() => !IsLoading ? RefreshAsync() : Task.CompletedTask;

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        Status = Loc.T("Reading your devices…");
        try
        {
            Devices = await Background.RunAsync(
                "Reading MSI settings",
                () => MsiDevices.List(registry), Background.ReadTimeout);

            int total = Devices.Count;
            // MsiSupported is compared with true, so devices whose value is false or null are not
            // counted. For example, 6 devices with 2 on gives "6 devices. 2 have MSI set to On."
            int msi = Devices.Count(d => d.MsiSupported == true);
            Status = total == 0
                ? Loc.T("No PCI graphics, audio, network, storage or USB controllers were found.")
                : Loc.T(total, $"{total} devices.", $"{total} devices.") + " " + Loc.T(msi, $"{msi} have MSI set to On.", $"{msi} have MSI set to On.");
        }
        catch (TimeoutException)
        {
            Status = Background.TimeoutText(Loc.T("Reading your devices"), Background.ReadTimeout);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Exceptions of other types are not caught here, so they pass to the caller after the
            // finally block runs.
            Status = Loc.T($"Your devices couldn't be read: {ex.Message}");
        }
        finally
        {
            // Clearing IsLoading in finally re-enables RefreshCommand after success and after
            // every handled or unhandled error.
            IsLoading = false;
        }
    }
}
