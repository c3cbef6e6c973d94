namespace GarteVia.Platform.Registry;

/// <summary>Whether Windows Installer is busy installing something right now.</summary>
public static class WindowsInstaller
{
    /// <summary>msiexec holds this machine-wide mutex for as long as an installation runs.</summary>
    public static bool IsBusy()
    {
        try
        {
            if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out var running)) return false;
            running.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // There, but not ours to open.
            return true;
        }
    }
}
