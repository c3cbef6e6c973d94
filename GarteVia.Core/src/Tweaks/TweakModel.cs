using System.Text.RegularExpressions;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// Display tiers from the product plan.
/// </summary>
public static class TweakTiers
{
    /// <summary>
    /// Normal tier from the tweak's risk — <see cref="Risk.Safe"/> is
    /// <see cref="TweakTier.Free"/>, <see cref="Risk.Moderate"/> is
    /// <see cref="TweakTier.Plus"/>, anything else is
    /// <see cref="TweakTier.Premium"/>. Use this instead of switching by hand.
    /// </summary>
    public static TweakTier ByRisk(Risk risk) => risk switch
    {
        Risk.Safe => TweakTier.Free,
        Risk.Moderate => TweakTier.Plus,
        _ => TweakTier.Premium,
    };

    /// <summary>The tier's display name.</summary>
    public static string Display(this TweakTier tier) => tier.ToString();
}

/// <summary>
/// A strongly typed tweak id such as <c>inet.e1e-interrupt-moderation</c>.
/// Ids are lowercase-kebab, and the prefix (<c>inet</c>) repeats the section.
/// </summary>
public readonly partial record struct TweakId
{
    /// <summary>The fixed prefixes that ids may start with (the section).</summary>
    public static readonly IReadOnlyList<string> Prefixes =
        ["fps", "input", "net", "inet", "high", "game", "app", "gen", "hw", "adv", "fix"];

    /// <summary>
    /// The constructor is private so that every id goes through TryParse and its check.
    /// </summary>
    private TweakId(string value) => Value = value;

    /// <summary>Creates an id from text, or throws on a malformed one.</summary>
    /// <exception cref="FormatException">The text is not a valid tweak id.</exception>
    public static TweakId Parse(string text)
        => TryParse(text, out TweakId id) ? id : throw new FormatException($"'{text}' is not a valid tweak ID.");

    /// <summary>Tries to create an id from text; the text is trimmed and lowercased.</summary>
    public static bool TryParse(string? text, out TweakId id)
    {
        // The out value is cleared first so every false return hands back the default id rather
        // than a partly built one.
        id = default;
        // A null input counts as malformed, so TryParse returns false here and Parse throws
        // FormatException rather than a null-argument error.
        if (text is null)
        {
            return false;
        }

        // Trimming and lowercasing come before the match, so " NET.Foo " is stored as "net.foo";
        // invariant casing keeps the result the same under any current culture.
        string value = text.Trim().ToLowerInvariant();
        if (!Pattern().IsMatch(value))
        {
            return false;
        }

        // This is the only path that builds an id, so every non-default TweakId holds text that
        // passed the pattern above.
        id = new TweakId(value);
        return true;
    }

    /// <summary>The lowercase-kebab id text.</summary>
    public string Value { get; }

    /// <summary>The id prefix — the section.</summary>
    public string Prefix => Value[..Value.IndexOf('.', StringComparison.Ordinal)];

    /// <summary>
    /// A default TweakId never went through TryParse and has a null Value, so this returns the
    /// empty string instead of null; Prefix has no such guard.
    /// </summary>
    public override string ToString() => Value ?? string.Empty;

    /// <summary>
    /// The prefix list is repeated here and in Prefixes, so a new section must be added to both or
    /// ids with it fail to parse. Hyphens may only join non-empty runs of letters and digits:
    /// "net.a-b" matches, while "net.-a", "net.a-" and "net.a--b" do not, and there is exactly one
    /// dot.
    /// </summary>
    [GeneratedRegex(@"^(fps|input|net|inet|high|game|app|gen|hw|adv|fix)\.[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}

/// <summary>
/// The app's navigation tabs, in product order. The models only need
/// to know which page a tab belongs to.
/// </summary>
public static class TweakTabs
{
    /// <summary>
    /// The tab's page key — General, Hardware, Advanced, Network or Debloat.
    /// <see cref="TweakTab.None"/> has no page key.
    /// </summary>
    public static string? Page(this TweakTab tab) => tab switch
    {
        TweakTab.None => null,
        TweakTab.GeneralCore or TweakTab.GeneralPower or TweakTab.GeneralPrivacy
            or TweakTab.GeneralQualityOfLife or TweakTab.GeneralApps or TweakTab.GeneralPowerPlan
            => "general",
        TweakTab.HardwareGpu or TweakTab.HardwarePotato or TweakTab.HardwareCpu
            or TweakTab.HardwareRam or TweakTab.HardwarePeripherals or TweakTab.HardwareStorage
            => "hardware",
        TweakTab.AdvancedSecurity or TweakTab.AdvancedMsi or TweakTab.AdvancedTimer or TweakTab.AdvancedExperimental
            => "advanced",
        TweakTab.DebloatServices => "debloat",
        _ => "network",
    };

    /// <summary>The page title ("General" / "Hardware" / "Advanced" / "Network" / "Debloat").</summary>
    public static string PageTitle(this TweakTab tab) => Page(tab) switch
    {
        "general" => "General",
        "hardware" => "Hardware",
        "advanced" => "Advanced",
        "network" => "Network",
        "debloat" => "Debloat",
        _ => string.Empty,
    };

    /// <summary>
    /// The tab's section name within its page ("Core", "Power plan" …).
    /// </summary>
    public static string Display(this TweakTab tab) => tab switch
    {
        TweakTab.GeneralCore => "Core",
        TweakTab.GeneralPower => "Power",
        TweakTab.GeneralPrivacy => "Privacy",
        TweakTab.GeneralQualityOfLife => "Quality of life",
        TweakTab.GeneralApps => "Apps",
        TweakTab.GeneralPowerPlan => "Power plan",
        TweakTab.HardwareGpu => "GPU",
        TweakTab.HardwarePotato => "Potato graphics",
        TweakTab.HardwareCpu => "CPU",
        TweakTab.HardwareRam => "RAM",
        TweakTab.HardwarePeripherals => "Peripherals",
        TweakTab.HardwareStorage => "Storage",
        TweakTab.AdvancedSecurity => "Security",
        TweakTab.AdvancedMsi => "MSI Mode",
        TweakTab.AdvancedTimer => "Timer Resolution",
        TweakTab.AdvancedExperimental => "Experimental",
        TweakTab.NetworkTweaks => "Tweaks",
        TweakTab.NetworkAdapter => "Adapter Tuner",
        TweakTab.DebloatServices => "Services",
        _ => string.Empty,
    };

    /// <summary>
    /// The tab's header text in full: "<c>Page › Section</c>" (for example
    /// "General › Power plan") on a real tab, or the empty string for
    /// <see cref="TweakTab.None"/>.
    /// </summary>
    public static string Where(this TweakTab tab)
        => tab is TweakTab.None
            ? string.Empty
            : tab.PageTitle() + " › " + tab.Display();
}

/// <summary>
/// Why a tweak applies on this PC (or does not). A tweak that is not supported
/// is a normal, displayable outcome.
/// </summary>
public sealed record Applicability(
    bool IsApplicable,
    string? Reason)
{
    /// <summary>Not applicable on this PC, with why.</summary>
    public static Applicability No(string reason) => new(false, reason);

    /// <summary>Readable as a plain yes/no inside conditions; <c>null</c> reads as no.</summary>
    public static implicit operator bool(Applicability? a) => a?.IsApplicable == true;

    /// <summary>One shared "applies" value — a fresh record with the same members
    /// is equal to it.</summary>
    public static Applicability Yes { get; } = new(true, null);
}

/// <summary>
/// One side effect of a tweak: its kind and its text.
/// </summary>
public sealed record SideEffect(SideEffectKind Kind, string Text);

/// <summary>
/// What a tweak changes, why, how to undo it, and what side effects to expect.
/// </summary>
public sealed record TweakDetails(
    string WhatItChanges,
    string Why,
    string HowToUndo,
    IReadOnlyList<SideEffect> SideEffects,
    string? HonestyNote = null);

/// <summary>A tweak's current state, as probed on this PC.</summary>
public sealed record TweakStatus(
    TweakStatusKind Kind,
    string? Detail = null)
{
    /// <summary>A not-supported status with the reason why.</summary>
    public static TweakStatus NotSupported(string reason) => new(TweakStatusKind.NotSupported, reason);

    /// <summary>An unknown status with its error text.</summary>
    public static TweakStatus Unknown(string error) => new(TweakStatusKind.Unknown, error);

    /// <summary>The user-facing words for this state, e.g. "Applied – restart needed".</summary>
    public string Display => Kind switch
    {
        TweakStatusKind.NotSupported => GarteVia.Core.Localization.Loc.T("Not supported on this PC"),
        TweakStatusKind.NotApplied => GarteVia.Core.Localization.Loc.T("Not applied"),
        TweakStatusKind.Applied => GarteVia.Core.Localization.Loc.T("Applied"),
        TweakStatusKind.AppliedRestartPending => GarteVia.Core.Localization.Loc.T("Applied – restart needed"),
        TweakStatusKind.AlreadySetByWindows => GarteVia.Core.Localization.Loc.T("Already set on this PC"),
        TweakStatusKind.Partial => GarteVia.Core.Localization.Loc.T("Partially applied"),
        TweakStatusKind.ChangedOutsideApp => GarteVia.Core.Localization.Loc.T("Changed outside the app"),
        TweakStatusKind.ManagedByPolicy => GarteVia.Core.Localization.Loc.T("Managed by your organisation"),
        TweakStatusKind.NeedsAttention => GarteVia.Core.Localization.Loc.T("Needs attention"),
        _ => GarteVia.Core.Localization.Loc.T("Unknown"),
    };
}
