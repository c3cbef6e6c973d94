using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// A tweak that is nothing but plain data: "set these registry values". Declared for the
/// engine through <see cref="DeclaredTargets"/>.
/// </summary>
public sealed class RegistryTweak : DeclarativeTweak
{
    public required IReadOnlyList<RegistryValueChange> Values { get; init; }

    public override IReadOnlyList<TargetPattern> DeclaredTargets => [..
        Values.Select(TargetPattern.For)];

    /// <summary>
    /// The same list is returned for every context; nothing is read from the machine first.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) => Values;

    /// <summary>
    /// Keys parse in the native 64-bit view, so a 32-bit process still writes the same keys a
    /// 64-bit one would.
    /// </summary>
    public static RegistryValueChange DWord(string key, string name, uint value) => new(
        RegistryPath.Parse(key, RegistryViewKind.Native64), name, new RegistryValue.DWord(value));

    public static RegistryValueChange Str(string key, string name, string value) => new(
        RegistryPath.Parse(key, RegistryViewKind.Native64), name, new RegistryValue.Str(value));
}
