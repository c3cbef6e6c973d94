using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// A value a tweak's setting can be changed to: the value, its label, an optional preview, and
/// whether its checkbox starts unticked.
/// </summary>
public sealed record TweakChoiceValue(
    string Value,
    string Label,
    string? Preview = null,
    bool StartsUnticked = false);

/// <summary>
/// What is asked before applying a tweak that has a value to choose.
///
/// A choice offers presets (<see cref="Values"/>), may accept free-form input validated by
/// <see cref="IsValid"/>, or may accept several presets at once (<see cref="MultiSelect"/>), joined
/// with <see cref="Separator"/>.
/// </summary>
/// <param name="Values">The presets.</param>
public sealed record TweakChoice(
    string Label,
    IReadOnlyList<TweakChoiceValue> Values,
    bool FreeForm = false,
    Func<string, bool>? IsValid = null,
    string? Hint = null,
    bool MultiSelect = false,
    Func<string, string?>? Explain = null)
{
    /// <summary>Separates the picked values of a <see cref="MultiSelect"/> choice.</summary>
    public const char Separator = ';';
    /// <summary>True for the editable-box-with-presets shape: free-form, not multi-select, and with
    /// presets.</summary>
    public bool HasPresetsAndCustom => FreeForm && !MultiSelect && Values.Count > 0;

    /// <summary>What the value means where that isn't the value itself.</summary>
    public Func<string, string?>? Explain { get; init; } = Explain;

    /// <summary>Finds the preset matching a value, case-insensitively. For free-form choices a valid
    /// value that matches no preset is returned as its own value; an empty or invalid one gives null.
    /// For a <see cref="MultiSelect"/> choice the picked presets are joined into one value, or null
    /// when none are picked.</summary>
    public TweakChoiceValue? Find(string? value)
    {
        // A multi-select is resolved as a list of presets, so FreeForm and IsValid aren't
        // consulted on this path.
        if (MultiSelect)
        {
            var present = Picked(value);
            // Picked returns empty when any part is unknown, so one bad part rejects the whole
            // value.
            if (present.Count == 0)
                return null;
            // Rebuilt from the presets' own spelling and order, so "b; A" on presets A, B becomes
            // "A;B".
            var result = Join(present.Select(p => p.Value));
            return new TweakChoiceValue(result,
                Loc.T($"{present.Count} of {Values.Count}"));
        }

        // Null never matches a preset, so a null value gives null for a fixed choice.
        var preset = Values.FirstOrDefault(v => string.Equals(v.Value, value, StringComparison.OrdinalIgnoreCase));
        if (!FreeForm)
            return preset;

        // A missing IsValid accepts any non-blank text; only an explicit false rejects it.
        if (string.IsNullOrWhiteSpace(value) || IsValid?.Invoke(value) == false)
            return null;
        // A matching preset is returned with its own casing and label; otherwise the typed text
        // becomes both value and label.
        return preset ?? new TweakChoiceValue(value, value);
    }

    /// <summary>The presets a multi-select's value is made of, in the presets' order: never null,
    /// empty when the value is empty or any of its parts isn't a preset.</summary>
    public IReadOnlyList<TweakChoiceValue> Picked(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<TweakChoiceValue>();
        // Trimming and dropping empty parts lets "A; ;B;" count as the two parts A and B.
        var parts = value.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Any(p => !Values.Any(v => string.Equals(v.Value, p, StringComparison.OrdinalIgnoreCase))))
            return Array.Empty<TweakChoiceValue>();
        // Walks the presets rather than the parts, so the result follows preset order and a part
        // given twice appears once.
        return [.. Values.Where(v => parts.Contains(v.Value, StringComparer.OrdinalIgnoreCase))];
    }

    /// <summary>Joins a multi-select's picked values into one string.</summary>
    public static string Join(IEnumerable<string> values) =>
        string.Join(Separator, values);

    /// <summary>
    /// Why a submitted value isn't accepted, handed back as a refusal.
    /// </summary>
    public string? Refusal(string value) =>
        MultiSelect
            ? Loc.T($"'{value}' isn't a list of the choices (separate them with {Separator}): {string.Join(", ", Values.Select(v => v.Value))}.")
            : !FreeForm
                ? Loc.T($"'{value}' isn't one of the choices: {string.Join(", ", Values.Select(v => v.Value))}.")
                : Loc.T($"'{value}' isn't a valid {Loc.T(Label).ToLowerInvariant()}.") + (Hint is null ? string.Empty : " " + Loc.T(Hint));
}
