using System.Collections.Immutable;
using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// <c>Win32PrioritySeparation</c>: how the scheduler splits a time slice between the foreground
/// window and everything in the background, how long a slice lasts, and whether that foreground
/// bonus is fixed or variable. Written as three bitfields, which is why the preset labels spell
/// the 6-bit hexadecimal value out rather than naming a feature.
/// </summary>
public sealed class Win32PriorityTweak : DeclarativeTweak
{
    /// <summary>The value this tweak writes.</summary>
    public const string ValueName = "Win32PrioritySeparation";

    /// <summary>The key it lives under.</summary>
    public static readonly RegistryPath Key = RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", RegistryViewKind.Native64);

    /// <summary>What Windows writes on a fresh install.</summary>
    public const uint WindowsDefault = 2;

    /// <summary>
    /// Preset values, each labelled with its plain reading and, where it has one, the setting
    /// that writes it.
    /// </summary>
    public static IReadOnlyList<TweakChoiceValue> Presets { get; } =
    [
        Preset(38, "the value \"Programs\" writes in Performance Options"),
        Preset(40, null),
        Preset(36, null),
        Preset(24, "the value \"Background services\" writes"),
        Preset(WindowsDefault, "Windows' default"),
    ];

    /// <summary>
    /// Typed values go through the same Parse as presets, so anything outside 0 to 63 gets no
    /// explanation.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Value",
        Presets,
        FreeForm: true,
        Hint: "Your own value: a number from 0 to 63, or hex such as 0x26.",
        Explain: o =>
        {
            // Text that cannot be parsed gives null, so no reading is shown for it.
            if (Parse(o) is not { } value)
            {
                return null;
            }
            return ExplainValue(value);
        });

    /// <inheritdoc/>
    public override TweakChoice Choice => ChoiceDefinition;

    /// <inheritdoc/>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [TargetPattern.For(Spec(WindowsDefault))];

    /// <inheritdoc/>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // An option that fails to parse yields no change; it never falls back to the current
        // value.
        if (context.Option is not null)
        {
            return Parse(context.Option) is { } value ? [Spec(value)] : [];
        }

        // Without an option, the value already there is kept unless it is Windows' default or out of range.
        if (context.Machine.Registry.Read(Key, ValueName).Value is not RegistryValue.DWord { Value: var before }
            || before == WindowsDefault || before > 63)
        {
            // A missing or non-DWord value, the default 2, or anything above 63 gives no change.
            return [];
        }
        // Writing the current value back again keeps a user's earlier custom value under this
        // tweak's control.
        return [Spec(before)];
    }

    /// <summary>The change for one value.</summary>
    public static RegistryValueChange Spec(uint value) => new(Key, ValueName, new RegistryValue.DWord(value));

    /// <summary>Reads a value the user typed: plain digits, or hexadecimal with a <c>0x</c> prefix.</summary>
    public static uint? Parse(string? text)
    {
        // Leading and trailing spaces are ignored; null, empty or blank text gives null.
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "+5" and "1,0" fail. A bare
        // "0x" fails as an empty hex number.
        var ok = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(s.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsed)
            : uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out parsed);

        // Above 63 sets bits outside the three two-bit fields, so it is refused. For example,
        // "0x26" becomes 38.
        return ok && parsed <= 63 ? parsed : null;
    }

    /// <summary>A one-line plain-English reading of a value.</summary>
    public static string Describe(uint value)
    {
        // Bits 4 and 5 give the slice length, bits 2 and 3 say fixed or variable, and bits 0 and 1
        // the boost. 38 is 10 01 10: short, variable, 3:1.
        var length = ((value >> 4) & 3) switch { 1 => "long", 2 => "short", _ => "Windows' default length (short)" };
        var variable = ((value >> 2) & 3) switch { 1 => "variable", 2 => "fixed", _ => "Windows' default (variable)" };
        // Both 2 and 3 in the low field read as 3:1.
        var boost = (value & 3) switch { 0 => "no extra CPU time for the window you're using", 1 => "2:1 boost for the window you're using", _ => "3:1 boost for the window you're using" };
        return string.Create(CultureInfo.InvariantCulture, $"0x{value:X2} ({value}): {Capitalise(length)} time slices, {variable}, {boost}.");
    }

    /// <summary>
    /// The same reading as <see cref="Describe(uint)"/>, but translated.
    /// </summary>
    public static string ExplainValue(uint value)
    {
        // This must stay in step with Describe(uint) field for field, or a preset label and a
        // typed value would read differently.
        var length = ((value >> 4) & 3) switch { 1 => Loc.T("Long time slices"), 2 => Loc.T("Short time slices"), _ => Loc.T("Windows' default length (short) time slices") };
        var variable = ((value >> 2) & 3) switch { 1 => Loc.T("variable"), 2 => Loc.T("fixed"), _ => Loc.T("Windows' default (variable)") };
        var boost = (value & 3) switch { 0 => Loc.T("no extra CPU time for the window you're using"), 1 => Loc.T("2:1 boost for the window you're using"), _ => Loc.T("3:1 boost for the window you're using") };
        return Loc.T($"0x{value:X2} ({value}): {length}, {variable}, {boost}.");
    }

    /// <summary>
    /// The note goes just before the first colon, so 24 reads "0x18 (24) – the value ... writes:
    /// Long time slices, ...".
    /// </summary>
    private static TweakChoiceValue Preset(uint value, string? note)
    {
        var described = Describe(value);
        return new TweakChoiceValue(value.ToString(CultureInfo.InvariantCulture), note is null ? described : $"{described[..described.IndexOf(':', StringComparison.Ordinal)]} – {note}:{described[(described.IndexOf(':', StringComparison.Ordinal) + 1)..]}");
    }

    /// <summary>
    /// An empty string is returned unchanged, so s[0] is never read on it.
    /// </summary>
    private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
