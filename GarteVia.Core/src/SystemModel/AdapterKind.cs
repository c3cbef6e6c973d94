namespace GarteVia.Core.SystemModel;

/// <summary>
/// The kind of network adapter.
/// </summary>
public enum AdapterKind
{
    Ethernet,
    /// <summary>Not the same settings as Ethernet, so the help must not conflate them.</summary>
    WiFi,
    /// <summary>
    /// Other covers any adapter that is neither Ethernet nor Wi-Fi.
    /// </summary>
    Other,
}
