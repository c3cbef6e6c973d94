namespace GarteVia.Core.Machine;

/// <summary>
/// The fixed identity of the BCD elements this app reads. The values are the documented identifiers
/// in Microsoft's BCD reference - named constants with a citation, not magic values.
/// </summary>
public static class BcdElements
{
    /// <summary>The running loader entry, {current}. Every element this app shows or changes is on this one entry.</summary>
    public static readonly Guid CurrentLoader = new("fa926493-6f1c-4193-a414-58f0b2456d1e");

    /// <summary>The hypervisor launch type: Off or Auto. A change takes effect after a restart.</summary>
    public const uint HypervisorLaunchType = 0x250000F0u;

    /// <summary>Keep the kernel's regular timer tick (the bcdedit switch is disabledynamictick). A change takes effect after a restart.</summary>
    public const uint DisableDynamicTick = 0x260000A5u;
}

/// <summary>One BCD element as read from a boot entry: whether it exists, and its integer or boolean value.</summary>
public sealed record BcdElementReading(
    Guid ObjectId,
    bool Exists,
    ulong? Integer,
    bool? Boolean);

/// <summary>What was read from the boot configuration. Available false means the read failed (see Error); an element that simply is not there is a normal answer too (null below) and means the Windows default.</summary>
public sealed record BootConfigReading(
    bool Available,
    ulong? HypervisorLaunchType,
    bool? DisableDynamicTick,
    string? Error = null)
{
    /// <summary>A reading that failed.</summary>
    public static BootConfigReading Unavailable(string error) => new(false, null, null, error);

    /// <summary>
    /// 0 and 1 are the only values named; any other stored value is shown as-is rather than hidden.
    /// </summary>
    public string HypervisorText => HypervisorLaunchType switch
    {
        null => "not set (Windows default)",
        0 => "Off",
        1 => "Auto",
        var other => $"unknown value {other}",
    };

    /// <summary>
    /// The element disables the tick, so true reads "disabled" and false reads "enabled".
    /// </summary>
    public string DynamicTickText => DisableDynamicTick switch
    {
        null => "not set (Windows default)",
        true => "disabled",
        false => "enabled",
    };
}
