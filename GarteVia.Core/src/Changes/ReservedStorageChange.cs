/*
 * Models reserved storage as an on/off change: the record names its kind and a single machine-wide
 * target, and the handler reads and writes the setting through the machine's storage reader and
 * writer.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// Turning the 7 GB Windows reserves for updates off frees it to use.
/// </summary>
public sealed record ReservedStorageChange : ToggleChange
{
    public const string KindName = "storage.reserved";

    public ReservedStorageChange(bool Enabled) : base(Enabled) { }

    public override string Kind => KindName;

    /// <summary>
    /// Uppercased to "STORAGE.RESERVED:SYSTEM"; the key carries no per-user or per-drive part.
    /// </summary>
    public override string TargetKey => $"{KindName}:SYSTEM".ToUpperInvariant();
}

public sealed class ReservedStorageHandler : ToggleHandler<ReservedStorageChange>
{
    public override string Kind => ReservedStorageChange.KindName;
    protected override string What => Loc.T("Reserved storage");

    protected override bool? Read(IMachineReader machine) => machine.Storage.ReadReservedStorage();
    protected override void Write(IMachineWriter writer, bool enabled) => writer.Storage.SetReservedStorage(enabled);
    protected override ReservedStorageChange Create(bool enabled) => new(enabled);
}
