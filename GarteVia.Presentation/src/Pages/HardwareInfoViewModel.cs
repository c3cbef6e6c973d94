using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using GarteVia.Core.SystemModel;
using GarteVia.Presentation.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Reads the machine's hardware once, in the background, and remembers it. The hardware
/// screens can then share one reading instead of each reading the hardware again.
/// </summary>
public sealed class HardwareDetailsCache(IHardwareDetailsReader reader)
{
    private readonly Lock _gate = new();
    private Task<HardwareDetails>? _task;

    /// <returns>The one shared read, started the first time it is asked for.</returns>
    public Task<HardwareDetails> GetAsync()
    {
        lock (_gate)
        {
            // The lock makes concurrent first callers share one task rather than each starting a
            // read; a task that fails stays cached until Forget is called.
            return _task ??= Background.RunAsync(
                "Reading your hardware", () => reader?.Read() ?? HardwareDetails.Empty, Background.ReadTimeout);
        }
    }

    /// <summary>Lets the next visit read the hardware afresh instead of reusing this result.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            _task = null;
        }
    }
}

/// <summary>One recommendation on the hardware screens, with the details it needs to show up.</summary>
public sealed record HardwareTipRow(HardwareTip Tip)
{
    public string Text => Tip.Text;

    /// <summary>The guide the tip links to, if that guide is part of the program.</summary>
    public GuideItem? Guide { get; } = Tip.GuideId is { } id && ResourceCatalog.Guide(id) is { } found
        ? ResourceTexts.Translated(found)
        : null;

    public string Icon => Tip.Kind switch
    {
        HardwareTipKind.Good => "circle-check",
        HardwareTipKind.Action => "lightbulb",
        _ => "info",
    };

    public bool IsAction => Tip.Kind is HardwareTipKind.Action;
    public bool IsGood => Tip.Kind is HardwareTipKind.Good;
}

/// <summary>
/// One of the hardware screens: the graphics card, the processor, the memory, or the
/// drives. They share this - the same look at the system, read once, and whatever the
/// program knows to say about it.
/// </summary>
public sealed partial class HardwareInfoViewModel(HardwarePanelKind kind, HardwareDetailsCache cache, ISystemSnapshot system) : ObservableObject, ILoadsWhenShown
{
    private readonly HardwarePanelKind _kind = kind;
    private readonly HardwareDetailsCache _cache = cache;
    private readonly ISystemSnapshot _system = system;

    public HardwarePanelKind Kind => _kind;

    public string Icon => _kind switch
    {
        HardwarePanelKind.Gpu => "gpu",
        HardwarePanelKind.Cpu => "cpu",
        HardwarePanelKind.Ram => "memory-stick",
        _ => "hard-drive",
    };

    /// <summary>
    /// Shown while loading; replaced by the advice's own title once it is built.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; private set; } = kind switch
    {
        HardwarePanelKind.Gpu => Loc.T("Your graphics"),
        HardwarePanelKind.Cpu => Loc.T("Your processor"),
        HardwarePanelKind.Ram => Loc.T("Your memory"),
        _ => Loc.T("Your drives"),
    };

