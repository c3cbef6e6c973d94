using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// One Select card.
/// </summary>
public sealed record QuickPick(
    string Key,
    QuickGroup Group,
    string Icon,
    string Name,
    string Reason,

    /// <summary>Every tweak this card covers.</summary>
    IReadOnlyList<TweakId> Changes,
    bool OnByDefault,

    /// <summary>
    /// The tier for a card that can only open a plan. It is null for a card that has a switch.
    /// </summary>
    TweakTier? NeedsPlan = null,

    /// <summary>How many settings a plan-only card covers.</summary>
    int LockedCount = 0,

    /// <summary>
    /// Every tweak this card covers already matches what Select would apply, so the card
    /// has no switch.
    /// </summary>
    bool AlreadyOn = false,

    /// <summary>The card covers more than one switch.</summary>
    bool Several = false,

    /// <summary>
    /// Whether this card is on could not be read, so the card has no switch.
    /// </summary>
    bool Unknown = false,

    /// <summary>What kind of card this is.</summary>
    QuickPickKind Kind = QuickPickKind.Switch,

    /// <summary>The option each tweak opens on, for a card that sets one. It is null otherwise.</summary>
    IReadOnlyDictionary<TweakId, string>? Options = null,

    /// <summary>What to do, in order, for a card that lists steps.</summary>
    IReadOnlyList<string>? Steps = null,

    /// <summary>What to change by hand, for a card that asks for a manual change.</summary>
    ManualSetting? Manual = null)
{
    /// <summary>The card shows a plain switch: none of the other states hold and it names at least one tweak.</summary>
    public bool IsSwitch => Kind == QuickPickKind.Switch && NeedsPlan is null && !AlreadyOn && !Unknown
        && Changes.Count > 0;

    /// <summary>How many switches this card is about: the locked count for a plan-only
    /// card, and every tweak the card names otherwise.</summary>
    public int Count => NeedsPlan is not null ? LockedCount : Changes.Count;

    /// <summary>
    /// The wording follows Count, so 1 gives "1 setting" and 3 gives "3 settings".
    /// </summary>
    public string CountText => Loc.T(Count, $"{Count} setting", $"{Count} settings");
}
