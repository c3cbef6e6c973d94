namespace GarteVia.Presentation.Pages;

/// <summary>A page that can ask the window to open a destination other than itself.</summary>
public interface IRequestsNavigation
{
    /// <summary>
    /// The string names the destination the page asks the window to open.
    /// </summary>
    event EventHandler<string>? NavigateRequested;
}