    /// <summary>
    /// Guides the page above already shows in full, so the matching tip here does not
    /// describe the same thing twice.
    /// </summary>
    public IReadOnlySet<string> GuidesShownElsewhere { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Tips the combination card above already turns into one instruction with a button
    /// that does the work, so listing a second way to do the same thing helps no one.
    /// </summary>
    public IReadOnlySet<string> TipsShownElsewhere { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    [ObservableProperty] public partial IReadOnlyList<HardwareFact> Facts { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<HardwareTipRow> Tips { get; private set; } = [];
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }
    [ObservableProperty] public partial string Status { get; private set; } = string.Empty;

    public string Footer => Loc.T("Read-only: this only shows what Windows reports. Nothing is changed here.");

    /// <summary>
    /// A second call while loading returns at once instead of starting a parallel read.
    /// </summary>
    public Task LoadAsync() => IsLoading ? Task.CompletedTask : ShowAsync();

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync()
    {
        // Forgetting first makes the refresh read the hardware again instead of reusing the cached
        // task.
        _cache.Forget();
        return ShowAsync();
    }

    /// <summary>
    /// A reading that is still in flight can outlive the visit that asked for it: the cache
    /// keeps it, and lets the next visit reuse it rather than reading the hardware a second time.
    /// </summary>
    private async Task ShowAsync()
    {
        IsLoading = true;
        Status = string.Empty;
        HardwareDetails details;
        try
        {
            // The graphics panel never waits on the shared read: its advice comes only from the
            // system snapshot, so it gets the empty details instead.
            details = _kind is HardwarePanelKind.Gpu
                ? HardwareDetails.Empty
                : await _cache.GetAsync();
        }
        catch (TimeoutException)
        {
            // A timed-out read must not stay cached, or every later visit would fail the same way
            // without trying again.
            _cache.Forget();
            details = HardwareDetails.Empty;
            Status = Background.TimeoutText(Loc.T("Reading your hardware"), Background.ReadTimeout);
        }
        finally
        {
            // Cleared before the advice is built, so a refresh can start again as soon as the read
            // ends, even if building the advice throws.
            IsLoading = false;
        }

        var system = _system.Current;
        var advice = _kind switch
        {
            HardwarePanelKind.Gpu => HardwareAdvice.Graphics(system),
            HardwarePanelKind.Cpu => HardwareAdvice.Processor(system, details),
            HardwarePanelKind.Ram => HardwareAdvice.Memory(system, details),
            _ => HardwareAdvice.Storage(details),
        };
        Title = advice.Title;
        Facts = advice.Facts;
        // A tip whose guide the combination card already covers is dropped; one whose guide the
        // page shows in full is kept, with only its link removed. Tips with no guide always stay.
        Tips = [.. advice.Tips
            .Where(tip => tip.GuideId is null || !TipsShownElsewhere.Contains(tip.GuideId))
            .Select(tip => new HardwareTipRow(tip with
            {
                GuideId = tip.GuideId is not null && GuidesShownElsewhere.Contains(tip.GuideId)
                    ? null : tip.GuideId,
            }))];

        // A silent empty list is the one state nobody can act on.
        if (Status.Length is 0 && _kind is HardwarePanelKind.Storage && advice.Facts.Count is 0)
            Status = Loc.T("Your drives couldn't be read.");
    }
}

/// <summary>Lets the user pick which graphics card to look at, starting with a discrete NVIDIA card when there is one.</summary>
public sealed partial class GpuPickerViewModel : ObservableObject
{
    public IReadOnlyList<GpuInfo> Gpus { get; }

    /// <summary>True when there is a real choice to make, so the selector is worth showing.</summary>
    public bool HasChoice => Gpus.Count > 1;

    /// <summary>
    /// Every derived property depends on Selected, so each must be announced when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Name), nameof(ShortName), nameof(DriverText), nameof(HasDriver))]
    private GpuInfo? _selected;

    public GpuPickerViewModel(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Only physical cards are listed when there are any; with none, every reported card is
        // shown so the picker is never empty just because of that filter.
        var physical = system.Gpus.Where(static g => g.IsPhysical).ToList();
        Gpus = physical.Count > 0 ? physical : system.Gpus;
        // Preference order: discrete NVIDIA card, then any discrete card, then the first listed;
        // null only when no cards were reported.
        Selected = Gpus.FirstOrDefault(static g => g.Vendor is GpuVendor.Nvidia && g.IsDiscrete)
                   ?? Gpus.FirstOrDefault(static g => g.IsDiscrete)
                   ?? Gpus.FirstOrDefault();
    }

    public string Name => Selected?.Name ?? Loc.T("No graphics card found");

    /// <returns>The card's name in its short form.</returns>
    public string ShortName => Selected is { } gpu ? DeviceNames.Short(gpu.Name) : Name;

    /// <returns>The driver line, or null when the card reports no driver.</returns>
    public string? DriverText => Selected?.DriverVersion is { Length: > 0 } version
        ? Loc.T($"Driver {(Selected.Vendor is GpuVendor.Nvidia ? DriverChange.NvidiaVersion(version) ?? version : version)}")
        : null;

    public bool HasDriver => DriverText is not null;
}

/// <summary>The clean NVIDIA driver install card: the steps of its guide, and links to the driver and to DDU.</summary>
public sealed partial class CleanDriverInstallViewModel : ObservableObject
{
    private readonly IShellActions _shell;
    private readonly GuideItem _guide;

    public string Title => Loc.T("Clean NVIDIA driver install");

    public string Description => Loc.T("If a driver update went wrong, remove the driver completely with Display Driver Uninstaller (DDU), then install NVIDIA's official driver. Never use modified or \"debloated\" drivers.");

    public IReadOnlyList<string> Steps => _guide.Steps;
    public string Caution => _guide.Caution;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleText), nameof(ToggleIcon))]
    private bool _isExpanded;

    public string ToggleText => IsExpanded ? Loc.T("Hide the steps") : Loc.T("Show the steps");
    public string ToggleIcon => IsExpanded ? "chevron-down" : "arrow-right";

    public CleanDriverInstallViewModel(IShellActions shell)
    {
        _shell = shell;
        // Throws at construction if the catalog lacks the guide, so the card is never shown
        // without its steps.
        _guide = ResourceTexts.Translated(ResourceCatalog.Guide("ddu") ?? throw new InvalidOperationException("The DDU guide is missing."));
    }

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    /// <summary>
    /// Single throws when the id is missing or appears more than once in the catalog.
    /// </summary>
    private static Uri Page(string id) => ResourceCatalog.Downloads.Single(d => d.Id == id).Website;

    [RelayCommand]
    private void OpenNvidia() => _shell.OpenWebsite(Page("nvidia"));

    [RelayCommand]
    private void OpenDdu() => _shell.OpenWebsite(Page("ddu"));
}
