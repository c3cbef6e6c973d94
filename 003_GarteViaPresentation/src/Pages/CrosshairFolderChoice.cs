namespace GarteVia.Presentation.Pages;

public sealed class CrosshairFolderChoice
{
}
