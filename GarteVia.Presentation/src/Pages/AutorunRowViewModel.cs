using GarteVia.Core.Apps;
using GarteVia.Core.Debloat;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One row in the Startup apps card: a program that runs after you sign in.
///
/// <para><see cref="Recommendation"/> is this project's advice, which names what each program is.</para>
/// </summary>
public sealed partial class AutorunRowViewModel : ObservableObject
{
    private readonly Func<AutorunRowViewModel, Task>? _toggle;

    public AutorunRowViewModel(StartupItem item, Func<AutorunRowViewModel, Task>? toggle)
    {
        _toggle = toggle;
        Startup = item;
        Name = item.Name;
        // Only the two approved-folder keys count as the Startup folder; any other approval key,
        // including an unknown one, is shown as a Run key.
        Kind = item.ApprovalKey == StartupApps.UserApprovedFolder || item.ApprovalKey == StartupApps.MachineApprovedFolder
            ? AutorunKind.StartupFolder
            : AutorunKind.RunKey;
        Location = item.SourceText;
        // When the item has no command, the approval value is shown in its place.
        Command = item.Command ?? item.ApprovalValue;
        Publisher = item.Publisher;
        IsOn = item.State == StartupState.Enabled;

        // Can't be switched without changing Windows' own record of it.
        CanToggle = item.State != StartupState.Unknown;

        // Items flagged Caution always get Keep advice, whatever AutorunAdvisor would say for
        // their name.
        Recommendation = item.Caution
            ? new AutorunRecommendation(AutorunAdvice.Keep, Loc.T("Security software or a driver's helper: keep it running."))
            : AutorunAdvisor.For(item.Name, Command, item.Publisher);
    }

    /// <summary>The entry a task or service carries instead of a <see cref="StartupItem"/>.</summary>
    public AutorunRowViewModel(OtherAutorun entry)
    {
        Name = entry.Name;
        Kind = entry.Kind;
        // Any kind other than Service is labelled as a Task Scheduler path; the trailing backslash
        // is trimmed so the folder shows without a final separator.
        Location = entry.Kind != AutorunKind.Service
            ? Loc.T($"Task Scheduler › {entry.Location.TrimEnd('\\')}")
            : Loc.T($"Service ({entry.Location})");
        Command = entry.Command;
        Publisher = entry.Publisher;
        IsOn = entry.Enabled;
        // Rows built from a task or service can never be switched here, and they have no toggle
        // callback and no Startup item.
        CanToggle = false;
        Recommendation = AutorunAdvisor.For(entry.Name, entry.Command, entry.Publisher);
    }

    /// <summary>The detail behind this row, kept for any requested action.</summary>
    public StartupItem? Startup { get; }

    /// <summary>The program's own name.</summary>
    public string Name { get; }

    /// <summary>Registry Run key, Startup folder, Scheduled task or Service.</summary>
    public AutorunKind Kind { get; }

    /// <summary>The kind in words — "Run key", "Startup folder", "Scheduled task" or "Service".</summary>
    public string KindText => Kind switch
    {
        AutorunKind.RunKey => Loc.T("Run key"),
        AutorunKind.StartupFolder => Loc.T("Startup folder"),
        AutorunKind.LogonTask => Loc.T("Scheduled task"),
        _ => Loc.T("Service"),
    };

    /// <summary>Where this comes from.</summary>
    public string Location { get; }

    /// <summary>The program it runs.</summary>
    public string Command { get; }

    /// <summary>The program's own icon, read from the file it runs rather than picked by name.</summary>
    public string? IconPath => ProgramPaths.FromCommandLine(Command);

    /// <summary>Who published it, when Windows says.</summary>
    public string? Publisher { get; }

    /// <summary>Publisher, and where it comes from, on one line.</summary>
    public string Details => Publisher is null ? Location : Publisher + " · " + Location;

    /// <summary>Whether it runs at all.</summary>
    public bool IsOn { get; }

    /// <summary>
    /// Whether it can be switched from this page.
    ///
    /// <para>A scheduled task and a service live in their own consoles, so they are shown and
    /// never switched here — which <see cref="ViewOnlyNote"/> says, rather than leaving a
    /// disabled toggle with no explanation.</para>
    /// </summary>
    public bool CanToggle { get; }

    /// <summary>What to do in that console, for rows we won't switch here. Otherwise nothing.</summary>
    public string? ViewOnlyNote => CanToggle
        ? null
        : Kind != AutorunKind.Service
            ? Loc.T("Change it in Task Scheduler (Windows' own tool).")
            : Loc.T("Change it in Services (Windows' own tool).");

    /// <summary>What the state column says: "Starts with Windows" or "Off".</summary>
    public string StateText => IsOn ? Loc.T("Starts with Windows") : Loc.T("Off");

    /// <summary>This project's own advice, which names the program instead of repeating Windows.</summary>
    public AutorunRecommendation Recommendation { get; }

    /// <summary>
    /// Does nothing when the row cannot be switched or has no callback, so a bound toggle on a
    /// read-only row stays a no-op. The callback gets the row itself, so the owner can act on it.
    /// </summary>
    [RelayCommand] private Task ToggleAsync() => CanToggle && _toggle is not null ? _toggle(this) : Task.CompletedTask;
}
