namespace GarteVia.Core.Debloat;

/// <summary>What the app says about one program that starts with Windows.</summary>
public enum AutorunAdvice
{
    Keep,
    YourChoice,
    SafeToTurnOff,
    CheckFirst,
}
