namespace GarteVia.Presentation.Services;

/// <summary>Whether the window is active.</summary>
public interface IWindowActivity
{
    /// <summary>Whether the window is active.</summary>
    bool IsActive { get; }

    /// <summary>True while the window is minimised.</summary>
    bool IsMinimized { get; }

    /// <summary>
    /// Raised when IsActive or IsMinimized may have changed.
    /// </summary>
    event EventHandler? Changed;
}
