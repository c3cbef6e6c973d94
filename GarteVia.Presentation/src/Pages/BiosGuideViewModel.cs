using System.Globalization;
using System.Runtime.CompilerServices;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

// The BIOS page reads the detected motherboard details from the shared cache.
// It picks the BIOS guide for the board's vendor and the system type. For each
// setting it explains what to change, why that matters and where to find it.
//
// It restarts straight into that setup only when the firmware supports it. A legacy
// machine gets the key to press.

public sealed partial class BiosGuideViewModel : PageViewModel
{
    private readonly HardwareDetailsCache cache;
    private readonly ISystemSnapshot system;
    private readonly IFirmwareRestarter? restarter;
    private readonly IDialogPresenter dialogs;
    private readonly TimeProvider time;

    public BiosGuideViewModel(HardwareDetailsCache cache, ISystemSnapshot system, IFirmwareRestarter firmware, IDialogPresenter dialogs, TimeProvider time)
    {
        this.cache = cache;
        this.system = system;
        restarter = firmware;
        this.dialogs = dialogs;
        this.time = time;
        Facts = [];
        Tips = [];
        // A generic guide (no brand, unknown start-up mode, no CPU vendor, not a laptop) fills
        // Guide before the first read, so KeysText and the settings list are never null.
        Guide = Translated(BiosGuide.For(default, null, default, false));
        Status = string.Empty;
    }

    public override string Key => "bios";
    public override string Title => Loc.T("BIOS");
    public override string HeaderTitle => Loc.T("BIOS guide");
    public override string Subtitle => Loc.T("What to check in your BIOS. We explain each setting; you change it yourself.");
    public override string Icon => "microchip";

    public string Intro => Loc.T("Some of the biggest gains, like memory speed and Resizable BAR, are BIOS settings Windows can't change.");
    public string Disclaimer => Loc.T("Menu names vary between boards and BIOS versions; your motherboard's manual has the exact names.");

