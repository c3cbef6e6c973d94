using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One service as the preset screen offers it, with its label and what
/// you give up by stopping it.
/// </summary>
public sealed partial class PresetServiceRow : ObservableObject
{
    public PresetServiceRow(PresetService service, bool laptop)
    {
        // Throws on a null service before any property reads it.
        ArgumentNullException.ThrowIfNull(service);
        Service = service;

        // Desktop-only services are kept on laptops, so there is nothing to choose.
        AppliesHere = !service.DesktopOnly || !laptop;

        // Starts on only for non-optional services that apply here; a desktop-only service on a
        // laptop always starts off.
        IsChecked = InBasic && AppliesHere;
    }

    public PresetService Service { get; }

    /// <summary>The name, in a form a person can follow.</summary>
    public string DisplayName => Loc.T(Service.DisplayName);

    /// <summary>What it becomes.</summary>
    public string StartText => "→ " + Service.StartText;

    /// <summary>
    /// What stopping it costs, as a bulleted line.
    ///
    /// The model stores the phrase lower-cased so it reads after "loses".
    /// On a line of its own — the shape the rest of the app uses — it has to
    /// start as a sentence.
    /// </summary>
    public string Breaks => Sentence(Loc.T(Service.Loses));

    /// <summary>The advice for this service, translated.</summary>
    public string Advice => Loc.T(Service.Advice);

    /// <summary>
    /// Reads the untranslated advice, so the check holds whatever the display language.
    /// </summary>
    public bool IsRecommended =>
        Service.Advice.StartsWith("Recommended", StringComparison.Ordinal);

    /// <summary>
    /// Capitalises the first character and adds a full stop, e.g. "network sharing" becomes
    /// "Network sharing."; an empty phrase stays empty with no stop.
    /// </summary>
    private static string Sentence(string phrase)
        => phrase.Length == 0
            ? phrase
            : char.ToUpperInvariant(phrase[0]) + phrase[1..] + ".";

    /// <summary>
    /// Whether the toggle is on when the screen opens: every service the
    /// preset doesn't mark as optional.
    /// </summary>
    public bool InBasic => !Service.Optional;

    /// <summary>False for a desktop-only service on a laptop.</summary>
    public bool AppliesHere { get; }

    /// <summary>The toggle the user sees and an apply button reads.</summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    /// <summary>Whether the service is actually installed here.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTick), nameof(Note), nameof(HasNote))]
    public partial bool IsPresent { get; internal set; } = true;

    /// <summary>True once this row differs from where the screen opened it.</summary>
    [ObservableProperty]
    public partial bool IsChanged { get; internal set; }

    /// <summary>
    /// Whether the toggle takes it: the service applies here and is installed.
    /// </summary>
    public bool CanTick => AppliesHere && IsPresent;

    /// <summary>
    /// The laptop note wins over the not-installed note when both apply.
    /// </summary>
    public string? Note =>
        !AppliesHere ? Loc.T("Kept on laptops")
        : !IsPresent ? Loc.T("Not on this PC")
        : null;

    public bool HasNote => Note is not null;
}
