namespace GarteVia.Core.Crosshair;

/// <summary>What aiming down sights does to the crosshair.</summary>
public enum CrosshairAimAction
{
    Nothing,
    Hide,
    Switch,
}