    [ObservableProperty] public partial IReadOnlyList<HardwareFact> Facts { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<HardwareTipRow> Tips { get; private set; }

    // The board's vendor, the start-up mode, the CPU vendor and the system type decide which guide applies.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeysText))]
    public partial BiosGuideContent Guide { get; private set; }

    // "Open the BIOS: press F2 ..., or use Restart to BIOS below. Save and exit: F10."
    public string KeysText => Loc.T($"Open the BIOS: press {Guide.SetupKey} while the PC starts, or use Restart to BIOS below. Save and exit: {Guide.SaveKey}.");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestartToBiosCommand))]
    public partial bool IsBusy { get; private set; }

    // The reason the motherboard read fell back to empty details. Empty (nothing shown) on success.
    [ObservableProperty] public partial string Status { get; private set; }

    /// <summary>
    /// IsSupported is a nullable flag: only an explicit false (legacy BIOS) disables the button.
    /// When support is unknown (null), the button stays enabled and the restart call reports the
    /// outcome.
    /// </summary>
    public bool CanRestartToBios => restarter is not null && restarter.IsSupported != false;

    public string RestartNote => restarter?.IsSupported == false
        ? Loc.T("This PC starts in legacy BIOS mode, which Windows can't restart into. Press the key above while the PC starts instead.")
        : Loc.T("Restarts straight into the BIOS setup. Nothing is changed there until you change it yourself.");

    public override async Task OnShownAsync()
    {
        // Showing the page again while a read is still running returns at once, so two reads never
        // race to set Facts and Guide.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            Show(await cache.GetAsync());
        }
        catch (TimeoutException)
        {
            // The failed read is dropped from the cache so the next visit tries again instead of
            // getting the same timeout.
            cache.Forget();
            // The page still renders on a timeout. Blank board details give the generic guide and
            // "Couldn't be read" facts, and Status explains why.
            Show(HardwareDetails.Empty);
            Status = Background.TimeoutText(Loc.T("Reading your motherboard"), Background.ReadTimeout);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // The guide's fields are English constants built in Core; translate them here at the
    // display seam so the Core stays locale-free while the page renders in the user's
    // language.
    // Translate one guide setting's display strings at the seam, caution included.
    private static BiosSetting TranslatedSetting(BiosSetting s) => s with
    {
        Name = Loc.T(s.Name),
        Advice = Loc.T(s.Advice),
        Why = Loc.T(s.Why),
        Where = Loc.T(s.Where),
        Caution = s.Caution is null ? null : Loc.T(s.Caution),
    };

    /// <summary>
    /// Settings is rebuilt as a new list, so the guide from Core is left untouched.
    /// </summary>
    private static BiosGuideContent Translated(BiosGuideContent guide) => guide with
    {
        BrandName = Loc.T(guide.BrandName),
        SetupKey = Loc.T(guide.SetupKey),
        SaveKey = Loc.T(guide.SaveKey),
        Note = guide.Note is null ? null : Loc.T(guide.Note),
        Settings = [.. guide.Settings.Select(TranslatedSetting)],
    };

    private void Show(HardwareDetails details)
    {
        HardwareFact Fact(string label, string? value) => new(label, string.IsNullOrWhiteSpace(value) ? Loc.T("Couldn't be read") : value);

        BoardInfo board = details.Board;
        BoardBrand brand = BiosGuide.Detect(board.Manufacturer);

        // Details.Uefi can be null, which means the mode wasn't detected. It is passed through as
        // is, so the guide is chosen without assuming either mode.
        Guide = Translated(BiosGuide.For(brand, details.Uefi, system.Current.Cpu.Vendor, system.Current.IsLaptopLike));

        var facts = new List<HardwareFact>
        {
            Fact(Loc.T("Motherboard"), string.Join(' ', new[] { board.Manufacturer, board.Product }.Where(s => !string.IsNullOrWhiteSpace(s)))),
        };

        // The BIOS row appears when either part is known. With only a date it shows just that
        // date, with no leading separator.
        if (board.BiosVersion is not null || board.BiosDate is not null)
        {
            facts.Add(new HardwareFact(Loc.T("BIOS version"), string.Join(" · ", new[] { board.BiosVersion, board.BiosDate?.ToString("d", CultureInfo.CurrentCulture) }.Where(s => s is not null))));
        }

        // The start-up mode and Secure Boot rows are left out when unknown, not shown as "Couldn't
        // be read".
        if (details.Uefi is { } uefi)
        {
            facts.Add(Fact(Loc.T("Start-up mode"), uefi ? "UEFI" : Loc.T("Legacy BIOS (CSM)")));
        }

        if (details.SecureBoot is { } secureBoot)
        {
            facts.Add(Fact(Loc.T("Secure Boot"), secureBoot ? Loc.T("On") : Loc.T("Off")));
        }

        Facts = facts;

        var tips = new List<HardwareTip>();

        // The local date is taken from the injected TimeProvider, so the BIOS age check can be
        // tested with a fixed clock.
        if (BiosGuide.UpdateTip(board.BiosDate, DateOnly.FromDateTime(time.GetLocalNow().DateTime)) is { } age)
        {
            tips.Add(new HardwareTip(HardwareTipKind.Warning, age, null));
        }

        // Compared with false so that an unknown state (null) gives no warning.
        if (details.SecureBoot == false)
        {
            tips.Add(new HardwareTip(HardwareTipKind.Warning, Loc.T("Secure Boot is off. Windows 11 and the anti-cheat of some games need it on. Turning it on can make BitLocker ask for its recovery key once."), null));
        }

        Tips = [.. tips.Select(t => new HardwareTipRow(t))];
    }

    /// <summary>
    /// Both conditions gate the command. IsBusy raises CanExecuteChanged through its attribute, so
    /// the button turns off while a read or a restart is running.
    /// </summary>
    private bool CanRestart() => !IsBusy && CanRestartToBios;

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartToBiosAsync()
    {
        // Restarting a machine that's running something is disruptive and can corrupt
        // a write in progress, so warn first and only go ahead if the user confirms.
        DialogOutcome ask = await dialogs.ShowAsync(new DialogModel(
            Loc.T("Restart to BIOS"),
            Loc.T("Unsaved work will be lost. Windows shuts down normally, then restarts into the BIOS setup."),
            [new DialogSection(Loc.T("Good to know"), [Loc.T("Close apps and games first. The PC will turn off.")])],
            Loc.T("Restart to BIOS"), null, Loc.T("Cancel")), CancellationToken.None);

        // Closing the dialog any way other than the primary button counts as a cancel.
        if (ask.Button != DialogButton.Primary)
        {
            return;
        }

        // Set only after the confirmation, so cancelling never disables the button.
        IsBusy = true;

        try
        {
            // The null-forgiving operator rests on CanRestart: the command can't run unless
            // restarter is non-null.
            CommandResult started = await restarter!.RestartToBiosAsync(default);

            await dialogs.ShowAsync(new DialogModel(
                Loc.T("Restart to BIOS"),
                started.Succeeded ? Loc.T("Windows is closing. The PC restarts into the BIOS setup.") : RunnerFeedback.Friendly(started, Loc.T("Couldn't restart into the BIOS setup.")),
                [],
                string.Empty, null, Loc.T("OK")), CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
