namespace GarteVia.Presentation.Pages;

/// <summary>A page that loads what it shows when it is opened.</summary>
public interface ILoadsWhenShown
{
    /// <summary>
    /// Called when the page is opened, so each opening loads afresh.
    /// </summary>
    Task LoadAsync();
}
