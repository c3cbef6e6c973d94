using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace GarteVia.Presentation.Updates;

/// <summary>
/// One line of the updater overlay's step list.
/// <para>
/// The row projects its coarse <see cref="State"/> into ready-made bool properties, so the view
/// only has to bind, and a new row state means editing one place instead of every consumer.
/// </para>
/// </summary>
public sealed partial class UpdateStepRow : ObservableObject
{
    /// <summary>
    /// State is a plain string compared by exact, case-sensitive match, so any value other than the
    /// four lowercase names leaves all four flags false; the attribute re-raises change for each
    /// flag because they are computed, not stored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDone), nameof(IsActive), nameof(IsPending), nameof(IsFailed))]
    public partial string State { get; set; } = "pending"; // pending | active | done | failed

    [ObservableProperty] public partial string Text { get; set; } = string.Empty;

    /// <summary>Determinate progress; negative hides the bar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    public partial double Progress { get; set; } = -1;

    [ObservableProperty] public partial string ProgressText { get; set; } = string.Empty;

    /// <summary>Lets the renderer bind the bar's visibility to a bool like everything else.</summary>
    public bool ShowProgress => Progress >= 0;

    /// <summary>
    /// At most one of these four flags is true at a time.
    /// </summary>
    public bool IsDone => State == "done";
    public bool IsActive => State == "active";
    public bool IsPending => State == "pending";
    public bool IsFailed => State == "failed";
}
