namespace GarteVia.Presentation.Pages;

/// <summary>Which hardware panel is meant.</summary>
public enum HardwarePanelKind
{
    /// <summary>
    /// Gpu is zero, so a default value means the GPU panel.
    /// </summary>
    Gpu = 0,
    Cpu = 1,
    Ram = 2,
    Storage = 3
}
