namespace GarteVia.Core.Actions;

/// <summary>What renewing the address did.</summary>
public enum DhcpOutcome
{
    Renewed,
    FixedIp,
    Failed,
}
