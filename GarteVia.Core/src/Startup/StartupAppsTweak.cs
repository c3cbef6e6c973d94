using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Startup;

/// <summary>
/// One startup switch, as the startup tweak's option: the StartupApproved key and value of the
/// program, whether it is turned on, and when (a Windows file time).
/// </summary>
public sealed record StartupToggle(string Key, string Value, bool Enable, long At)
{
    /// <summary>"on" or "off", the time, the key and the value, joined by '|'; the value goes last
    /// because a value name may itself hold a '|'.</summary>
    public string ToOption() =>
        string.Join('|', Enable ? "on" : "off", At.ToString(CultureInfo.InvariantCulture), Key, Value);

    /// <summary>The toggle an option holds, or null when it isn't one or names a key no startup
    /// switch writes to.</summary>
    public static StartupToggle? Parse(string? option)
    {
        var parts = option?.Split('|', 4);
        if (parts is not { Length: 4 } || parts[0] is not ("on" or "off") || parts[3].Length == 0
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var at)
            || !StartupApps.ApprovalKeys.Any(k => string.Equals(k.ToString(), parts[2], StringComparison.OrdinalIgnoreCase)))
            return null;
        return new StartupToggle(parts[2], parts[3], parts[0] == "on", at);
    }
}

/// <summary>
/// Turns one startup program off or back on, the way Task Manager does: its record under
/// Explorer\StartupApproved is rewritten and its own Run entry or shortcut is left alone.
/// Turning a program back on is free in every plan.
/// </summary>
public sealed class StartupAppsTweak : DeclarativeTweak
{
    private static readonly TweakChoice ChoiceDefinition = new(
        "Program", [], true,
        o => StartupToggle.Parse(o) is not null,
        "Pick a program on the Startup apps page.");

    public override TweakChoice Choice => ChoiceDefinition;

    /// <inheritdoc/>
    public override TweakTier TierFor(string? option) =>
        StartupToggle.Parse(option) is { Enable: true } ? TweakTier.Free : Tier;

    /// <summary>Any value under the StartupApproved keys; value names may hold a backslash.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. StartupApps.ApprovalKeys.Select(k => new TargetPattern($"registry.value:{k}\\**".ToUpperInvariant()))];

    /// <summary>One change for the toggle in the option; none without one.</summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        StartupToggle.Parse(context.Option) is { } toggle
            ? [new RegistryValueChange(RegistryPath.Parse(toggle.Key, RegistryViewKind.Native64), toggle.Value,
                StartupApps.Approval(toggle.Enable, toggle.At))]
            : [];
}
