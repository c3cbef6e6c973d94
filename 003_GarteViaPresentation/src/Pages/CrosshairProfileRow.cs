namespace GarteVia.Presentation.Pages;

public sealed class CrosshairProfileRow
{
}
