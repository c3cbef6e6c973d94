namespace GarteVia.Presentation.Pages;

public sealed class CrosshairPositionChip
{
}
