namespace GarteVia.Presentation.Services;

/// <summary>What kind of toast is shown.</summary>
public enum ToastKind
{
    /// <summary>
    /// Success is zero, so a default ToastKind shows as success, not info.
    /// </summary>
    Success = 0,
    Info = 1,
    Warning = 2,
    Error = 3
}

/// <summary>The app-wide toast surface.</summary>
public interface IToastService
{
    /// <summary>
    /// Takes a kind, title and message together; each call shows one toast.
    /// </summary>
    void Show(ToastKind kind, string title, string message);
}
