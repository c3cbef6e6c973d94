namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The Start values a service preset can switch a service to, as Windows stores them under the
/// service's key.
/// </summary>
public static class ServiceStart
{
    /// <summary>The service starts only when something needs it.</summary>
    public const uint Manual = 3;

    /// <summary>The service never starts.</summary>
    public const uint Disabled = ServiceStartTweak.Disabled;
}
