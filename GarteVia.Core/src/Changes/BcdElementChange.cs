using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>Sets one element of the running boot entry, {current}; a null <paramref name="Desired"/> deletes it.</summary>
public sealed record BcdElementChange(uint Element, BcdValueType Type, ulong? Desired, string Alias) : ChangeSpec
{
    public override string Kind => "bcd.element";
    public override string TargetKey => $"bcd.element:{Element:X8}".ToUpperInvariant();
}
