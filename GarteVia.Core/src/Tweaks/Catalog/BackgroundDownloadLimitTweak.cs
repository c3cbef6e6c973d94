using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Sets the share of connection speed Delivery Optimization may use for background
/// downloads. Microsoft's <c>DOPercentageMaxBackgroundBandwidth</c> policy has no
/// Windows default, so by default Delivery Optimization uses as much of the connection
/// as it wants when downloading updates in the background: capping it stops a Windows
/// Update or a game download from crowding out whatever else is using the network.
/// Microsoft documents the policy, which is what this writes, as HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization.
/// </summary>
public sealed class BackgroundDownloadLimitTweak : DeclarativeTweak
{
    /// <summary>The value Delivery Optimization reads to cap background bandwidth, as a percentage.</summary>
    public const string ValueName = "DOPercentageMaxBackgroundBandwidth";

    /// <summary>The key Delivery Optimization reads its policies from.</summary>
    public static readonly RegistryPath Key = RegistryPath.Parse(
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", RegistryViewKind.Native64);

    /// <summary>
    /// The option values are the plain strings that Describe parses. Adding a percentage here also
    /// means adding it to the allowed set in Describe, or the new choice writes nothing.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Limit background downloads to",
        [
            new TweakChoiceValue("25", "25 % of your connection"),
            new TweakChoiceValue("50", "50 % of your connection"),
            new TweakChoiceValue("75", "75 % of your connection"),
        ],
        FreeForm: false);

    /// <inheritdoc />
    public override TweakChoice? Choice => ChoiceDefinition;

    /// <inheritdoc />
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [TargetPattern.For(new RegistryValueChange(Key, ValueName, null))];

    /// <inheritdoc />
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // The picker only offers these three, but the option comes from a saved profile
        // too: only accept those and write nothing otherwise, rather than writing an
        // arbitrary string.
        if (!uint.TryParse(context.Option, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var percent) ||
            percent is not (25u or 50u or 75u))
        {
            // Any option outside 25, 50 or 75 yields no change at all. That includes a null or
            // empty option, a sign, whitespace or a decimal point, since NumberStyles.None accepts
            // digits only.
            return [];
        }

        // The parsed number is written as-is as a DWORD percentage. For example, option "50"
        // writes 50.
        return [new RegistryValueChange(Key, ValueName, new RegistryValue.DWord(percent))];
    }
}
