using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.SystemModel;

/// <summary>
/// Every probe uses the 64-bit registry view, so a 32-bit process still reads the native keys
/// rather than the redirected ones.
/// </summary>
public sealed class RegistryServicingState(IRegistryReader registry, Func<bool>? installerBusy = null) : IServicingState
{
    // These locations are probed by existence or by a non-empty value.

    public static readonly RegistryPath CbsRebootPending = RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", RegistryViewKind.Native64);
    public static readonly RegistryPath WuRebootRequired = RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", RegistryViewKind.Native64);
    public static readonly RegistryPath SessionManager = RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager", RegistryViewKind.Native64);

    public bool RebootPending
    {
        get
        {
            // Either key being present is enough, and the values inside those keys are never read.
            if (registry.KeyExists(CbsRebootPending) || registry.KeyExists(WuRebootRequired)) return true;
            // Only a REG_MULTI_SZ with at least one non-empty entry counts. A missing value,
            // another type or an all-empty list means no pending renames.
            return registry.Read(SessionManager, "PendingFileRenameOperations").Value is RegistryValue.MultiStr m && m.Values.Any(v => v.Length > 0);
        }
    }

    /// <summary>
    /// Whether an installer is running, as reported by the delegate given at
    /// construction; false when none was given.
    /// </summary>
    public bool InstallerBusy => installerBusy?.Invoke() ?? false;
}
