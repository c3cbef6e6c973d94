namespace GarteVia.Core.SystemModel;

/// <summary>Operating-system snapshot.</summary>
public sealed record OsFacts
{
    /// <summary>
    /// Build and Ubr stay 0 when unset.
    /// </summary>
    public int Build { get; init; }
    public int Ubr { get; init; }

    /// <summary>DisplayVersion.</summary>
    public string? DisplayVersion { get; init; }

    /// <summary>EditionID, e.g. Professional, Enterprise, EnterpriseS, ServerStandard.</summary>
    public string? EditionId { get; init; }

    /// <summary>1 = Workstation, 2 = Domain Controller, 3 = Server.</summary>
    public int ProductType { get; init; } = 1;
    public bool SMode { get; init; }
}
