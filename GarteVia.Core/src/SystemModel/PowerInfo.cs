using System;

namespace GarteVia.Core.SystemModel
{
    /// <summary>
    /// Power state: the active scheme GUID plus its name, whether the machine
    /// uses Modern Standby, and whether it runs on battery.
    /// </summary>
    public sealed record PowerInfo(
        Guid? ActiveScheme,
        string? ActiveSchemeName,
        bool IsModernStandby,
        bool OnBattery);
}
