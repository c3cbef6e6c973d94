using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Platform.Engine;

/// <summary>BitLocker on the system drive, through its WMI provider (what manage-bde uses).</summary>
public sealed class BitLocker : IBitLocker
{
    private const string Scope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    // Win32_EncryptableVolume constants.
    private const uint FullyDecrypted = 0, NumericalPassword = 3;

    public BitLockerVolume Read()
    {
        try
        {
            using var volume = SystemVolume();
            if (volume is null) return BitLockerVolume.Unknown;
            var encrypted = Convert.ToUInt32(volume["ConversionStatus"], CultureInfo.InvariantCulture) != FullyDecrypted;
            // An encrypted drive whose protection is off is suspended, and comes back on by itself.
            var suspended = encrypted && Convert.ToUInt32(volume["ProtectionStatus"], CultureInfo.InvariantCulture) == 0;
            return new BitLockerVolume(encrypted ? BitLockerStatus.On : BitLockerStatus.Off, suspended, Protectors(volume, NumericalPassword));
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return BitLockerVolume.Unknown;
        }
    }

    /// <summary>Protection comes back on by itself after the next start.</summary>
    public string? SuspendForOneRestart() => Invoke("DisableKeyProtectors", 1u);

    public string? Resume() => Invoke("EnableKeyProtectors", null);

    /// <summary>The system drive's volume; null when BitLocker isn't on this edition or can't be read.</summary>
    internal static ManagementObject? SystemVolume()
    {
        var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM Win32_EncryptableVolume");
        foreach (ManagementObject volume in searcher.Get())
        {
            if (string.Equals(volume["DriveLetter"] as string, drive, StringComparison.OrdinalIgnoreCase)) return volume;
            volume.Dispose();
        }
        return null;
    }

    /// <summary>The ids of the drive's protectors of one type; type 0 lists all of them.</summary>
    internal static IReadOnlyList<string> Protectors(ManagementObject volume, uint type)
    {
        using var inParams = volume.GetMethodParameters("GetKeyProtectors");
        inParams["KeyProtectorType"] = type;
        using var outParams = volume.InvokeMethod("GetKeyProtectors", inParams, null);
        return outParams["VolumeKeyProtectorID"] as string[] ?? [];
    }

    private static string? Invoke(string method, uint? disableCount)
    {
        try
        {
            using var volume = SystemVolume();
            if (volume is null) return "BitLocker isn't set up on the system drive.";
            using var inParams = volume.GetMethodParameters(method);
            if (disableCount is { } count) inParams["DisableCount"] = count;
            using var outParams = volume.InvokeMethod(method, inParams, null);
            var code = Convert.ToUInt32(outParams["ReturnValue"], CultureInfo.InvariantCulture);
            return code == 0 ? null : $"BitLocker answered 0x{code:X8}.";
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }
}
