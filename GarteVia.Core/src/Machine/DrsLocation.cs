namespace GarteVia.Core.Machine;

/// <summary>Where NVIDIA's driver database takes a setting's value from (NVDRS_SETTING_LOCATION).</summary>
public enum DrsLocation
{
    ThisProfile,
    GlobalProfile,
    BaseProfile,
    Default,
}
