using GarteVia.Core.Abstractions;
using System;

namespace GarteVia.Core.Changes;

/// <summary>
/// A single registry value set to a typed value; <c>Desired</c> null means "absent" (the
/// combo is turned off by deleting the value).
/// </summary>
public sealed record RegistryValueChange(
    RegistryPath Key,
    string ValueName,
    RegistryValue? Desired) : ChangeSpec
{
    public const string KindName = "registry.value";

    public override string Kind => KindName;

    /// <summary>
    /// Upper-cased so specs that differ only in case share one target key.
    /// </summary>
    public override string TargetKey
        => $"{KindName}:{Key}\\{ValueName}".ToUpperInvariant();

    /// <summary>
    /// Only HKEY_CURRENT_USER keys count as per-user; every other root is machine-wide.
    /// </summary>
    public override bool IsPerUser => Key.Root == RegistryRoot.CurrentUser;
}
