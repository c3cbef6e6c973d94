/*
 * Presents one saved custom profile as a card: the display text reads the profile directly, and
 * the apply, delete and copy commands each pass that profile to a callback supplied at
 * construction, so the owning page does the actual work.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using CommunityToolkit.Mvvm.Input;
using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Wraps a single <see cref="CustomProfile"/> with presentation-only helpers
/// (the formatted "8 tweaks · saved 17 May 2026" line shown under the name,
/// and whether a copy action is available).
/// </summary>
public sealed partial class CustomProfileCardViewModel
{
    private readonly CustomProfile _profile;
    private readonly Func<CustomProfile, Task> _apply;
    private readonly Func<CustomProfile, Task> _delete;
    /// <summary>
    /// Optional; when null, CanCopy is false and CopyCode does nothing.
    /// </summary>
    private readonly Action<CustomProfile>? _copy;

    public CustomProfileCardViewModel(
        CustomProfile profile,
        Func<CustomProfile, Task> apply,
        Func<CustomProfile, Task> delete,
        Action<CustomProfile>? copy = null)
    {
        _profile = profile;
        _apply = apply;
        _delete = delete;
        _copy = copy;
    }

    public CustomProfile Profile => _profile;

    public string Name => _profile.Name;

    /// <summary>
    /// The date suffix is added only when SavedUtc is later than DateTimeOffset.MinValue, so a
    /// profile without a recorded save time shows just the tweak count.
    /// </summary>
    public string CountText => string.Concat(
        T(_profile.TweakIds.Count, $"{_profile.TweakIds.Count} tweak", $"{_profile.TweakIds.Count} tweaks"),
        _profile.SavedUtc > DateTimeOffset.MinValue
            ? " · " + T($"saved {_profile.SavedUtc.ToLocalTime().ToString(T("d MMM yyyy"), Loc.DateCulture)}")
            : string.Empty);

    [RelayCommand]
    private Task ApplyAsync() => _apply(_profile);

    [RelayCommand]
    private Task DeleteAsync() => _delete(_profile);

    public bool CanCopy => _copy is not null;

    [RelayCommand]
    private void CopyCode() => _copy?.Invoke(_profile);
}
