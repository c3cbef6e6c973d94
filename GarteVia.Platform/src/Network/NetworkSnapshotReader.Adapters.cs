using GarteVia.Core.SystemModel;

namespace GarteVia.Platform.Network;

internal static partial class NetworkSnapshotReader
{
    // InterfaceAndOperStatusFlags bits (netioapi.h).
    const byte HardwareInterface = 0x1, FilterInterface = 0x2, ConnectorPresent = 0x4;

    /// <summary>
    /// Every adapter in the interface table, hidden ones included, as Get-NetAdapter -IncludeHidden
    /// lists them; null when the table can't be read.
    /// </summary>
    static unsafe IReadOnlyList<AdapterFacts>? Adapters()
    {
        MibIfTable2* table;
        // Level 0 is MibIfTableNormal.
        if (GetIfTable2Ex(0, &table) != 0) return null;
        try
        {
            var rows = (MibIfRow2*)((byte*)table + 8);
            var adapters = new List<AdapterFacts>();
            for (var i = 0; i < table->NumEntries; i++)
            {
                var row = rows + i;
                // Loopback, and the filter layers stacked on each card, aren't adapters of their own.
                if (row->Type == SoftwareLoopback || (row->InterfaceAndOperStatusFlags & FilterInterface) != 0) continue;
                adapters.Add(new AdapterFacts
                {
                    InterfaceGuid = row->InterfaceGuid,
                    InterfaceIndex = (int)row->InterfaceIndex,
                    Name = new string(row->Alias),
                    Description = new string(row->Description),
                    Status = Status(row),
                    PnpDeviceId = PnpInstance(row->InterfaceGuid),
                    NdisPhysicalMedium = row->PhysicalMediumType,
                    // No connector means no card behind it, which is what Get-NetAdapter calls virtual.
                    Virtual = (row->InterfaceAndOperStatusFlags & ConnectorPresent) == 0,
                    HardwareInterface = (row->InterfaceAndOperStatusFlags & HardwareInterface) != 0,
                });
            }
            return adapters;
        }
        finally
        {
            FreeMibTable(table);
        }
    }
}
